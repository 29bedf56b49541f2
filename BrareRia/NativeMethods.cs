/*
 * Declares P/Invoke entry points into the Windows CryptoAPI libraries crypt32.dll and
 * Advapi32.dll, plus aliases for constants from the enclosing CPCrypto_PInvoke class so callers
 * can name everything through NativeMethods. Every import sets SetLastError, so after a false or
 * zero return the caller reads the cause with Marshal.GetLastWin32Error. Functions that fill a
 * caller buffer usually follow two calls: first with a zero pointer so the ref length receives the
 * needed size, then again with a buffer of that size. Handles and contexts returned here belong to
 * the caller and must be released with the matching Free, Close, Destroy or Release import, key
 * and hash handles before the provider they came from.
 */
using System;
using System.Runtime.InteropServices;

using CRYPT_KEY_PROV_INFO = BrareRia.CPCrypto_PInvoke.CRYPT_KEY_PROV_INFO;
using CRYPT_ALGORITHM_IDENTIFIER = BrareRia.CPCrypto_PInvoke.CRYPT_ALGORITHM_IDENTIFIER;
using SYSTEMTIME = BrareRia.CPCrypto_PInvoke.SYSTEMTIME;
using CERT_EXTENSIONS = BrareRia.CPCrypto_PInvoke.CERT_EXTENSIONS;
using CRYPTOAPI_BLOB = BrareRia.CPCrypto_PInvoke.CRYPTOAPI_BLOB;
using PFN_CRYPT_ENUM_OID_INFO = BrareRia.CPCrypto_PInvoke.NativeMethods.PFN_CRYPT_ENUM_OID_INFO;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke
    {
    /// <summary>
    /// Provide PInvoke call for operation system functions
    /// </summary>
    internal static class NativeMethods
    {
        // The constants of CPCrypto_PInvoke that the callers name through NativeMethods.
        internal const uint MY_ENCODING_TYPE = CPCrypto_PInvoke.X509_ASN_ENCODING | CPCrypto_PInvoke.PKCS_7_ASN_ENCODING;
        /// <summary>
        /// Returned by Marshal.GetLastWin32Error when CryptEnumProviders or a PP_ENUMCONTAINERS
        /// query has no further entry; loops treat it as the normal end rather than a failure.
        /// </summary>
        internal const int ERROR_NO_MORE_ITEMS = CPCrypto_PInvoke.Win32Error.ERROR_NO_MORE_ITEMS;
        /// <summary>
        /// OID string that can be passed as lpszStructType to the string overloads of
        /// CryptEncodeObject and CryptDecodeObject to encode or decode an enrollment name/value
        /// pair attribute.
        /// </summary>
        internal const string szOID_ENROLLMENT_NAME_VALUE_PAIR = CPCrypto_PInvoke.szOID_ENROLLMENT_NAME_VALUE_PAIR;
        /// <summary>
        /// Key spec values for dwKeySpec in CryptGetUserKey, CryptSignHash and
        /// CryptExportPublicKeyInfo; CryptAcquireCertificatePrivateKey writes one of them into
        /// pdwKeySpec to say which key pair of the container it found.
        /// </summary>
        internal const uint AT_KEYEXCHANGE = CPCrypto_PInvoke.AT_KEYEXCHANGE;
        internal const uint AT_SIGNATURE = CPCrypto_PInvoke.AT_SIGNATURE;
        /// <summary>
        /// Find type for CertFindCertificateInStore that matches any certificate, so with
        /// pvFindPara zero, feeding each result back as pPrevCertContext walks the whole store.
        /// </summary>
        internal const uint CERT_FIND_ANY = CPCrypto_PInvoke.CERT_FIND_ANY;
        /// <summary>
        /// MY_ENCODING_TYPE above ORs these two bits so one value serves calls that take both a
        /// certificate and a message encoding type.
        /// </summary>
        internal const uint X509_ASN_ENCODING = CPCrypto_PInvoke.X509_ASN_ENCODING;
        internal const uint PKCS_7_ASN_ENCODING = CPCrypto_PInvoke.PKCS_7_ASN_ENCODING;
        /// <summary>
        /// Property whose data is a CRYPT_KEY_PROV_INFO naming the provider, container and key spec
        /// that hold the certificate's private key.
        /// </summary>
        internal const uint CERT_KEY_PROV_INFO_PROP_ID = CPCrypto_PInvoke.CERT_KEY_PROV_INFO_PROP_ID;
        /// <summary>
        /// With CryptMsgGetParam, CMSG_CONTENT_PARAM reads the inner content once the last
        /// CryptMsgUpdate has run, and CMSG_SIGNER_INFO_PARAM uses dwIndex to pick the signer.
        /// </summary>
        internal const uint CMSG_CONTENT_PARAM = CPCrypto_PInvoke.CMSG_CONTENT_PARAM;
        /// <summary>
        /// Message type for CryptMsgOpenToEncode and CryptMsgOpenToDecode when the message carries
        /// a digest rather than a signature.
        /// </summary>
        internal const uint CMSG_HASHED = CPCrypto_PInvoke.CMSG_HASHED;
        internal const uint CMSG_SIGNER_INFO_PARAM = CPCrypto_PInvoke.CMSG_SIGNER_INFO_PARAM;
        /// <summary>
        /// CRYPT_MACHINE_KEYSET makes CryptAcquireContext use the machine key store instead of the
        /// user's; CRYPT_SILENT makes it fail rather than show any provider UI.
        /// </summary>
        internal const uint CRYPT_MACHINE_KEYSET = CPCrypto_PInvoke.CRYPT_MACHINE_KEYSET;
        internal const uint CRYPT_SILENT = CPCrypto_PInvoke.CRYPT_SILENT;
        /// <summary>
        /// Acquires a provider with no private-key container; pszContainer must then be null, and
        /// the handle suits hashing, verification and public-key imports only.
        /// </summary>
        internal const uint CRYPT_VERIFYCONTEXT = CPCrypto_PInvoke.CRYPT_VERIFYCONTEXT;
        /// <summary>
        /// PP_ENUMCONTAINERS needs CRYPT_FIRST on its first call to restart the enumeration and
        /// CRYPT_NEXT on every later call, until ERROR_NO_MORE_ITEMS.
        /// </summary>
        internal const uint CRYPT_FIRST = CPCrypto_PInvoke.CRYPT_FIRST;
        internal const uint CRYPT_NEXT = CPCrypto_PInvoke.CRYPT_NEXT;
        /// <summary>
        /// CRYPT_NEWKEYSET creates the named container and fails if it exists; after
        /// CRYPT_DELETEKEYSET the hProv output is not a usable handle and must not be passed to
        /// CryptReleaseContext.
        /// </summary>
        internal const uint CRYPT_NEWKEYSET = CPCrypto_PInvoke.CRYPT_NEWKEYSET;
        internal const uint CRYPT_DELETEKEYSET = CPCrypto_PInvoke.CRYPT_DELETEKEYSET;
        internal const uint CRYPT_USER_KEYSET = CPCrypto_PInvoke.CRYPT_USER_KEYSET;
        /// <summary>
        /// Without this flag on CryptGenKey or CryptImportKey, a later CryptExportKey of the
        /// private key fails.
        /// </summary>
        internal const uint CRYPT_EXPORTABLE = CPCrypto_PInvoke.CRYPT_EXPORTABLE;
        /// <summary>
        /// CryptGetHashParam with HP_HASHVAL returns the digest and finishes the hash, so any later
        /// CryptHashData on that handle fails.
        /// </summary>
        internal const uint HP_HASHVAL = CPCrypto_PInvoke.HP_HASHVAL;
        /// <summary>
        /// CryptGetKeyParam with KP_ALGID fills a four-byte ALG_ID telling which algorithm the key
        /// uses.
        /// </summary>
        internal const uint KP_ALGID = CPCrypto_PInvoke.KP_ALGID;
        /// <summary>
        /// Provider parameters for CryptGetProvParam; their string results are narrow-character and
        /// null-terminated, whatever CharSet the import uses.
        /// </summary>
        internal const uint PP_CONTAINER = CPCrypto_PInvoke.PP_CONTAINER;
        internal const uint PP_ENUMCONTAINERS = CPCrypto_PInvoke.PP_ENUMCONTAINERS;
        /// <summary>
        /// For CryptSetProvParam, pbData points to a null-terminated narrow-character PIN for the
        /// exchange or signature key, so the provider does not prompt for it.
        /// </summary>
        internal const uint PP_KEYEXCHANGE_PIN = CPCrypto_PInvoke.PP_KEYEXCHANGE_PIN;
        /// <summary>
        /// Reads or sets the security descriptor of the key container; dwFlags of the call selects
        /// which descriptor parts are involved.
        /// </summary>
        internal const uint PP_KEYSET_SEC_DESCR = CPCrypto_PInvoke.PP_KEYSET_SEC_DESCR;
        internal const uint PP_SIGNATURE_PIN = CPCrypto_PInvoke.PP_SIGNATURE_PIN;
        /// <summary>
        /// PP_UNIQUE_CONTAINER gives a name that identifies the container unambiguously, while
        /// PP_CONTAINER gives the name as used when acquiring it.
        /// </summary>
        internal const uint PP_UNIQUE_CONTAINER = CPCrypto_PInvoke.PP_UNIQUE_CONTAINER;
        internal const uint PP_NAME = CPCrypto_PInvoke.PP_NAME;

        /// <summary>
        /// ppStoreContext is passed by ref, so a pointer is always supplied and the added context
        /// it receives must be freed with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertAddCertificateContextToStore(
            [In]    IntPtr hCertStore,
            [In]    IntPtr pCertContext,
            [In]    UInt32 dwAddDisposition,
            [Optional]  ref IntPtr ppStoreContext
            );

        /// <summary>
        /// pbCrlEncoded/cbCrlEncoded give the encoded CRL bytes; as above, the context returned
        /// through the ref argument must be freed with CertFreeCRLContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertAddEncodedCRLToStore(
            [In]    IntPtr hCertStore,
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pbCrlEncoded,
            [In]    UInt32 cbCrlEncoded,
            [In]    UInt32 dwAddDisposition,
            [Optional]  ref IntPtr ppCrlContext
            );

        /// <summary>
        /// Contexts obtained from the store stay valid after closing until each is freed.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertCloseStore(
            [In]    IntPtr hCertStore,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Copies the encoded bytes into a new context, so the input buffer may be released
        /// afterwards; a zero return means failure, and a non-zero one must be freed with
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateCertificateContext(
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pbCertEncoded,
            [In]    UInt32 cbCertEncoded
            );

        /// <summary>
        /// CRL counterpart of CertCreateCertificateContext; free a non-zero result with
        /// CertFreeCRLContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateCRLContext(
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pbCrlEncoded,
            [In]    UInt32 cbCrlEncoded
            );

        /// <summary>
        /// Every structure is passed by ref, so the caller must build all of them; the returned
        /// certificate context is zero on failure and otherwise freed with
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertCreateSelfSignCertificate(
            [In]    IntPtr hCryptProvOrNCryptKey,
            [In]    ref CRYPTOAPI_BLOB pSubjectIssuerBlob,
            [In]    UInt32 dwFlags,
            [In]    ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
            [In]    ref CRYPT_ALGORITHM_IDENTIFIER pSignatureAlgorithm,
            [In]    ref SYSTEMTIME pStartTime,
            [In]    ref SYSTEMTIME pEndTime,
            [In]    ref CERT_EXTENSIONS pExtensions
            );

        /// <summary>
        /// Raises the reference count and returns the same pointer; each duplicate needs its own
        /// CertFreeCertificateContext call.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertDuplicateCertificateContext(
            [In]    IntPtr pCertContext
            );

        /// <summary>
        /// The call frees pPrevCertContext, so a loop passes the last result back without freeing
        /// it; only a result kept after leaving the loop must be freed, and zero marks the end.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
            [In]    IntPtr hCertStore,
            [In]    UInt32 dwCertEncodingType,
            [In]    UInt32 dwFindFlags,
            [In]    UInt32 dwFindType,
            [In]    IntPtr pvFindPara,
            [In]    IntPtr pPrevCertContext
            );

        /// <summary>
        /// Drops one reference from a context from Create, Duplicate, Find, or from a store add
        /// with an output context.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertFreeCertificateContext(
            [In]    IntPtr pCertContext
            );

        /// <summary>
        /// Releases a CRL context from CertCreateCRLContext or from CertAddEncodedCRLToStore's
        /// output argument.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertFreeCRLContext(
            [In]    IntPtr pCrlContext
            );

        /// <summary>
        /// Size first: with pvData zero, pcbData receives the byte count; for structured properties
        /// such as CRYPT_KEY_PROV_INFO the strings point inside that buffer, so it must outlive
        /// every use of the struct.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertGetCertificateContextProperty(
            [In]    IntPtr pCertContext,
            [In]    UInt32 dwPropId,
            [Out]   IntPtr pvData,
            [In, Out]   ref UInt32 pcbData
            );

        /// <summary>
        /// pCertId points to a CERT_INFO whose Issuer and SerialNumber select the certificate; a
        /// non-zero result is a context to free with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertGetSubjectCertificateFromStore(
            [In]    IntPtr             hCertStore,
            [In]    UInt32             dwCertEncodingType,
            [In]    IntPtr             pCertId
            );

        /// <summary>
        /// Bound to the wide entry point under CharSet.Auto, so csz and the return count characters
        /// including the terminator: a first call with psz zero returning 20 needs a 40-byte
        /// buffer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 CertNameToStr(
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pName,
            [In]    UInt32 dwStrType,
            [In]    IntPtr psz,
            [In]    UInt32 csz
            );

        /// <summary>
        /// lpszStoreProvider is usually a small integer provider constant, which is why it is an
        /// IntPtr; the returned store handle is zero on failure and otherwise closed with
        /// CertCloseStore.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            [In]    IntPtr lpszStoreProvider,
            [In]    UInt32 dwMsgAndCertEncodingType,
            [In]    IntPtr hCryptProv,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvPara
            );

        /// <summary>
        /// Same entry point, but pvPara is marshaled as a narrow-character string, so this overload
        /// suits only providers that read pvPara as an ANSI name.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            [In]    IntPtr lpszStoreProvider,
            [In]    UInt32 dwMsgAndCertEncodingType,
            [In]    IntPtr hCryptProv,
            [In]    UInt32 dwFlags,
            [In, MarshalAs(UnmanagedType.LPStr)]    String pvPara
            );

        /// <summary>
        /// Converts one RDN value; csz and the return count characters with the terminator, and a
        /// call with psz zero gives the size needed.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern UInt32 CertRDNValueToStr(
            [In]    UInt32 dwValueType,
            [In]    IntPtr pValue,
            [In]    IntPtr psz,
            [In]    UInt32 csz
            );

        /// <summary>
        /// pvData zero deletes the property; for CERT_KEY_PROV_INFO_PROP_ID it points to a
        /// CRYPT_KEY_PROV_INFO that is copied into the context.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CertSetCertificateContextProperty(
            [In]    IntPtr pCertContext,
            [In]    UInt32 dwPropId,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvData
            );

        /// <summary>
        /// When pfCallerFreeProv comes back true, the caller owns phCryptProv and must release it
        /// with CryptReleaseContext; when false, the certificate context keeps ownership.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptAcquireCertificatePrivateKey(
            [In]    IntPtr pCert,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvReserved,
            [In, Out]    ref IntPtr phCryptProv,
            [In, Out]    ref UInt32 pdwKeySpec,
            [In, Out]    ref Boolean pfCallerFreeProv
            );

        /// <summary>
        /// Bound to the wide variant under CharSet.Auto; on success hProv must later go to
        /// CryptReleaseContext, after every key and hash handle from it has been destroyed.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptAcquireContext(
            out IntPtr hProv,
            [In, MarshalAs(UnmanagedType.LPTStr)] String pszContainer,
            [In, MarshalAs(UnmanagedType.LPTStr)] String pszProvider,
            [In]    UInt32 dwProvType,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// hKey is zero for plain hashes and a key for keyed ones such as HMAC; the phHash result
        /// is released with CryptDestroyHash.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptCreateHash(
            [In]    IntPtr hProv,
            [In]    UInt32 Algid,
            [In]    IntPtr hKey,
            [In]    UInt32 dwFlags,
            out IntPtr phHash
            );

        /// <summary>
        /// lpszStructType is marshaled as a narrow-character OID string; pcbStructInfo gives the
        /// size on a first call with pvStructInfo zero, and the decoded struct points into its own
        /// buffer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDecodeObject(
            [In]    UInt32 dwCertEncodingType,
            [In, MarshalAs(UnmanagedType.LPStr)]    String lpszStructType,
            [In]    IntPtr pbEncoded,
            [In]    UInt32 cbEncoded,
            [In]    UInt32 dwFlags,
            [Out]    IntPtr pvStructInfo,
            [In, Out]    ref UInt32 pcbStructInfo
            );

        /// <summary>
        /// Overload for struct types given as small integer constants cast to a pointer rather than
        /// as OID strings.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDecodeObject(
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr lpszStructType,
            [In]    IntPtr pbEncoded,
            [In]    UInt32 cbEncoded,
            [In]    UInt32 dwFlags,
            [Out]    IntPtr pvStructInfo,
            [In, Out]    ref UInt32 pcbStructInfo
            );

        /// <summary>
        /// Decrypts in place; pdwDataLen enters as the ciphertext length and returns the plaintext
        /// length, which is shorter once padding is removed when Final is true.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDecrypt(
            [In]    IntPtr hKey,
            [In]    IntPtr hHash,
            [In]    Boolean Final,
            [In]    UInt32 dwFlags,
            [In, Out]   IntPtr pbData,
            [In, Out]   ref UInt32 pdwDataLen
            );

        /// <summary>
        /// Derives a session key from the data hashed into hBaseData, so the hash must already hold
        /// that data; the key goes to CryptDestroyKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDeriveKey(
            [In]    IntPtr hProv,
            [In]    UInt32 Algid,
            [In]    IntPtr hBaseData,
            [In]    UInt32 dwFlags,
            [In, Out]   ref IntPtr phKey
            );

        /// <summary>
        /// Releases a hash from CryptCreateHash; the hash must be released before its provider.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDestroyHash(
            [In]    IntPtr hHash
            );
        /// <summary>
        /// Releases a key from CryptGenKey, CryptDeriveKey, CryptImportKey or CryptGetUserKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptDestroyKey(
            [In]    IntPtr hKey
            );

        /// <summary>
        /// lpszStructType is a narrow-character OID string; call first with pbEncoded zero to learn
        /// the encoded size in pcbEncoded.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptEncodeObject(
            [In]    UInt32 dwCertEncodingType,
            [In, MarshalAs(UnmanagedType.LPStr)]    String lpszStructType,
            [In]    IntPtr pvStructInfo,
            [Out]    IntPtr pbEncoded,
            [In, Out]    ref UInt32 pcbEncoded
            );

        /// <summary>
        /// Overload for integer struct-type constants cast to a pointer.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptEncodeObject(
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr lpszStructType,
            [In]    IntPtr pvStructInfo,
            [Out]    IntPtr pbEncoded,
            [In, Out]    ref UInt32 pcbEncoded
            );

        /// <summary>
        /// pdwDataLen enters as the plaintext length and returns the ciphertext length; dwBufLen is
        /// the buffer capacity, e.g. 10 bytes with an 8-byte block and Final true become 16, so the
        /// buffer needs 16.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptEncrypt(
            [In]    IntPtr hKey,
            [In]    IntPtr hHash,
            [In]    Boolean Final,
            [In]    UInt32 dwFlags,
            [In, Out]   IntPtr pbData,
            [In, Out]   ref UInt32 pdwDataLen,
            [In]    UInt32 dwBufLen
            );

        /// <summary>
        /// Calls pfnEnumOIDInfo once per entry in dwGroupId, or all groups with zero; the delegate
        /// must stay referenced until the call returns, and returning false stops the enumeration.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptEnumOIDInfo(
            [In]    UInt32 dwGroupId,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvArg,
            [In]    PFN_CRYPT_ENUM_OID_INFO pfnEnumOIDInfo
            );

        /// <summary>
        /// Walk dwIndex from zero upward until it fails with ERROR_NO_MORE_ITEMS; pcbProvName is in
        /// bytes, and a first call with pszProvName zero returns the size.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptEnumProviders(
            [In]    UInt32 dwIndex,
            [In]    IntPtr pdwReserved,
            [In]    UInt32 dwFlags,
            [In, Out]   ref UInt32 pdwProvType,
            [Out]   IntPtr pszProvName,
            [In, Out]   ref UInt32 pcbProvName
            );

        /// <summary>
        /// hExpKey is zero for public and plaintext private blobs; a call with pbData zero returns
        /// the blob size in pcbData.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptExportKey(
            [In]    IntPtr hKey,
            [In]    IntPtr hExpKey,
            [In]    UInt32 dwBlobType,
            [In]    UInt32 dwFlags,
            [Out]   IntPtr pbData,
            [In, Out]   ref UInt32 pcbData
            );

        /// <summary>
        /// Writes a CERT_PUBLIC_KEY_INFO whose pointers refer inside pbEncoded, so the buffer has
        /// to stay alive while the struct is used, for example by CryptImportPublicKeyInfo.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptExportPublicKeyInfo(
            [In]    IntPtr         hCryptProvOrNCryptKey,
            [In]    UInt32             dwKeySpec,
            [In]    UInt32             dwCertEncodingType,
            [Out]   IntPtr             pbEncoded,
            [In, Out]   ref UInt32             pcbEncoded
            );

        /// <summary>
        /// The returned CRYPT_OID_INFO pointer is owned by crypt32 and must not be freed; zero
        /// means no match, and dwKeyType decides whether pvKey is an OID string, an algorithm ID or
        /// a name.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptFindOIDInfo(
            [In]    UInt32 dwKeyType,
            [In]    IntPtr pvKey,
            [In]    UInt32 dwGroupId
            );

        /// <summary>
        /// pvKey is marshaled as UTF-16, which suits lookups by name; OID-key lookups need a narrow
        /// string passed through the IntPtr overload.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptFindOIDInfo(
            [In]    UInt32 dwKeyType,
            [In, MarshalAs(UnmanagedType.LPWStr)]   String pvKey,
            [In]    UInt32 dwGroupId
            );

        /// <summary>
        /// Releases the phFuncAddr handle from CryptGetOIDFunctionAddress once the returned
        /// function is no longer called.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptFreeOIDFunctionAddress(
            [In]    IntPtr hFuncAddr,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// dwFlags may carry CRYPT_EXPORTABLE and, in its upper 16 bits, the key length; the phKey
        /// result goes to CryptDestroyKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGenKey(
            [In]    IntPtr hProv,
            [In]    UInt32 Algid,
            [In]    UInt32 dwFlags,
            out IntPtr phKey
            );

        /// <summary>
        /// For HP_HASHVAL, pdwDataLen gives the digest size, e.g. 20 bytes for SHA-1, and a call
        /// with pbData zero returns that size.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGetHashParam(
            [In]    IntPtr hHash,
            [In]    UInt32 dwParam,
            [Out]   IntPtr pbData,
            [In, Out]   ref UInt32 pdwDataLen,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// With KP_ALGID, pbData receives a four-byte ALG_ID and pdwDataLen should be 4.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGetKeyParam(
            [In]    IntPtr hKey,
            [In]    UInt32 dwParam,
            [Out]   IntPtr pbData,
            [In, Out]   ref UInt32 pdwDataLen,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Resolves a function from the set returned by CryptInitOIDFunctionSet and marshals it
        /// into the CRYPT_ImportKeyTrans delegate; phFuncAddr must later go to
        /// CryptFreeOIDFunctionAddress.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGetOIDFunctionAddress(
            [In]    IntPtr hFuncSet,
            [In]    UInt32 dwEncodingType,
            [In, MarshalAs(UnmanagedType.LPStr)]   String pszOID,
            [In]    UInt32 dwFlags,
            out CRYPT_ImportKeyTrans ppvFuncAddr,
            out IntPtr phFuncAddr
            );

        /// <summary>
        /// Call with pbData zero to learn the size; for PP_ENUMCONTAINERS the size covers the
        /// longest name, so one buffer serves the whole CRYPT_FIRST/CRYPT_NEXT loop.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGetProvParam(
            [In]    IntPtr hProv,
            [In]    UInt32 dwParam,
            [In]    IntPtr pbData,
            [In, Out]   ref UInt32 pdwDataLen,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Fails when the container has no key pair of the requested spec; a returned key goes to
        /// CryptDestroyKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptGetUserKey(
            [In]    IntPtr hProv,
            [In]    UInt32 dwKeySpec,
            out IntPtr phUserKey
            );

        /// <summary>
        /// May be called repeatedly to feed data in pieces, but only before the hash value has been
        /// read.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptHashData(
            [In]    IntPtr hHash,
            [In]    IntPtr pbData,
            [In]    UInt32 dwDataLen,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// pInfo points to a CERT_PUBLIC_KEY_INFO; call with pbComputedHash zero to learn the hash
        /// size.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptHashPublicKeyInfo(
            [In]    IntPtr hCryptProv,
            [In]    UInt32 Algid,
            [In]    UInt32 dwFlags,
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pInfo,
            [Out]   IntPtr pbComputedHash,
            [In, Out]   ref UInt32 pcbComputedHash
            );

        /// <summary>
        /// hPubKey is zero for plaintext blobs and the decrypting key for encrypted session-key
        /// blobs; the phKey result goes to CryptDestroyKey.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptImportKey(
            [In]    IntPtr hProv,
            [In]    IntPtr pbData,
            [In]    UInt32 dwDataLen,
            [In]    IntPtr hPubKey,
            [In]    UInt32 dwFlags,
            out IntPtr phKey
            );

        /// <summary>
        /// Imports a CERT_PUBLIC_KEY_INFO, such as one from CryptExportPublicKeyInfo, into hProv as
        /// a key handle for verification or encryption.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]

        public static extern Boolean CryptImportPublicKeyInfo(
            [In]    IntPtr hProv,
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pInfo,
            out IntPtr phKey
            );

        /// <summary>
        /// aiKeyAlg can force the algorithm ID of the imported key, zero letting it follow the
        /// public key info.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptImportPublicKeyInfoEx(
            [In]    IntPtr hProv,
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pInfo,
            [In]    UInt32 aiKeyAlg,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvAuxInfo,
            out IntPtr phKey
            );

        /// <summary>
        /// Returns a function-set handle for pszFuncName that is passed to
        /// CryptGetOIDFunctionAddress; it is not freed by any call declared here.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptInitOIDFunctionSet(
            [In, MarshalAs(UnmanagedType.LPStr)]    String pszFuncName,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Ends a message from CryptMsgOpenToEncode or CryptMsgOpenToDecode; data read with
        /// CryptMsgGetParam lives in caller buffers and stays usable.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgClose(
            [In]    IntPtr hCryptMsg
            );
        /// <summary>
        /// Runs the control chosen by dwCtrlType, such as a signature check, on a decoded message;
        /// pvCtrlPara's type depends on that control.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgControl(
            [In]    IntPtr hCryptMsg,
            [In]    UInt32 dwFlags,
            [In]    UInt32 dwCtrlType,
            [In]    IntPtr pvCtrlPara
            );

        /// <summary>
        /// Adds cCountersigners countersignatures, described by the rgCountersigners array, to the
        /// signer at dwIndex of an open message.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgCountersign(
            [In, Out]   IntPtr hCryptMsg,
            [In]    UInt32 dwIndex,
            [In]    UInt32 cCountersigners,
            [In]    IntPtr rgCountersigners
            );

        /// <summary>
        /// Works on encoded signer info bytes rather than an open message; call first with
        /// pbCountersignature zero to learn the size.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgCountersignEncoded(
            [In]    UInt32 dwEncodingType,
            [In]    IntPtr pbSignerInfo,
            [In]    UInt32 cbSignerInfo,
            [In]    UInt32 cCountersigners,
            [In]    IntPtr rgCountersigners,
            [Out]   IntPtr pbCountersignature,
            [In, Out]   ref UInt32 pcbCountersignature
            );

        /// <summary>
        /// Size first with pvData zero; dwIndex picks an entry for indexed parameters such as
        /// CMSG_SIGNER_INFO_PARAM and is otherwise zero.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgGetParam(
            [In]    IntPtr hCryptMsg,
            [In]    UInt32 dwParamType,
            [In]    UInt32 dwIndex,
            [Out]   IntPtr pvData,
            [In, Out]   ref UInt32 pcbData
            );

        /// <summary>
        /// pszInnerContentObjID is marshaled as a narrow string and may be null for plain data;
        /// feed the content through CryptMsgUpdate with fFinal true on the last piece before
        /// reading the encoded message.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToEncode(
            [In]    UInt32 dwMsgEncodingType,
            [In]    UInt32 dwFlags,
            [In]    UInt32 dwMsgType,
            [In]    IntPtr pvMsgEncodeInfo,
            [Optional]  [In, MarshalAs(UnmanagedType.LPStr)]    String pszInnerContentObjID,
            [In]    IntPtr pStreamInfo
            );

        /// <summary>
        /// hCryptProv and pRecipientInfo may be zero; feed the encoded message through
        /// CryptMsgUpdate with fFinal true on the last piece before reading parameters.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CryptMsgOpenToDecode(
            [In]    UInt32 dwMsgEncodingType,
            [In]    UInt32 dwFlags,
            [In]    UInt32 dwMsgType,
            [In]    IntPtr hCryptProv,
            [In]    IntPtr pRecipientInfo,
            [Optional] [In]    IntPtr pStreamInfo
            );

        /// <summary>
        /// fFinal must be true only on the last piece; the content and result parameters of the
        /// message are available only after that call.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgUpdate(
            [In]    IntPtr hCryptMsg,
            [In]    IntPtr pbData,
            [In]    UInt32 cbData,
            [In]    Boolean fFinal
            );

        /// <summary>
        /// pciCountersigner points to the CERT_INFO of the certificate whose public key checks the
        /// countersignature.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptMsgVerifyCountersignatureEncoded(
            [In]    IntPtr hCryptProv,
            [In]    UInt32 dwEncodingType,
            [In]    IntPtr pbSignerInfo,
            [In]    UInt32 cbSignerInfo,
            [In]    IntPtr pbSignerInfoCountersignature,
            [In]    UInt32 cbSignerInfoCountersignature,
            [In]    IntPtr pciCountersigner);

        /// <summary>
        /// dwFlags must be zero; any key or hash still open on hProv should be destroyed first.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptReleaseContext(
            [In]    IntPtr hProv,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Sets a parameter such as the HMAC info or a precomputed value before the hash is used.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSetHashParam(
            [In]    IntPtr hHash,
            [In]    UInt32 dwParam,
            [In]    IntPtr pbData,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// pbData's layout depends on dwParam, for example an IV buffer or a four-byte mode value.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSetKeyParam(
            [In]    IntPtr hKey,
            [In]    UInt32 dwParam,
            [In]    IntPtr pbData,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// For PP_KEYEXCHANGE_PIN or PP_SIGNATURE_PIN pbData points to a narrow, null-terminated
        /// PIN; for PP_KEYSET_SEC_DESCR to a security descriptor.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSetProvParam(
            [In]    IntPtr hProv,
            [In]    UInt32 dwParam,
            [In]    IntPtr pbData,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Encodes and signs in one step; call first with pbEncoded zero so pcbEncoded returns the
        /// needed size.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSignAndEncodeCertificate(
            [In]    IntPtr         hCryptProvOrNCryptKey,
            [In]    UInt32             dwKeySpec,
            [In]    UInt32             dwCertEncodingType,
            [In]    IntPtr             lpszStructType,
            [In]    IntPtr             pvStructInfo,
            [In]    IntPtr             pSignatureAlgorithm,
            [In]    IntPtr             pvHashAuxInfo,
            [Out]   IntPtr             pbEncoded,
            [In, Out]   ref UInt32 pcbEncoded
            );

        /// <summary>
        /// Signs already-encoded to-be-signed bytes; pcbSignature gives the size on a call with
        /// pbSignature zero.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSignCertificate(
            [In]    IntPtr hCryptProvOrNCryptKey,
            [In]    UInt32 dwKeySpec,
            [In]    UInt32 dwCertEncodingType,
            [In]    IntPtr pbEncodedToBeSigned,
            [In]    UInt32 cbEncodedToBeSigned,
            [In]    IntPtr pSignatureAlgorithm,
            [In]    IntPtr pvHashAuxInfo,
            [Out]   IntPtr pbSignature,
            [In, Out] ref UInt32 pcbSignature
            );

        /// <summary>
        /// sDescription should be zero; the signature comes out in CryptoAPI little-endian byte
        /// order, so it needs reversing for formats that use big-endian.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptSignHash(
            [In]    IntPtr hHash,
            [In]    UInt32 dwKeySpec,
            [In]    IntPtr sDescription,
            [In]    UInt32 dwFlags,
            [Out]   IntPtr pbSignature,
            [In, Out]   ref UInt32 pdwSigLen
            );

        /// <summary>
        /// Expects the signature in the same little-endian order CryptSignHash produces; a false
        /// return with a bad-signature error means the signature did not verify.
        /// </summary>
        [DllImport("Advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptVerifySignature(
            [In]    IntPtr hHash,
            [In]    IntPtr pbSignature,
            [In]    UInt32 dwSigLen,
            [In]    IntPtr hPubKey,
            [In, MarshalAs(UnmanagedType.LPStr)]    String sDescription,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// dwSubjectType and dwIssuerType state what pvSubject and pvIssuer point to, such as an
        /// encoded blob, certificate context or public key info.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean CryptVerifyCertificateSignatureEx(
            [In]    IntPtr hCryptProv,
            [In]    UInt32 dwCertEncodingType,
            [In]    UInt32 dwSubjectType,
            [In]    IntPtr pvSubject,
            [In]    UInt32 dwIssuerType,
            [In]    IntPtr pvIssuer,
            [In]    UInt32 dwFlags,
            [In]    IntPtr pvExtra
            );

        /// <summary>
        /// Call first with pPFX.pbData zero to learn cbData, allocate that many bytes, then call
        /// again; szPassword is marshaled as UTF-16.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean PFXExportCertStoreEx(
            [In]    IntPtr hStore,
            [In, Out]   ref CRYPTOAPI_BLOB pPFX,
            [In, MarshalAs(UnmanagedType.LPWStr)]   String szPassword,
            [In]    IntPtr pvPara,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Returns a store handle holding the imported certificates and keys, zero on failure, to
        /// be closed with CertCloseStore.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr PFXImportCertStore(
            [In]    ref CRYPTOAPI_BLOB pPFX,
            [In, MarshalAs(UnmanagedType.LPWStr)]   String szPassword,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Only tests whether the blob looks like PFX data; it does not check the password.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean PFXIsPFXBlob(
            [In]    ref CRYPTOAPI_BLOB pPFX
            );

        /// <summary>
        /// Returns true if szPassword decrypts the blob, letting callers test a password before
        /// PFXImportCertStore.
        /// </summary>
        [DllImport("Crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean PFXVerifyPassword(
            [In]    ref CRYPTOAPI_BLOB pPFX,
            [In, MarshalAs(UnmanagedType.LPWStr)]   String szPassword,
            [In]    UInt32 dwFlags
            );

        /// <summary>
        /// Managed form of the key-transport import function obtained through
        /// CryptGetOIDFunctionAddress; phContentEncryptKey points to where the content-encryption
        /// key handle is written.
        /// </summary>
        public delegate Boolean CRYPT_ImportKeyTrans(
            IntPtr pContentEncryptionAlgorithm,
            IntPtr pKeyTransDecryptPara,
            UInt32 dwFlags,
            IntPtr pvReserved,
            IntPtr phContentEncryptKey);

        /// <summary>
        /// Callback for CryptEnumOIDInfo; pInfo points to a CRYPT_OID_INFO valid only during the
        /// callback, and returning false ends the enumeration.
        /// </summary>
        public delegate Boolean PFN_CRYPT_ENUM_OID_INFO(
            [In]    IntPtr pInfo,
            [In]    IntPtr pvArg
            );
    }
    }

}
