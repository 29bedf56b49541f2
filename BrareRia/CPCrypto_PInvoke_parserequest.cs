/*
 * Decodes an encoded certificate request through CryptoAPI's CryptDecodeObject and splits it into
 * separate outputs: the public key and its algorithm, a subject name string, key usage, enhanced
 * key usage, alternative names, template, policies, enrollment name/value pairs and any remaining
 * extensions. It also returns a user-info object built from one four-element attribute. Every
 * decode uses two calls: a size query with a null output buffer, an allocation from the method's
 * MemoryManager, then the real decode into that buffer. The decoded structures hold pointers into
 * these buffers, so all reading happens inside the MemoryManager's using block. A second method
 * decodes a sequence of object identifiers from raw algorithm parameters into Oid values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.ComponentModel;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Returns null unless the request carries the four-element attribute handled below; the
        /// out values stay at their defaults for any part the request lacks. Any failed decode
        /// throws CryptoException wrapping a Win32Exception built from the last Win32 error. A null
        /// bRequest fails on bRequest.Length before any decoding.
        /// </summary>
        public CertRequestUserInfo ParseCertRequest(Byte[] bRequest, out Byte[] PubKey, out String PubKeyAlg,  out String DN, out String EKU, out Int32 KeyUsage, out String AltName, out String Template, out Dictionary<String, Dictionary<String, String>> policy, out Dictionary<String, String> enrollment, out Dictionary<String, Byte[]> extraExtensions, out string DNTypeErrors)
        {
            // A local constant copy of the class's default encoding type, used for every decode
            // here except the policy qualifiers.
            const UInt32 ENCODING_TYPE = _DefaultEncodingType;
            CertRequestUserInfo rv = null;
            // Every out parameter is set before any work, so definite assignment holds on every
            // return path. A request without a given extension then reports 0, null or an empty
            // string for it.
            KeyUsage = 0;
            AltName = null;
            EKU = null;
            DN = null;
            PubKeyAlg = null;
            Template = null;
            policy = null;
            enrollment = null;
            extraExtensions = null;
            // DNTypeErrors starts empty but is overwritten by the subject-name helper further
            // down.
            DNTypeErrors = "";
            PubKey = null;
            using (MemoryManager mmgr = new MemoryManager())
            {
                // CryptDecodeObject takes a native pointer, so the managed request bytes are
                // copied into a buffer owned by mmgr first.
                var pbRequest = mmgr.Alloc(bRequest.Length);
                Marshal.Copy(bRequest, 0, pbRequest, bRequest.Length);
                UInt32 cbRequestInfo = 0;
                // First call of the two-call pattern: with IntPtr.Zero as output, the call only
                // writes the required size into cbRequestInfo.
                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_CERT_REQUEST_TO_BE_SIGNED, pbRequest, (uint)bRequest.Length, 0, IntPtr.Zero, ref cbRequestInfo))
                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                var pRequest = mmgr.Alloc(cbRequestInfo);
                // Second call: decodes into the buffer just sized. cbRequestInfo is passed by ref
                // again and comes back as the size actually used.
                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_CERT_REQUEST_TO_BE_SIGNED, pbRequest, (uint)bRequest.Length, 0, pRequest, ref cbRequestInfo))
                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                // The marshalled CERT_REQUEST_INFO is a managed copy, but its blobs (key, subject,
                // attributes) still point into pRequest. That buffer must stay allocated until the
                // loop below finishes, which the using block ensures.
                CERT_REQUEST_INFO requestInfo = (CERT_REQUEST_INFO)Marshal.PtrToStructure(pRequest, typeof(CERT_REQUEST_INFO));
                PubKeyAlg = requestInfo.SubjectPublicKeyInfo.Algorithm.pszObjId;
                // The public key bytes are copied out into a managed array, so PubKey stays valid
                // after mmgr is disposed.
                PubKey = new byte[(int)requestInfo.SubjectPublicKeyInfo.PublicKey.cbData];
                Marshal.Copy(requestInfo.SubjectPublicKeyInfo.PublicKey.pbData, PubKey, 0, (int)requestInfo.SubjectPublicKeyInfo.PublicKey.cbData);
                // cbRequestInfo is reused for every size query, so it is reset to 0 before each
                // one.
                cbRequestInfo = 0;
                // The subject is still an encoded X509_NAME blob inside the request, so it needs
                // its own two-call decode into CERT_NAME_INFO.
                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_NAME, requestInfo.Subject.pbData, requestInfo.Subject.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                var pSubjectInfo = mmgr.Alloc(cbRequestInfo);
                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_NAME, requestInfo.Subject.pbData, requestInfo.Subject.cbData, 0, pSubjectInfo, ref cbRequestInfo))
                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                CERT_NAME_INFO certNameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(pSubjectInfo, typeof(CERT_NAME_INFO));
                String dnOIDs;
                // dnOIDs is required by the helper's signature but is not used here.
                DN = ConvertCertNameInfoToString(certNameInfo, DateTime.Now, out dnOIDs, out DNTypeErrors);

                // Walks the request attributes. Each CRYPT_ATTRIBUTE is read at rgAttribute plus i
                // times its marshalled size. For example, with a 24-byte struct the third
                // attribute (i = 2) sits 48 bytes past the array start.
                for (int i = 0; i < requestInfo.cAttribute; i++)
                {
                    CRYPT_ATTRIBUTE attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(requestInfo.rgAttribute.ToInt64() + i * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE))), typeof(CRYPT_ATTRIBUTE));
                    // Only three kinds of attribute are decoded: the two extension-list OIDs, the
                    // enrollment name/value pair OID and the literal OID "1.3.6.1.4.1.311.21.20".
                    // All others are ignored.
                    switch (attr.pszObjId)
                    {
                        case _OID.szOID_RSA_certExtensions:
                        case _OID.szOID_CERT_EXTENSIONS:
                            // Only the first value blob of an extensions attribute is read:
                            // rgValue is dereferenced directly, without an index.
                            CRYPTOAPI_BLOB extBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attr.rgValue, typeof(CRYPTOAPI_BLOB));
                            cbRequestInfo = 0;
                            // The attribute's own OID is passed as the structure type, so either
                            // extension-list OID decodes into CERT_EXTENSIONS.
                            if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, attr.pszObjId, extBlob.pbData, extBlob.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            var pExt = mmgr.Alloc(cbRequestInfo);
                            if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, attr.pszObjId, extBlob.pbData, extBlob.cbData, 0, pExt, ref cbRequestInfo))
                                throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            CERT_EXTENSIONS extensions = (CERT_EXTENSIONS)Marshal.PtrToStructure(pExt, typeof(CERT_EXTENSIONS));
                            for (int x = 0; x < extensions.cExtension; x++)
                            {
                                // Each CERT_EXTENSION is read by the same offset arithmetic as the
                                // attributes, and its encoded value is then copied to a managed
                                // array.
                                CERT_EXTENSION ext = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(extensions.rgExtension.ToInt64() + x * Marshal.SizeOf(typeof(CERT_EXTENSION))), typeof(CERT_EXTENSION));
                                Byte[] Val = new Byte[ext.Value.cbData];
                                Marshal.Copy(ext.Value.pbData, Val, 0, (int)ext.Value.cbData);
                                // The AsnEncodedData pairs the extension OID with its raw bytes,
                                // as the key usage and enhanced key usage wrappers below expect.
                                AsnEncodedData ad = new AsnEncodedData(ext.pszObjId, Val);
                                switch (ext.pszObjId)
                                {
                                    case szOID_KEY_USAGE:
                                        X509KeyUsageExtension usage = new X509KeyUsageExtension(ad, ext.fCritical);
                                        // KeyUsage takes the numeric value of the
                                        // X509KeyUsageFlags. A later key-usage extension in the
                                        // same request overwrites an earlier one.
                                        KeyUsage = (int)usage.KeyUsages;                                        
                                        break;
                                    case szOID_ENHANCED_KEY_USAGE:
                                        X509EnhancedKeyUsageExtension eku = new X509EnhancedKeyUsageExtension(ad, ext.fCritical);
                                        // The enhanced key usage OIDs are joined by ", ". For
                                        // example, two usages with OID values a and b give "a, b".
                                        EKU = string.Join(", ", eku.EnhancedKeyUsages.Cast<Oid>().Select((a) => {return a.Value; }));
                                        break;
                                    case szOID_SUBJECT_ALT_NAME2:
                                        X509Extension alt = new X509Extension(ext.pszObjId, Val, ext.fCritical);
                                        // AltName is set to an empty string, not null, as soon as
                                        // the extension is present. The output then stays "" if
                                        // none of the entries is a string type.
                                        AltName = "";
                                        cbRequestInfo = 0;
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, szOID_SUBJECT_ALT_NAME2, ext.Value.pbData, ext.Value.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        var pAlt = mmgr.Alloc(cbRequestInfo);
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, szOID_SUBJECT_ALT_NAME2, ext.Value.pbData, ext.Value.cbData, 0, pAlt, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_ALT_NAME_INFO altInfo = (CERT_ALT_NAME_INFO)Marshal.PtrToStructure(pAlt, typeof(CERT_ALT_NAME_INFO));
                                        for (int e = 0; e < altInfo.cAltEntry; e++)
                                        {
                                            // Entries are read by offset from rgAltEntry, the same
                                            // way as the attribute array.
                                            CERT_ALT_NAME_ENTRY entry = (CERT_ALT_NAME_ENTRY)Marshal.PtrToStructure(new IntPtr(altInfo.rgAltEntry.ToInt64() + e * Marshal.SizeOf(typeof(CERT_ALT_NAME_ENTRY))), typeof(CERT_ALT_NAME_ENTRY));
                                            // Only rfc822Name, dNSName and URL store a wide-string
                                            // pointer in the union; the other choices are skipped.
                                            if (entry.dwAltNameChoice != CERT_ALT_NAME_RFC822_NAME && entry.dwAltNameChoice != CERT_ALT_NAME_DNS_NAME && entry.dwAltNameChoice != CERT_ALT_NAME_URL)
                                                continue;
                                            // A separator goes in only once AltName already holds
                                            // text. For example, an email entry followed by a DNS
                                            // entry gives "email, dns". An empty first value
                                            // produces no leading separator.
                                            if (!string.IsNullOrEmpty(AltName))
                                                AltName = AltName + ", ";
                                            AltName = AltName + Marshal.PtrToStringUni(entry.Value.pwszRfc822Name);
                                        }
                                        break;
                                    // The extension with this literal OID is decoded by CryptoAPI
                                    // into a CERT_TEMPLATE_EXT.
                                    case "1.3.6.1.4.1.311.21.7":
                                        Template = "";
                                        cbRequestInfo = 0;
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, ext.pszObjId, ext.Value.pbData, ext.Value.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        var pTmpl = mmgr.Alloc(cbRequestInfo);
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, ext.pszObjId, ext.Value.pbData, ext.Value.cbData, 0, pTmpl, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_TEMPLATE_EXT tmpl = (CERT_TEMPLATE_EXT)Marshal.PtrToStructure(pTmpl, typeof(CERT_TEMPLATE_EXT));
                                        // Template is built as "oid|major" or "oid|major.minor".
                                        // For example, pszObjId "1.2.3", major 100 and
                                        // fMinorVersion true with minor 5 give "1.2.3|100.5".
                                        Template = Marshal.PtrToStringAnsi(tmpl.pszObjId);
                                        Template = Template + "|" + tmpl.dwMajorVersion.ToString();
                                        if (tmpl.fMinorVersion)
                                            Template = Template + "." + tmpl.dwMinorVersion.ToString();
                                        break;
                                    case szOID_CERT_POLICIES:
                                        X509Extension pol = new X509Extension(ext.pszObjId, Val, ext.fCritical);
                                        // A new policy dictionary replaces any earlier one, so
                                        // only the last certificate-policies extension in the
                                        // request is reported.
                                        policy = new Dictionary<string, Dictionary<string, string>>();
                                        cbRequestInfo = 0;
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, ext.pszObjId, ext.Value.pbData, ext.Value.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        var pPol = mmgr.Alloc(cbRequestInfo);
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, ext.pszObjId, ext.Value.pbData, ext.Value.cbData, 0, pPol, ref cbRequestInfo))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_POLICIES_INFO policiesinfo = (CERT_POLICIES_INFO)Marshal.PtrToStructure(pPol, typeof(CERT_POLICIES_INFO));
                                        for (int p = 0; p < policiesinfo.cPolicyInfo; p++)
                                        {
                                            CERT_POLICY_INFO info = (CERT_POLICY_INFO)Marshal.PtrToStructure(new IntPtr(policiesinfo.rgPolicyInfo.ToInt64() + p * Marshal.SizeOf(typeof(CERT_POLICY_INFO))), typeof(CERT_POLICY_INFO));
                                            // A policy with qualifiers maps its OID to a
                                            // dictionary from qualifier OID to text. A policy
                                            // without qualifiers maps to null. A repeated policy
                                            // OID overwrites the earlier entry.
                                            if (info.cPolicyQualifier > 0)
                                            {
                                                policy[info.pszPolicyIdentifier] = new Dictionary<string, string>();
                                                for (int q = 0; q < info.cPolicyQualifier; q++)
                                                {
                                                    CERT_POLICY_QUALIFIER_INFO qi = (CERT_POLICY_QUALIFIER_INFO)Marshal.PtrToStructure(new IntPtr(info.rgPolicyQualifier.ToInt64() + q * Marshal.SizeOf(typeof(CERT_POLICY_QUALIFIER_INFO))), typeof(CERT_POLICY_QUALIFIER_INFO));
                                                    UInt32 cb = 0;
                                                    // Each qualifier is decoded as a Unicode any-string
                                                    // with CRYPT_ASN_ENCODING rather than ENCODING_TYPE.
                                                    // A failure here throws with its own message.
                                                    if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_UNICODE_ANY_STRING, qi.Qualifier.pbData, qi.Qualifier.cbData, 0, IntPtr.Zero, ref cb))
                                                        throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                                                    var pName = mmgr.Alloc(cb);
                                                    if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_UNICODE_ANY_STRING, qi.Qualifier.pbData, qi.Qualifier.cbData, 0, pName, ref cb))
                                                        throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                                                    CERT_NAME_VALUE ndv = (CERT_NAME_VALUE)Marshal.PtrToStructure(pName, typeof(CERT_NAME_VALUE));
                                                    // The stored text is whatever
                                                    // CERT_NAME_VALUE.ToString returns for the decoded
                                                    // qualifier.
                                                    policy[info.pszPolicyIdentifier][qi.pszPolicyQualifierId] = ndv.ToString();
                                                }
                                            }
                                            else
                                                policy[info.pszPolicyIdentifier] = null;
                                        }
                                        break;
                                    default:
                                        X509Extension ex = new X509Extension(ext.pszObjId, Val, ext.fCritical);
                                        if (extraExtensions == null)
                                            extraExtensions = new Dictionary<string, Byte[]>();
                                        // Any extension not handled above is kept as raw encoded
                                        // bytes keyed by its OID. A repeated OID keeps only the
                                        // last value.
                                        extraExtensions[ext.pszObjId] = ex.RawData;
                                        break;
                                }
                            }
                            break;
                        case szOID_ENROLLMENT_NAME_VALUE_PAIR:
                            // The enrollment dictionary is created once and then shared by every
                            // name/value pair attribute in the request. Later keys overwrite
                            // earlier ones with the same name.
                            if (enrollment == null)
                               enrollment = new Dictionary<string, string>();
                            // Unlike the extension attribute, every value blob of this attribute
                            // is decoded, each at rgValue plus q times the blob size.
                            for (int q = 0; q < attr.cValue; q++)
                            {
                                CRYPTOAPI_BLOB pairBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(attr.rgValue.ToInt64() + q * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));

                                cbRequestInfo = 0;
                                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, szOID_ENROLLMENT_NAME_VALUE_PAIR, pairBlob.pbData, pairBlob.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                var pName = mmgr.Alloc(cbRequestInfo);
                                if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, szOID_ENROLLMENT_NAME_VALUE_PAIR, pairBlob.pbData, pairBlob.cbData, 0, pName, ref cbRequestInfo))
                                    throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                CRYPT_ENROLLMENT_NAME_VALUE_PAIR pair = (CRYPT_ENROLLMENT_NAME_VALUE_PAIR)Marshal.PtrToStructure(pName, typeof(CRYPT_ENROLLMENT_NAME_VALUE_PAIR));
                                // Name and value are read as UTF-16 strings from the decoded
                                // CRYPT_ENROLLMENT_NAME_VALUE_PAIR.
                                String key = Marshal.PtrToStringUni(pair.pwszName);
                                String value = Marshal.PtrToStringUni(pair.pwszValue);
                                enrollment[key] = value;
                            }
                            break;
                        case "1.3.6.1.4.1.311.21.20":
                            // This attribute's first value is decoded as a generic sequence. The
                            // structure read back holds a count and an array of encoded element
                            // blobs.
                            CRYPTOAPI_BLOB seqOfBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attr.rgValue, typeof(CRYPTOAPI_BLOB));
                            cbRequestInfo = 0;
                            if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_SEQUENCE_OF_ANY, seqOfBlob.pbData, seqOfBlob.cbData, 0, IntPtr.Zero, ref cbRequestInfo))
                                throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            var pSeq = mmgr.Alloc(cbRequestInfo);
                            if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_SEQUENCE_OF_ANY, seqOfBlob.pbData, seqOfBlob.cbData, 0, pSeq, ref cbRequestInfo))
                                throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            
                            CRYPT_ATTRIBUTES attrs = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(pSeq, typeof(CRYPT_ATTRIBUTES));
                            // The result object exists only when the sequence has exactly four
                            // elements. With any other count rv stays null, and the method returns
                            // null even if everything else decoded.
                            if (attrs.cAttr == 4)
                            {
                                rv = new CertRequestUserInfo();
                                // Position decides the meaning: element 0 is an integer
                                // (ClientId), and elements 1 to 3 are strings for MachineName,
                                // UserName and Process, in that order.
                                for (int u = 0; u < 4; u++)
                                {
                                    CRYPTOAPI_BLOB elementBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(attrs.rgAttr.ToInt64() + u * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));
                                    CRYPTOAPI_BLOB decoded = new CRYPTOAPI_BLOB();
                                    if (u == 0)
                                    {
                                        // The size goes straight into decoded.cbData,
                                        // which is zero when the blob is new, so each element's
                                        // size query starts from zero.
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_INTEGER, elementBlob.pbData, elementBlob.cbData, 0, IntPtr.Zero, ref decoded.cbData))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        decoded.pbData = mmgr.Alloc(decoded.cbData);
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_INTEGER, elementBlob.pbData, elementBlob.cbData, 0, decoded.pbData, ref decoded.cbData))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        // For X509_INTEGER the decoded output is a 32-bit integer
                                        // at the start of the buffer, so one ReadInt32 reads it.
                                        rv.ClientId = Marshal.ReadInt32(decoded.pbData);
                                    }
                                    else
                                    {
                                        // As for element 0, decoded is freshly created on each
                                        // pass, so its cbData size query starts from zero.
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_UNICODE_ANY_STRING, elementBlob.pbData, elementBlob.cbData, 0, IntPtr.Zero, ref decoded.cbData))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        decoded.pbData = mmgr.Alloc(decoded.cbData);
                                        if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(ENCODING_TYPE, X509_UNICODE_ANY_STRING, elementBlob.pbData, elementBlob.cbData, 0, decoded.pbData, ref decoded.cbData))
                                            throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_NAME_VALUE nv = (CERT_NAME_VALUE)Marshal.PtrToStructure(decoded.pbData, typeof(CERT_NAME_VALUE));
                                        // The string bytes are copied out of the decoded
                                        // CERT_NAME_VALUE and read as UTF-16. For example, 8 bytes
                                        // give a 4-character string.
                                        Byte[] v = new Byte[nv.Value.cbData];
                                        Marshal.Copy(nv.Value.pbData, v, 0, (int)nv.Value.cbData);

                                        switch (u)
                                        {
                                            case 1:
                                                rv.MachineName = Encoding.Unicode.GetString(v);
                                                break;
                                            case 2:
                                                rv.UserName = Encoding.Unicode.GetString(v);
                                                break;
                                            case 3:
                                                rv.Process = Encoding.Unicode.GetString(v);
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }

                            break;
                        default:
                            break;
                    }
                }
            }
            return rv;
        }

        /// <summary>
        /// Returns null for null input and also when the outer size query fails, so malformed
        /// parameters give null rather than an exception. Only a failure of the second outer decode
        /// throws.
        /// </summary>
        public Oid[] ParseAlgParameters(byte[] rawParams)
        {
            Oid[] Params = null;
            if (rawParams == null)
                return Params;

            using (MemoryManager mmgr = new MemoryManager())
            {
                // The parameters are wrapped in a blob whose data lives in mmgr. Both decodes here
                // use CRYPT_ASN_ENCODING instead of the class default.
                CRYPTOAPI_BLOB DataBlob = new CRYPTOAPI_BLOB();
                DataBlob.cbData = (uint)rawParams.Length;
                DataBlob.pbData = mmgr.AllocData(rawParams);
                UInt32 cb = 0;
                if (CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_SEQUENCE_OF_ANY, DataBlob.pbData, DataBlob.cbData, 0, IntPtr.Zero, ref cb))
                {
                    var pSeq = mmgr.Alloc(cb);
                    if (!CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_SEQUENCE_OF_ANY, DataBlob.pbData, DataBlob.cbData, 0, pSeq, ref cb))
                        throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

                    CRYPT_SEQUENCE_OF_ANY seq = (CRYPT_SEQUENCE_OF_ANY)Marshal.PtrToStructure(pSeq, typeof(CRYPT_SEQUENCE_OF_ANY));
                    // The array has one slot per sequence element. An element that fails to decode
                    // as an object identifier leaves its slot null, so callers may see null
                    // entries.
                    Params = new Oid[seq.cValue];
                    for (int i = 0; i < seq.cValue; i++)
                    {
                        CRYPTOAPI_BLOB pb = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(seq.rgValue.ToInt64() + i * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));
                        cb = 0;
                        if (CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_OBJECT_IDENTIFIER, pb.pbData, pb.cbData, 0, IntPtr.Zero, ref cb))
                        {
                            var po = mmgr.Alloc(cb);
                            // An X509_OBJECT_IDENTIFIER decode yields a pointer to an ANSI dotted
                            // string. ReadIntPtr takes that pointer from the buffer before GetOid
                            // is given the text.
                            if (CPCrypto_PInvoke.NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, X509_OBJECT_IDENTIFIER, pb.pbData, pb.cbData, 0, po, ref cb))
                                Params[i] = GetOid(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(po)));
                        }
                    }
                }
            }
            // Returns the filled array, or null when nothing was decoded.
            return Params;
        }
    }
}
