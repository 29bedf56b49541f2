/*
 * Declares managed counterparts of native CryptoAPI and provider structures, plus delegates and
 * small enums, that the CPCrypto_PInvoke class exchanges with unmanaged code. Only
 * CRYPT_PIN_SOURCE carries a StructLayout attribute, so every other struct uses the C# default
 * sequential layout. Their field order and field types must match the native definitions exactly.
 * IntPtr fields make struct sizes differ between 32-bit and 64-bit processes. Arrays appear as a
 * count field followed by an IntPtr to the first element, and are read by stepping that pointer by
 * Marshal.SizeOf of the element type, count times. Most types are private to the class; a few are
 * internal or public.
 */
using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Same shape as CMSG_SIGNER_INFO below, except that the signer is named by a single
        /// SignerId instead of separate Issuer and SerialNumber blobs; the layouts differ, so
        /// native memory of one kind cannot be read as the other.
        /// </summary>
        private struct CMSG_CMS_SIGNER_INFO
        {
            public uint dwVersion;
            public CERT_ID SignerId;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public CRYPTOAPI_BLOB EncryptedHash;
            public CRYPT_ATTRIBUTES AuthAttrs;
            public CRYPT_ATTRIBUTES UnauthAttrs;
        }

        /// <summary>
        /// cbSize must hold Marshal.SizeOf of the struct before the call, as in every struct here
        /// that starts with cbSize; because of the IntPtr fields the value differs between 32-bit
        /// and 64-bit, so it has to be computed at runtime rather than written as a constant.
        /// </summary>
        private struct CMSG_CTRL_ADD_SIGNER_UNAUTH_ATTR_PARA
        {
            public uint cbSize;
            public uint dwSignerIndex;
            public CRYPTOAPI_BLOB Blob;
        }

        private struct CMSG_CTRL_DECRYPT_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public uint dwRecipientIndex;
        }

        private struct CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR_PARA
        {
            public uint cbSize;
            public uint dwSignerIndex;
            public uint dwUnauthAttrIndex;
        }

        /// <summary>
        /// OriginatorPublicKey is embedded by value, so its three fields sit inline after the two
        /// index fields instead of behind a pointer.
        /// </summary>
        private struct CMSG_CTRL_KEY_AGREE_DECRYPT_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public IntPtr pKeyAgree;
            public uint dwRecipientIndex;
            public uint dwRecipientEncryptedKeyIndex;
            public CRYPT_BIT_BLOB OriginatorPublicKey;
        }

        private struct CMSG_CTRL_KEY_TRANS_DECRYPT_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public IntPtr pKeyTrans;
            public uint dwRecipientIndex;
        }

        private struct CMSG_CTRL_MAIL_LIST_DECRYPT_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public uint dwRecipientIndex;
        }

        /// <summary>
        /// dwSignerType decides how native code reads pvSigner, an untyped pointer that must point
        /// to memory of that kind for the whole call.
        /// </summary>
        private struct CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwSignerIndex;
            public uint dwSignerType;
            public IntPtr pvSigner;
        }

        /// <summary>
        /// Each count field pairs with the array pointer right after it, so a zero count lets the
        /// pointer stay IntPtr.Zero; cRecipients counts the entries of whichever recipient array is
        /// filled in.
        /// </summary>
        private struct CMSG_ENVELOPED_ENCODE_INFO
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo;
            public uint cRecipients;
            public IntPtr rgpRecipients;
            public IntPtr rgCmsRecipients;
            public uint cCertEncoded;
            public IntPtr rgCertEncoded;
            public uint cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public uint cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
            public uint cUnprotectedAttr;
            public IntPtr rgUnprotectedAttr;
        }

        private struct CMSG_HASHED_ENCODE_INFO
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
        }

        private struct CMSG_KEY_TRANS_RECIPIENT_INFO
        {
            public uint dwVersion;
            public CERT_ID RecipientId;
            public CRYPT_ALGORITHM_IDENTIFIER KeyEncryptionAlgorithm;
            public CRYPTOAPI_BLOB EncryptedKey;
        }

        /// <summary>
        /// rgSigners points to cSigners consecutive CMSG_SIGNER_ENCODE_INFO structs in unmanaged
        /// memory, each with its own cbSize set.
        /// </summary>
        private struct CMSG_SIGNED_ENCODE_INFO
        {
            public uint cbSize;
            public uint cSigners;
            public IntPtr rgSigners;
            public uint cCertEncoded;
            public IntPtr rgCertEncoded;
            public uint cCrlEncoded;
            public IntPtr rgCrlEncoded;
            public uint cAttrCertEncoded;
            public IntPtr rgAttrCertEncoded;
        }

        /// <summary>
        /// SignerId, HashEncryptionAlgorithm and pvHashEncryptionAuxInfo belong to the extended
        /// native form; native code tells the forms apart by cbSize, so these fields are read only
        /// when cbSize equals the full Marshal.SizeOf of this struct.
        /// </summary>
        private struct CMSG_SIGNER_ENCODE_INFO
        {
            public uint cbSize;
            public IntPtr pCertInfo;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            public uint cAuthAttr;
            public IntPtr rgAuthAttr;
            public uint cUnauthAttr;
            public IntPtr rgUnauthAttr;
            public CERT_ID SignerId;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public IntPtr pvHashEncryptionAuxInfo;
        }

        internal struct CMSG_SIGNER_INFO
        {
            public uint dwVersion;
            public CRYPTOAPI_BLOB Issuer;
            public CRYPTOAPI_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            public CRYPTOAPI_BLOB EncryptedHash;
            public CRYPT_ATTRIBUTES AuthAttrs;
            public CRYPT_ATTRIBUTES UnauthAttrs;
        }

        /// <summary>
        /// pfnStreamOutput is marshaled as a native function pointer, so the delegate must stay
        /// referenced from managed code for as long as the message handle can call it, or the
        /// garbage collector may reclaim it; pvArg is handed back unchanged as the callback's first
        /// argument.
        /// </summary>
        private struct CMSG_STREAM_INFO
        {
            public uint cbContent;
            public PFN_CMSG_STREAM_OUTPUT pfnStreamOutput;
            public IntPtr pvArg;
        }

        /// <summary>
        /// pbCrlEncoded and cbCrlEncoded give the encoded CRL and pCrlInfo its decoded CRL_INFO;
        /// both point into memory owned by the native context, so data has to be copied out before
        /// the context is freed.
        /// </summary>
        private struct CRL_CONTEXT
        {
            public uint dwCertEncodingType;
            public IntPtr pbCrlEncoded;
            public uint cbCrlEncoded;
            public IntPtr pCrlInfo;
            public IntPtr hCertStore;
        }

        private struct CRL_DIST_POINT
        {
            public CRL_DIST_POINT_NAME DistPointName;
            public CRYPT_BIT_BLOB ReasonFlags;
            public CERT_ALT_NAME_INFO CRLIssuer;
        }

        private struct CRL_DIST_POINTS_INFO
        {
            public uint cDistPoint;
            public IntPtr rgDistPoint;
        }

        /// <summary>
        /// dwDistPointNameChoice tells which name form is present; FullName carries data only when
        /// the choice is the full-name form.
        /// </summary>
        private struct CRL_DIST_POINT_NAME
        {
            public uint dwDistPointNameChoice;
            public CERT_ALT_NAME_INFO FullName;
        }

        /// <summary>
        /// SerialNumber holds the integer in the little-endian byte order crypt32 uses, so its
        /// bytes are reversed relative to the usual hex serial of a certificate.
        /// </summary>
        private struct CRL_ENTRY
        {
            public CRYPTOAPI_BLOB SerialNumber;
            /// <summary>
            /// FILETIME stores a 64-bit tick count as two signed 32-bit halves; combine as
            /// ((long)dwHighDateTime &lt;&lt; 32) | (uint)dwLowDateTime, because without the uint
            /// cast a negative low half such as -1 sign-extends and overwrites the high half.
            /// </summary>
            public FILETIME RevocationDate;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// rgCRLEntry points to cCRLEntry consecutive CRL_ENTRY structs, and a CRL that lists no
        /// certificates has a count of zero.
        /// </summary>
        private struct CRL_INFO
        {
            public uint dwVersion;
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPTOAPI_BLOB Issuer;
            public FILETIME ThisUpdate;
            public FILETIME NextUpdate;
            public uint cCRLEntry;
            public IntPtr rgCRLEntry;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// Owns nothing: pbData points to cbData bytes held by whoever allocated them, so a copied
        /// blob is valid only while that buffer lives; copy the bytes out with Marshal.Copy, and
        /// treat cbData 0 as empty whatever pbData holds.
        /// </summary>
        public struct CRYPTOAPI_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// When this struct, or one embedding it, is written with Marshal.StructureToPtr, pszObjId
        /// becomes a native ANSI string that only Marshal.DestroyStructure releases; reading with
        /// Marshal.PtrToStructure copies it into a managed string.
        /// </summary>
        internal struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Parameters;
        }

        private struct CRYPT_ATTRIBUTE
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            /// <summary>
            /// rgValue points to cValue CRYPTOAPI_BLOB structs, one per encoded value, so a single
            /// attribute may carry several values.
            /// </summary>
            public uint cValue;
            public IntPtr rgValue;
        }

        internal struct CRYPT_ATTRIBUTES
        {
            public uint cAttr;
            public IntPtr rgAttr;
        }

        /// <summary>
        /// cUnusedBits counts unused low-order bits in the last byte, 0 to 7; for example, 10
        /// significant bits take cbData 2 with cUnusedBits 6.
        /// </summary>
        private struct CRYPT_BIT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
            public uint cUnusedBits;
        }

        private struct CRYPT_ENCRYPT_MESSAGE_PARA
        {
            public uint cbSize;
            public uint dwMsgEncodingType;
            public IntPtr hCryptProv;
            public CRYPT_ALGORITHM_IDENTIFIER ContentEncryptionAlgorithm;
            public IntPtr pvEncryptionAuxInfo;
            public uint dwFlags;
            public uint dwInnerContentType;
        }

        private struct CRYPT_ENROLLMENT_NAME_VALUE_PAIR
        {
            public IntPtr pwszName;
            public IntPtr pwszValue;
        }

        /// <summary>
        /// Both names marshal as UTF-16 strings, unlike the ANSI OID strings elsewhere here;
        /// rgProvParam points to cProvParam CRYPT_KEY_PROV_PARAM entries.
        /// </summary>
        internal struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszProvName;
            public uint dwProvType;
            public uint dwFlags;
            public uint cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        private struct CRYPT_KEY_PROV_PARAM
        {
            public uint dwParam;
            public IntPtr pbData;
            public uint cbData;
            public uint dwFlags;
        }

        /// <summary>
        /// Mixes one ANSI OID string with UTF-16 name strings, so the MarshalAs attributes cannot
        /// be swapped; when read from a native pointer with Marshal.PtrToStructure, all strings are
        /// copied into managed strings.
        /// </summary>
        public struct CRYPT_OID_INFO
        {
            public uint cbSize;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszOID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszName;
            public uint dwGroupId;
            public uint Algid;
            public CRYPTOAPI_BLOB ExtraInfo;
            /// <summary>
            /// Wide strings, like pwszName.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszCNGAlgid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszCNGExtraAlgid;
        }

        private struct CRYPT_PIN_NK_PARAM
        {
            public short n;
            public short k;
            public IntPtr parts;
        }

        /// <summary>
        /// type is a single byte, so sequential layout pads before dest to pointer alignment: dest
        /// starts at offset 4 in a 32-bit process and 8 in a 64-bit one.
        /// </summary>
        private struct CRYPT_PIN_PARAM
        {
            public byte type;
            public CRYPT_PIN_SOURCE dest;
        }

        /// <summary>
        /// Explicit layout models a native union: every member placed at offset 0 overlaps the
        /// others, and the struct is as large as its largest member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct CRYPT_PIN_SOURCE
        {
            [FieldOffset(0)]
            public IntPtr passwd;
        }

        private struct CRYPT_SEQUENCE_OF_ANY
        {
            public uint cValue;
            public IntPtr rgValue;
        }

        /// <summary>
        /// rgpszUsageIdentifier is an array of cUsageIdentifier pointers, each to an ANSI OID
        /// string, not strings stored inline.
        /// </summary>
        private struct CTL_USAGE
        {
            public uint cUsageIdentifier;
            public IntPtr rgpszUsageIdentifier;
        }

        public enum ContainerNameType : int
        {
            Local = 0,
            Unique = 1,
            FQCN = 2,
        }

        public enum KnownProviders : uint
        {
            Auto = 0,
            RSA = 1,
            CryptoPro2001 = 75,
            CryptoPro2012 = 80,
            CryptoPro2012Strong = 81,
            VipNet2001 = 2,
            VipNet2012 = 77,
            VipNet2012Strong = 78,
        }

        /// <summary>
        /// pRevokedInfo points to an OCSP_BASIC_REVOKED_INFO only when dwCertStatus reports the
        /// certificate as revoked; for any other status it is not dereferenced.
        /// </summary>
        private struct OCSP_BASIC_RESPONSE_ENTRY
        {
            public OCSP_CERT_ID CertId;
            public uint dwCertStatus;
            public IntPtr pRevokedInfo;
            public FILETIME ThisUpdate;
            public FILETIME NextUpdate;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// ResponderId is read according to dwResponderIdChoice, as either an encoded name or a key
        /// hash; rgResponseEntry holds cResponseEntry OCSP_BASIC_RESPONSE_ENTRY structs.
        /// </summary>
        private struct OCSP_BASIC_RESPONSE_INFO
        {
            public uint dwVersion;
            public uint dwResponderIdChoice;
            public CRYPTOAPI_BLOB ResponderId;
            public FILETIME ProducedAt;
            public uint cResponseEntry;
            public IntPtr rgResponseEntry;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        private struct OCSP_BASIC_REVOKED_INFO
        {
            public FILETIME RevocationDate;
            public uint dwCrlReasonCode;
        }

        private struct OCSP_BASIC_SIGNED_RESPONSE_INFO
        {
            public CRYPTOAPI_BLOB ToBeSigned;
            public OCSP_SIGNATURE_INFO SignatureInfo;
        }

        /// <summary>
        /// IssuerNameHash and IssuerKeyHash are computed with HashAlgorithm, and together with
        /// SerialNumber they identify one certificate.
        /// </summary>
        private struct OCSP_CERT_ID
        {
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPTOAPI_BLOB IssuerNameHash;
            public CRYPTOAPI_BLOB IssuerKeyHash;
            public CRYPTOAPI_BLOB SerialNumber;
        }

        private struct OCSP_REQUEST_ENTRY
        {
            public OCSP_CERT_ID CertId;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        private struct OCSP_REQUEST_INFO
        {
            public uint dwVersion;
            public IntPtr pRequestorName;
            public uint cRequestEntry;
            public IntPtr rgRequestEntry;
            public uint cExtension;
            public IntPtr rgExtension;
        }

        private struct OCSP_RESPONSE_INFO
        {
            public uint dwStatus;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPTOAPI_BLOB Value;
        }

        private struct OCSP_SIGNATURE_INFO
        {
            public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public CRYPT_BIT_BLOB Signature;
            public uint cCertEncoded;
            public IntPtr rgCertEncoded;
        }

        private struct OCSP_SIGNED_REQUEST_INFO
        {
            public CRYPTOAPI_BLOB ToBeSigned;
            public IntPtr pOptionalSignatureInfo;
        }

        /// <summary>
        /// The bool return marshals as a 4-byte Win32 BOOL by default; fFinal is true on the last
        /// call for the message.
        /// </summary>
        private delegate bool PFN_CMSG_STREAM_OUTPUT([In, Optional] IntPtr pvArg, [In] IntPtr pbData, [In] uint cbData, [In] bool fFinal);

        /// <summary>
        /// szName is an inline 20-character buffer, 20 bytes under the default ANSI charset, so a
        /// longer name is cut to 19 characters plus terminator when written.
        /// </summary>
        private struct PROV_ENUMALGS
        {
            public uint aiAlgid;
            public uint dwBitLen;
            public uint dwNameLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szName;
        }

        private struct PROV_ENUMALGS_EX
        {
            public int aiAlgid;
            public int dwDefaultLen;
            public int dwMinLen;
            public int dwMaxLen;
            public int dwProtocols;
            public int dwNameLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szName;
            public int dwLongNameLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public string szLongName;
        }

        private struct PROV_PP_SELFTEST
        {
            public SELFTEST_HEADER Header;
            public SELFTEST_CHECKSUM_ELEMENT[] Checksums;
        }

        /// <summary>
        /// SELFTEST_HEADER starts with these same five fields in the same order.
        /// </summary>
        private struct PROV_PP_VERSION_EX
        {
            public uint PKZI_Build;
            public uint SKZI_Build;
            public uint TypeDebRel;
            public uint Architecture;
            public uint OS;
        }

        /// <summary>
        /// Eight-byte header that begins a CryptoAPI key blob: bType and bVersion bytes, two
        /// reserved bytes, then the algorithm identifier.
        /// </summary>
        private struct PUBLICKEYSTRUC
        {
            public byte bType;
            public byte bVersion;
            public short reserved;
            public uint aiKeyAlg;
        }

        private delegate void ProcessPart(string key, string value);

        /// <summary>
        /// Fixed-size record: char[40] marshals as 40 one-byte characters under the default ANSI
        /// charset, followed by two 32-byte arrays, so each element takes 104 bytes of native
        /// memory.
        /// </summary>
        private struct SELFTEST_CHECKSUM_ELEMENT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public char[] BlockName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] InitialHash;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] CalculatedHash;
        }

        private struct SELFTEST_HEADER
        {
            public uint PKZI_Build;
            public uint SKZI_Build;
            public uint TypeDebRel;
            public uint Architecture;
            public uint OS;
            public uint TesterFlags;
            public uint TotalChecksums;
            public uint UnwrittenChecksums;
        }

        /// <summary>
        /// Eight 16-bit fields, 16 bytes in all; as in Win32, wMonth is 1-based and wDayOfWeek is 0
        /// for Sunday.
        /// </summary>
        internal struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        public enum SwitchProviderAlg : int
        {
            Key = 0,
            Hash = 1,
            Sign = 2,
            Encrypt = 3,
        }
    }
}
