/*
 * Groups CryptoAPI constants held elsewhere in the class into typed enums and small static
 * holders, adds dotted OID strings, and declares the exception thrown by the cryptographic
 * methods. Every enum member and every holder constant apart from ERROR_NO_MORE_ITEMS takes its
 * value from a class constant, so a value changed there changes everywhere it is grouped.
 */
using System;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Ошибка криптографической операции.
        /// </summary>
        public class CryptoException : Exception
        {
            /// <summary>
            /// Callers pass a Win32Exception built from the last Win32 error as innerException, so
            /// the message stays readable while the system error code is kept.
            /// </summary>
            public CryptoException(string message) : base(message) { }
            public CryptoException(string message, Exception innerException) : base(message, innerException) { }
        }

        // Groups of the CryptoAPI constants above, under the names their callers use.
        enum CryptMsgParam : uint
        {
            /// <summary>
            /// Each member equals the class constant of the same name, so a cast between the enum
            /// and uint keeps the value.
            /// </summary>
            CMSG_SIGNER_COUNT_PARAM = CPCrypto_PInvoke.CMSG_SIGNER_COUNT_PARAM,
            CMSG_SIGNER_UNAUTH_ATTR_PARAM = CPCrypto_PInvoke.CMSG_SIGNER_UNAUTH_ATTR_PARAM,
            CMSG_CERT_COUNT_PARAM = CPCrypto_PInvoke.CMSG_CERT_COUNT_PARAM,
            CMSG_CERT_PARAM = CPCrypto_PInvoke.CMSG_CERT_PARAM,
            CMSG_CRL_COUNT_PARAM = CPCrypto_PInvoke.CMSG_CRL_COUNT_PARAM,
            CMSG_CRL_PARAM = CPCrypto_PInvoke.CMSG_CRL_PARAM
        }

        enum CryptMsgParamType : uint
        {
            CMSG_TYPE_PARAM = CPCrypto_PInvoke.CMSG_TYPE_PARAM,
            CMSG_ENVELOPE_ALGORITHM_PARAM = CPCrypto_PInvoke.CMSG_ENVELOPE_ALGORITHM_PARAM,
            CMSG_RECIPIENT_COUNT_PARAM = CPCrypto_PInvoke.CMSG_RECIPIENT_COUNT_PARAM,
            CMSG_CMS_RECIPIENT_INFO_PARAM = CPCrypto_PInvoke.CMSG_CMS_RECIPIENT_INFO_PARAM
        }

        enum CryptMsgControlType : uint
        {
            CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR = CPCrypto_PInvoke.CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR,
            CMSG_CTRL_ADD_CERT = CPCrypto_PInvoke.CMSG_CTRL_ADD_CERT,
            CMSG_CTRL_ADD_CRL = CPCrypto_PInvoke.CMSG_CTRL_ADD_CRL,
            CMSG_CTRL_DEL_CRL = CPCrypto_PInvoke.CMSG_CTRL_DEL_CRL
        }

        enum CryptMsgType : uint
        {
            /// <summary>
            /// Holds the same value that Decrypt compares against the type it reads from a message.
            /// </summary>
            CMSG_ENVELOPED = CPCrypto_PInvoke.CMSG_ENVELOPED
        }

        enum CRYPT_FLAGS : uint
        {
            /// <summary>
            /// CRYPT_VERIFYCONTEXT and CRYPT_SILENT carry the values that InstalledProviders ORs
            /// together when it probes each provider.
            /// </summary>
            CRYPT_VERIFYCONTEXT = CPCrypto_PInvoke.CRYPT_VERIFYCONTEXT,
            CRYPT_MACHINE_KEYSET = CPCrypto_PInvoke.CRYPT_MACHINE_KEYSET,
            CRYPT_SILENT = CPCrypto_PInvoke.CRYPT_SILENT
        }

        enum EncodingType : uint
        {
            /// <summary>
            /// These two values are also ORed into _DefaultEncodingType.
            /// </summary>
            X509_ASN_ENCODING = CPCrypto_PInvoke.X509_ASN_ENCODING,
            PKCS_7_ASN_ENCODING = CPCrypto_PInvoke.PKCS_7_ASN_ENCODING
        }

        enum AcquireCertPrivateKeyFlags : uint
        {
            /// <summary>
            /// Decrypt combines these two values and adds the silent flag when Silent is set.
            /// </summary>
            CRYPT_ACQUIRE_CACHE_FLAG = CPCrypto_PInvoke.CRYPT_ACQUIRE_CACHE_FLAG,
            CRYPT_ACQUIRE_COMPARE_KEY_FLAG = CPCrypto_PInvoke.CRYPT_ACQUIRE_COMPARE_KEY_FLAG
        }

        enum ProvParamId : uint
        {
            PP_KEYEXCHANGE_PIN = CPCrypto_PInvoke.PP_KEYEXCHANGE_PIN,
            PP_SIGNATURE_PIN = CPCrypto_PInvoke.PP_SIGNATURE_PIN
        }

        enum SessionKeyType : uint
        {
            SIMPLEBLOB = CPCrypto_PInvoke.SIMPLEBLOB
        }

        enum ImportFlags : uint
        {
            CRYPT_EXPORTABLE = CPCrypto_PInvoke.CRYPT_EXPORTABLE
        }

        enum KeyParamId : uint
        {
            KP_ALGID = CPCrypto_PInvoke.KP_ALGID
        }

        enum CERT_RDN_TYPE : uint
        {
            CERT_RDN_NUMERIC_STRING = CPCrypto_PInvoke.CERT_RDN_NUMERIC_STRING,
            CERT_RDN_PRINTABLE_STRING = CPCrypto_PInvoke.CERT_RDN_PRINTABLE_STRING,
            CERT_RDN_IA5_STRING = CPCrypto_PInvoke.CERT_RDN_IA5_STRING,
            CERT_RDN_UNICODE_STRING = CPCrypto_PInvoke.CERT_RDN_UNICODE_STRING,
            CERT_RDN_UTF8_STRING = CPCrypto_PInvoke.CERT_RDN_UTF8_STRING
        }

        enum CERT_ALT_NAME_CHOICE : uint
        {
            DIRECTORY_NAME = CPCrypto_PInvoke.CERT_ALT_NAME_DIRECTORY_NAME,
            URL_NAME = CPCrypto_PInvoke.CERT_ALT_NAME_URL
        }

        enum CRL_DIST_POINT_CHOICE : uint
        {
            FULL_NAME = CPCrypto_PInvoke.CRL_DIST_POINT_FULL_NAME
        }

        enum CERT_V : uint
        {
            V3 = CPCrypto_PInvoke.CERT_V3
        }

        // These are used where a number is needed without a cast.
        static class MessageEncodingType
        {
            public const uint X509_ASNEncoding = CPCrypto_PInvoke.X509_ASN_ENCODING;
            public const uint PKCS_7_ASNEncoding = CPCrypto_PInvoke.PKCS_7_ASN_ENCODING;
        }

        static class MessageTypeFlags
        {
            public const uint CMSG_DETACHED_FLAG = CPCrypto_PInvoke.CMSG_DETACHED_FLAG;
        }

        static class PP
        {
            public const uint PP_ENUMCONTAINERS = CPCrypto_PInvoke.PP_ENUMCONTAINERS;
        }

        static class Win32Error
        {
            /// <summary>
            /// The Win32 error that CryptEnumProviders leaves once the index passes the last
            /// provider; InstalledProviders stops on it and throws on any other error.
            /// </summary>
            public const int ERROR_NO_MORE_ITEMS = 259;
        }

        static class CRYPT_PIN_TYPE
        {
            /// <summary>
            /// Declared as byte, so the class constants they copy must fit in a byte for this to
            /// compile.
            /// </summary>
            public const byte EXPLICIT = CPCrypto_PInvoke.CRYPT_PIN_PASSWD;
            public const byte CLEAR = CPCrypto_PInvoke.CRYPT_PIN_CLEAR;
        }

        /// <summary>
        /// Dotted object identifiers; the _OID ones are compared as strings against pszObjId values
        /// read from native structures, as ConvertCertNameInfoToString does.
        /// </summary>
        const string szOID_KEY_USAGE = "2.5.29.15";
        const string szOID_ENHANCED_KEY_USAGE = "2.5.29.37";
        const string szOID_SUBJECT_ALT_NAME2 = "2.5.29.17";
        const string szOID_CERT_POLICIES = "2.5.29.32";
        const string szOID_ENROLLMENT_NAME_VALUE_PAIR = "1.3.6.1.4.1.311.13.2.1";
        const string szOID_SUBJECT_KEY_IDENTIFIER = "2.5.29.14";
        const string szOID_PKIX_OCSP_NONCE = "1.3.6.1.5.5.7.48.1.2";
        const string szOID_FRESHEST_CRL = "2.5.29.46";
        const string szOID_CRL_REASON_CODE = "2.5.29.21";

        static class _OID
        {
            public const string szOID_RSA_certExtensions = "1.2.840.113549.1.9.14";
            public const string szOID_CERT_EXTENSIONS = "1.3.6.1.4.1.311.2.1.14";
            public const string szOID_CRL_DIST_POINTS = "2.5.29.31";
            public const string szOID_AUTHORITY_INFO_ACCESS = "1.3.6.1.5.5.7.1.1";
            /// <summary>
            /// Two members alias the class-level constants of the same name, so both spellings hold
            /// one value.
            /// </summary>
            public const string szOID_CERT_POLICIES = CPCrypto_PInvoke.szOID_CERT_POLICIES;
            public const string szOID_AUTHORITY_KEY_IDENTIFIER2 = "2.5.29.35";
            public const string szOID_SUBJECT_KEY_IDENTIFIER = CPCrypto_PInvoke.szOID_SUBJECT_KEY_IDENTIFIER;
            /// <summary>
            /// ConvertCertNameInfoToString requires the numeric string type for these four
            /// identifiers and for one more written there as a literal.
            /// </summary>
            public const string szOID_INN = "1.2.643.3.131.1.1";
            public const string szOID_OGRN = "1.2.643.100.1";
            public const string szOID_OGRNIP = "1.2.643.100.5";
            public const string szOID_SNILS = "1.2.643.100.3";
            /// <summary>
            /// ConvertCertNameInfoToString requires the printable string type for this attribute.
            /// </summary>
            public const string szOID_COUNTRY_NAME = "2.5.4.6";
        }
    }
}
