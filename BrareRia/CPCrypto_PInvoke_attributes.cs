/*
 * Nested types of CPCrypto_PInvoke that turn native CryptoAPI data into managed objects: a
 * provider description, the signed attributes of a CMS signer, and a parsed certificate revocation
 * list. Each attribute constructor copies the encoded value out of a CRYPTOAPI_BLOB into RawData.
 * It then decodes that value with CryptDecodeObject, using a size query followed by a decode into
 * a MemoryManager buffer, or with the ASN1 library. From the result it fills Data and the text
 * that ToString returns. Attribute constructors skip a failed native decode and catch ASN.1 parse
 * errors, which leaves Value empty. CRLInfo.Load reads a CRL stream, creates a CRL_CONTEXT and
 * checks the issuer's signature, using either a supplied certificate or a search of the system
 * stores. It then reads the dates, the extensions and the revoked serials, and records most
 * failures in Valid and Error instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Linq;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// ToString returns only CryptoProviderName, so any list or text built from a ProviderInfo
        /// shows the provider name and nothing else.
        /// </summary>
        public class ProviderInfo
        {
            public uint CryptoProviderType { get; set; }
            /// <summary>
            /// Имя криптопровайдера
            /// </summary>
            public string CryptoProviderName { get; set; }
            /// <summary>
            /// Версия криптопровайдера
            /// </summary>
            public string CryptoProviderVersion { get; set; }
            /// <summary>
            /// The four lists group CRYPT_OID_INFO entries by algorithm role (hash, signature,
            /// encryption, key); each stays null until something assigns it.
            /// </summary>
            public List<CRYPT_OID_INFO> HashAlgs { get; set; }
            public List<CRYPT_OID_INFO> SignAlgs { get; set; }
            public List<CRYPT_OID_INFO> EncAlgs { get; set; }
            public List<CRYPT_OID_INFO> KeyAlgs { get; set; }
            public override string ToString()
            {
                return CryptoProviderName;
            }
        }

        /// <summary>
        /// Base for every signed attribute wrapper; subclasses call the protected constructor to
        /// set Oid and crypto, then fill RawData, Data and Value themselves.
        /// </summary>
        public class SignAttribute : ISignAttribute
        {
            /// <summary>
            /// May be null: SignDateAttribute passes null when it is built from a ready DateTime,
            /// so members that need crypto must not be reached on that path.
            /// </summary>
            protected CPCrypto_PInvoke crypto;
            /// <summary>
            /// Starts as an empty string, so an attribute that cannot be decoded prints as ""
            /// rather than null; the octet-string case appends to this initial value.
            /// </summary>
            protected string Value = "";

            public Oid Oid { get; protected set; }
            public byte[] RawData { get; protected set; }
            /// <summary>
            /// The runtime type of Data depends on the path taken: an ASN1 node, a byte array, a
            /// string or a UTC DateTime, or null when decoding failed.
            /// </summary>
            public object Data { get; protected set; }

            /// <summary>
            /// Sets only the identity of the attribute; a subclass that never assigns RawData
            /// leaves it null.
            /// </summary>
            protected SignAttribute(CPCrypto_PInvoke crypto, string Key)
            {
                Oid = GetOid(Key);
                this.crypto = crypto;
            }

            /// <summary>
            /// General decoder for attributes whose value is an X509_NAME_VALUE; the stored
            /// dwValueType selects how the bytes become Value and Data.
            /// </summary>
            internal SignAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
                : this(crypto, Key)
            {
                // Copies the bytes into managed memory, so RawData stays valid after the native
                // buffer behind caBlob goes away.
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);

                // CryptDecodeObject is called twice: the first call has a null output buffer and
                // only writes the needed size into pcbStructInfo, and the second call decodes into
                // a buffer of that size.
                uint pcbStructInfo = 0;
                if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME_VALUE, caBlob.pbData, caBlob.cbData,
                    0, IntPtr.Zero, ref pcbStructInfo))
                {
                    // The decoded structure lives in the buffer from mem.Alloc, and
                    // nameValue.Value.pbData points into it, so every case below copies its bytes
                    // into a managed array before the block ends.
                    using (MemoryManager mem = new MemoryManager())
                    {
                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME_VALUE, caBlob.pbData, caBlob.cbData,
                            0, pvStructInfo, ref pcbStructInfo))
                        {
                            var nameValue = (CERT_NAME_VALUE)Marshal.PtrToStructure(pvStructInfo, typeof(CERT_NAME_VALUE));
                            byte[] bytes;
                            // There is no default branch: any other value type, such as a
                            // printable string, leaves Value as "" and Data as null.
                            switch (nameValue.dwValueType)
                            {
                                // The first byte of an encoded blob is its ASN.1 tag, and NewClass
                                // uses it to pick the node class. An empty blob makes bytes[0]
                                // throw, and the catch below absorbs the exception.
                                case CERT_RDN_ENCODED_BLOB:
                                    bytes = new byte[nameValue.Value.cbData];
                                    Marshal.Copy(nameValue.Value.pbData, bytes, 0, (int)nameValue.Value.cbData);
                                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes))
                                    {
                                        try
                                        {
                                            var ASN = ASN1.Types.Base.NewClass(null, bytes[0]);
                                            ASN.Load(ms, true, int.MaxValue, int.MaxValue);
                                            // A SEQUENCE is shown as raw lowercase hex pairs
                                            // separated by single spaces, for example bytes 30 03
                                            // 02 01 05 give "30 03 02 01 05"; any other node type
                                            // uses its own printable form.
                                            if (ASN is ASN1.Types.Sequence)
                                            {
                                                Value = string.Join(" ", bytes.Select(b => b.ToString("x2")));
                                            }
                                            else
                                            {
                                                Value = ASN.GetPrintableValue(false);
                                            }
                                            // Data is assigned only after Load succeeds; a parse
                                            // exception leaves both Data and Value unset.
                                            Data = ASN;
                                        }
                                        catch { }
                                    }
                                    break;
                                // This case produces uppercase hex with a space after each byte,
                                // including a trailing one: bytes AB 01 give "AB 01 ". The
                                // encoded-blob case above uses lowercase and no trailing space.
                                case CERT_RDN_OCTET_STRING:
                                    bytes = new byte[nameValue.Value.cbData];
                                    Marshal.Copy(nameValue.Value.pbData, bytes, 0, (int)nameValue.Value.cbData);
                                    foreach (byte b in bytes)
                                    {
                                        Value += b.ToString("X2") + " ";
                                    }
                                    Data = bytes;
                                    break;
                                // cbData counts bytes, not characters, and Encoding.Unicode reads
                                // them as UTF-16LE; Data and Value hold the same string.
                                case CERT_RDN_UNICODE_STRING:
                                    bytes = new byte[nameValue.Value.cbData];
                                    Marshal.Copy(nameValue.Value.pbData, bytes, 0, (int)nameValue.Value.cbData);
                                    Value = Encoding.Unicode.GetString(bytes);
                                    Data = Value;
                                    break;
                                case CERT_RDN_UTF8_STRING: // decoded to UTF-16 like CERT_RDN_UNICODE_STRING
                                    bytes = new byte[nameValue.Value.cbData];
                                    Marshal.Copy(nameValue.Value.pbData, bytes, 0, (int)nameValue.Value.cbData);
                                    Value = Encoding.Unicode.GetString(bytes);
                                    Data = Value;
                                    break;
                            }
                        }
                    }
                }
            }

            public override string ToString()
            {
                return Value;
            }
        }

        /// <summary>
        /// Wraps the signing-time attribute; SignDate is local time, while Data keeps the UTC value
        /// when the attribute is decoded from bytes.
        /// </summary>
        public class SignDateAttribute: SignAttribute, ISignDateAttribute
        {
            public DateTime SignDate { get; private set; }

            /// <summary>
            /// Builds the attribute from a known instant without raw bytes, so crypto, RawData and
            /// Data all stay null. ToLocalTime leaves a value of kind Local unchanged and treats a
            /// value of kind Unspecified as UTC.
            /// </summary>
            internal SignDateAttribute(DateTime dtUTC): base(null, szOID_RSA_signingTime)
            {
                SignDate = dtUTC.ToLocalTime();
                Value = SignDate.ToString("dd.MM.yyyy HH:mm:ss");
            }
            /// <summary>
            /// Decodes with the signing-time structure type, which yields an 8-byte FILETIME; if
            /// either decode call fails, SignDate stays default(DateTime) and Value stays "".
            /// </summary>
            internal SignDateAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
                : base(crypto, Key)
            {
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);

                uint pcbStructInfo = 0;
                if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, caBlob.pbData, caBlob.cbData,
                    0, IntPtr.Zero, ref pcbStructInfo))
                {
                    using (MemoryManager mem = new MemoryManager())
                    {
                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, caBlob.pbData, caBlob.cbData,
                            0, pvStructInfo, ref pcbStructInfo))
                        {
                            // FILETIME counts 100-nanosecond intervals since 1601 UTC, and reading
                            // it as one Int64 joins its low and high halves; the result feeds both
                            // the UTC Data and the local SignDate.
                            long lFiletime = Marshal.ReadInt64(pvStructInfo);
                            Data = DateTime.FromFileTimeUtc(lFiletime);
                            SignDate = DateTime.FromFileTimeUtc(lFiletime).ToLocalTime();

                            // Uses a fixed day.month.year hours:minutes:seconds pattern with a
                            // 24-hour clock, the same pattern as the other constructor.
                            Value = SignDate.ToString("dd.MM.yyyy HH:mm:ss");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the message-digest attribute as a hex string together with the OID of the hash
        /// algorithm that the signer used.
        /// </summary>
        public class SignMessageDigestAttribute : SignAttribute, ISignMessageDigestAttribute
        {
            public string HashAlg { get; private set; }
            public string HashValue { get; private set; }

            /// <summary>
            /// The attribute holds only the digest bytes, so signerInfo is passed in to supply the
            /// algorithm.
            /// </summary>
            internal SignMessageDigestAttribute(CPCrypto_PInvoke crypto, CMSG_SIGNER_INFO signerInfo, CRYPTOAPI_BLOB caBlob)
                : base(crypto, szOID_RSA_messageDigest)
            {
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);

                using (MemoryManager mem = new MemoryManager())
                {
                    uint pcbStructInfo = 0;
                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_OCTET_STRING, caBlob.pbData, caBlob.cbData,
                        0, IntPtr.Zero, ref pcbStructInfo))
                    {
                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_OCTET_STRING, caBlob.pbData, caBlob.cbData,
                            0, pvStructInfo, ref pcbStructInfo))
                        {
                            // The decoded CRYPTOAPI_BLOB points into pvStructInfo, so the digest
                            // must be copied out before mem is disposed.
                            var digestBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(pvStructInfo, typeof(CRYPTOAPI_BLOB));
                            byte[] digest = new byte[digestBlob.cbData];
                            Marshal.Copy(digestBlob.pbData, digest, 0, (int)digestBlob.cbData);

                            // The algorithm comes from signerInfo.HashAlgorithm, not from the
                            // attribute value.
                            HashAlg = signerInfo.HashAlgorithm.pszObjId;
                            // Lowercase hex with no separators; for example, digest bytes 0A FF
                            // give "0aff".
                            HashValue = string.Join("", digest.Select(b => b.ToString("x2")));
                            Value = "Хэш данных " + HashValue + " по алгоритму " + HashAlg;

                            // The friendly name is appended only when GetOid resolves one;
                            // otherwise Value ends with the dotted OID alone.
                            var hashOid = GetOid(HashAlg);
                            if (!string.IsNullOrEmpty(hashOid.FriendlyName))
                            {
                                Value += " (" + hashOid.FriendlyName + ")";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses a signer-certificate attribute with the ASN1 library instead of
        /// CryptDecodeObject. The hash comes first and an optional issuer-and-serial element
        /// follows; Value is filled only when that second element is present.
        /// </summary>
        public class SignSignerCertificateAttribute : SignAttribute
        {
            internal SignSignerCertificateAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
                : base(crypto, Key)
            {
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(RawData))
                {
                    try
                    {
                        var ASN = ASN1.Types.Base.NewClass(null, RawData[0]);
                        ASN.Load(ms);
                        // Descends through nodes that have exactly one child until it reaches the
                        // first node with zero or several children. With zero children,
                        // m_aChilds[0] throws and the catch leaves Value empty.
                        while (ASN.m_aChilds.Count == 1)
                        {
                            ASN = ASN.m_aChilds[0];
                        }
                        // Strips every "&#x" and turns every ";" into a space, then trims the
                        // result; a printable value of "&#x0a;&#xff;" would become "0a ff".
                        string sHashValue = ASN.m_aChilds[0].GetPrintableValue().Replace("&#x", "").Replace(";", " ").Trim();
                        if (ASN.m_aChilds.Count > 1)
                        {
                            // Element 1 holds the issuer names and the serial; its first child is
                            // unwrapped in the same way to reach the list of RDNs.
                            var issuerAndSN = ASN.m_aChilds[1].m_aChilds[0];
                            while (issuerAndSN.m_aChilds.Count == 1)
                            {
                                issuerAndSN = issuerAndSN.m_aChilds[0];
                            }
                            string sIssuer = "";
                            // Each RDN is written as type=value and the pairs are joined with ";
                            // ". The type is the printable form of the first child of the
                            // AttributeTypeAndValue, and the value's raw bytes are decoded as
                            // UTF-8 whatever their ASN.1 string type.
                            foreach (var rdn in issuerAndSN.m_aChilds)
                            {
                                if (!string.IsNullOrEmpty(sIssuer))
                                {
                                    sIssuer += "; ";
                                }
                                sIssuer += rdn.m_aChilds[0].m_aChilds[0].GetPrintableValue() + "=";
                                sIssuer += Encoding.UTF8.GetString(rdn.m_aChilds[0].m_aChilds[1].m_aByteValue.ToArray());
                            }
                            // The serial number's printable form is uppercased before it is placed
                            // in Value.
                            string numSN = ASN.m_aChilds[1].m_aChilds[1].GetPrintableValue().ToUpper();
                            Value = "Сертификат № " + numSN + ", выданный " + sIssuer + ", значение хеш " + sHashValue;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Variant of the signer-certificate parser that allows an optional leading hash-algorithm
        /// element and reports the algorithm in Value; h is the index of the hash element.
        /// </summary>
        public class SignSignerCertificate2Attribute : SignAttribute
        {
            internal SignSignerCertificate2Attribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
                : base(crypto, Key)
            {
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(RawData))
                {
                    try
                    {
                        var ASN = ASN1.Types.Base.NewClass(null, RawData[0]);
                        ASN.Load(ms);
                        while (ASN.m_aChilds.Count == 1)
                        {
                            ASN = ASN.m_aChilds[0];
                        }
                        // hashAlgorithm DEFAULT id-sha256 is left out of the DER, so the hash is
                        // then the first element.
                        int h = ASN.m_aChilds[0] is ASN1.Types.Sequence ? 1 : 0;
                        // When h is 1, children [algorithm sequence, hash, issuer/serial] give the
                        // algorithm OID from the sequence, the hash at index 1 and the issuer at
                        // index 2. When h is 0, children [hash, issuer/serial] shift everything
                        // down by one, and the constant OID is used as the algorithm.
                        var hashAlg = h == 1 ? ASN.m_aChilds[0].m_aChilds[0].GetPrintableValue() : "2.16.840.1.101.3.4.2.1";
                        var hashVal = ASN.m_aChilds[h].GetPrintableValue().Replace("&#x", "").Replace(";", " ").Trim();

                        // The issuer and serial form an optional element after the hash. Without
                        // it, Value stays empty even though the hash was parsed.
                        if (ASN.m_aChilds.Count > h + 1)
                        {
                            // The same unwrapping as in SignSignerCertificateAttribute, but offset
                            // by h so it works with or without the algorithm element.
                            var issuerAndSN = ASN.m_aChilds[h + 1].m_aChilds[0];
                            while (issuerAndSN.m_aChilds.Count == 1)
                            {
                                issuerAndSN = issuerAndSN.m_aChilds[0];
                            }
                            string sIssuer = "";
                            foreach (var rdn in issuerAndSN.m_aChilds)
                            {
                                if (!string.IsNullOrEmpty(sIssuer))
                                {
                                    sIssuer += "; ";
                                }
                                sIssuer += rdn.m_aChilds[0].m_aChilds[0].GetPrintableValue() + "=";
                                sIssuer += Encoding.UTF8.GetString(rdn.m_aChilds[0].m_aChilds[1].m_aByteValue.ToArray());
                            }
                            string numSN = ASN.m_aChilds[h + 1].m_aChilds[1].GetPrintableValue().ToUpper();
                            // Differs from the other signer-certificate text only by the trailing
                            // algorithm part.
                            Value = string.Format("Сертификат № {0}, выданный {1}, значение хеш {2} по алгоритму {3}", numSN, sIssuer, hashVal, hashAlg);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Wraps a timestamp token and optionally checks that the token's hash matches
        /// caller-supplied data. crypto must be non-null here, because parsing and hashing go
        /// through it.
        /// </summary>
        public class SignTimestampAttribute : SignAttribute, ISignTimestampAttribute
        {
            public TimeStampTokenInfo TimeStamp { get; private set; }

            /// <summary>
            /// objDigest is either a CRYPTOAPI_BLOB holding the bytes to hash, or a Stream to hash;
            /// null or any other type skips the check.
            /// </summary>
            internal SignTimestampAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob, object objDigest = null)
                : base(crypto, Key)
            {
                RawData = new byte[caBlob.cbData];
                Marshal.Copy(caBlob.pbData, RawData, 0, RawData.Length);

                // This call is not wrapped in try/catch, so an exception from parsing reaches the
                // caller of the constructor.
                TimeStamp = crypto.ParseTimeStampToken(RawData, false);

                // A boxed CRYPTOAPI_BLOB matches this type test; its bytes are copied to managed
                // memory and hashed with the algorithm named in the token.
                if (objDigest is CRYPTOAPI_BLOB)
                {
                    var digestBlob = (CRYPTOAPI_BLOB)objDigest;
                    byte[] digest = new byte[digestBlob.cbData];
                    Marshal.Copy(digestBlob.pbData, digest, 0, digest.Length);
                    byte[] hash = crypto.LowHash(digest, TimeStamp.HashAlg);
                    // A mismatch marks the token invalid and sets Error; a match does not set
                    // Valid to true, so it keeps whatever the parser set.
                    if (!EqualArrays(TimeStamp.HashValue, hash, false))
                    {
                        TimeStamp.Valid = false;
                        TimeStamp.Error = "Не совпадает хеш!";
                    }
                }
                else if (objDigest is Stream)
                {
                    var digestStream = (Stream)objDigest;
                    byte[] hash = crypto.LowHash(digestStream, TimeStamp.HashAlg);
                    if (!EqualArrays(TimeStamp.HashValue, hash, false))
                    {
                        TimeStamp.Valid = false;
                        TimeStamp.Error = "Не совпадает хеш!";
                    }
                }

                // Value is built after the hash check, so any change to Valid or Error is already
                // in place when TimeStamp.ToString runs.
                Value = TimeStamp.ToString(Key);
            }
        }

        public partial class CRLInfo : ICRLInfo
        {
            /// <summary>
            /// Load sets Valid to true first; any failure during parsing sets it to false and puts
            /// the exception or status message into Error.
            /// </summary>
            public bool Valid { get; private set; }
            public string Error { get; private set; }
            /// <summary>
            /// Taken from the CRL-number extension; it stays 0 when the extension is absent or
            /// cannot be decoded.
            /// </summary>
            public uint Number { get; private set; }
            /// <summary>
            /// Read only when BaseCRL is already set before Load runs.
            /// </summary>
            public uint MinBaseNumber { get; private set; }
            public CRLInfo BaseCRL { get; private set; }
            /// <summary>
            /// Stays null unless a freshest-CRL extension decodes; otherwise it maps each URL found
            /// there to a new CRLInfo.
            /// </summary>
            public Dictionary<string, CRLInfo> FreshestCRLs { get; private set; }
            public string Issuer { get; private set; }
            public DateTime dtLoadTime { get; private set; }
            public X509Certificate2 IssuerCert { get; private set; }
            /// <summary>
            /// False when the caller supplied the issuer certificate, and true when IssuerCert is a
            /// new X509Certificate2 built here from a store match.
            /// </summary>
            private bool IssuerCertNeedReset { get; set; }
            public DateTime dtNextUpdate { get; private set; }
            public DateTime dtThisUpdate { get; private set; }
            /// <summary>
            /// Null when the CRL has no next-publish extension.
            /// </summary>
            public DateTime? dtNextPublish { get; private set; }
            /// <summary>
            /// Keyed by the serial number as big-endian lowercase hex; it stays null if Load fails
            /// before the entries are read.
            /// </summary>
            public Dictionary<string, CertificateRevokeInfo> RevokedSerials { get; private set; }
            /// <summary>
            /// Holds the decoded DER bytes after any base64 layer has been removed.
            /// </summary>
            public byte[] CRLData { get; private set; }

            /// <summary>
            /// Parses one CRL into this instance. Apart from reading the stream, all failures are
            /// caught and reported through Valid and Error. issuerCert is optional; when it is
            /// null, the system stores are searched for a certificate that verifies the CRL.
            /// </summary>
            internal void Load(Stream CRLFile, X509Certificate2 issuerCert)
            {
                Valid = true;
                // These two lines run outside the try blocks, so stream errors, including a Length
                // call on a stream that does not support seeking, reach the caller.
                CRLData = new byte[CRLFile.Length];
                CRLFile.Read(CRLData, 0, CRLData.Length);
                try
                {
                    // The whole file is first treated as ASCII base64; binary DER is usually not
                    // valid base64, so the exception keeps the original bytes.
                    CRLData = Convert.FromBase64String(Encoding.ASCII.GetString(CRLData));
                }
                catch { /* Because file is not base64 (exception) */ }
                try
                {
                    using (var mem = new MemoryManager())
                    {
                        // Декодируем в CRL_CONTEXT
                        var pCrlFile = mem.Alloc(CRLData.Length);
                        Marshal.Copy(CRLData, 0, pCrlFile, CRLData.Length);
                        IntPtr pCrlContext = NativeMethods.CertCreateCRLContext(X509_ASN_ENCODING, pCrlFile, (uint)CRLData.Length);

                        // A zero handle means the bytes are not a CRL; the outer catch turns the
                        // exception into Valid = false with this message.
                        if (pCrlContext == IntPtr.Zero)
                            throw new CryptoException("Файл не является файлом CRL!", new Win32Exception(Marshal.GetLastWin32Error()));

                        // Everything read from crlInfo points into the CRL context, so all parsing
                        // has to finish inside this try before the finally frees it.
                        try
                        {
                            // Проверяем подпись издателя
                            if (issuerCert != null)
                            {
                                // A signature failure against the supplied certificate throws and
                                // skips the issuer, the extensions and the entries; IssuerCert is
                                // assigned only after a successful check.
                                if (!NativeMethods.CryptVerifyCertificateSignatureEx(IntPtr.Zero, X509_ASN_ENCODING,
                                    CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL, pCrlContext,
                                    CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT, issuerCert.Handle, 0, IntPtr.Zero))
                                    throw new CryptoException("Ошибка при проверке подписи файла CRL", new Win32Exception(Marshal.GetLastWin32Error()));
                                IssuerCert = issuerCert;
                                IssuerCertNeedReset = false;
                            }

                            // Two marshalling steps: first the CRL_CONTEXT at pCrlContext, then
                            // the CRL_INFO its pCrlInfo field points to.
                            var crlInfo = (CRL_INFO)Marshal.PtrToStructure(((CRL_CONTEXT)Marshal.PtrToStructure(pCrlContext, typeof(CRL_CONTEXT))).pCrlInfo, typeof(CRL_INFO));

                            dtNextUpdate = FromFileTimeUtc(crlInfo.NextUpdate);
                            dtThisUpdate = FromFileTimeUtc(crlInfo.ThisUpdate);

                            // Издатель
                            try
                            {
                                // The issuer section has its own try, so a failure here marks the
                                // CRL invalid but still lets the extensions and revoked entries be
                                // read.
                                uint pcbName = 0;
                                if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME,
                                    crlInfo.Issuer.pbData, crlInfo.Issuer.cbData,
                                    0, IntPtr.Zero, ref pcbName))
                                {
                                    throw new CryptoException("Ошибка при получении издателя CRL", new Win32Exception(Marshal.GetLastWin32Error()));
                                }

                                var pIssuerName = mem.Alloc(pcbName);
                                if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME,
                                    crlInfo.Issuer.pbData, crlInfo.Issuer.cbData,
                                    0, pIssuerName, ref pcbName))
                                {
                                    throw new CryptoException("Ошибка при получении издателя CRL", new Win32Exception(Marshal.GetLastWin32Error()));
                                }

                                // The RDNs of this decoded issuer name become the search criteria
                                // for matching certificates in the stores.
                                var issuerName = (CERT_NAME_INFO)Marshal.PtrToStructure(pIssuerName, typeof(CERT_NAME_INFO));

                                if (issuerCert == null) // Не указан сертификат издателя, ищем в хранилищах
                                {
                                    // Stores are tried in the order Root then CA, each in current
                                    // user and then local machine; clearing issuerStatus on a
                                    // success ends both loops. Otherwise the status holds the most
                                    // recent error, or the not-found text.
                                    var issuerStatus = "Не найден сертификат издателя CRL";

                                    foreach (var storeName in new[] { "Root", "CA" })
                                    {
                                        if (string.IsNullOrEmpty(issuerStatus)) break;
                                        foreach (var storeLocationFlag in new[] { CERT_SYSTEM_STORE_CURRENT_USER, CERT_SYSTEM_STORE_LOCAL_MACHINE })
                                        {
                                            if (string.IsNullOrEmpty(issuerStatus)) break;
                                            IntPtr lastCert = IntPtr.Zero;
                                            var hStore = NativeMethods.CertOpenStore(CERT_STORE_PROV_SYSTEM_A, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IntPtr.Zero,
                                                storeLocationFlag | CERT_STORE_READONLY_FLAG, storeName);
                                            if (hStore == IntPtr.Zero)
                                            {
                                                issuerStatus = "Ошибка при открытии хранилища " + storeName + ": " + Marshal.GetLastWin32Error().ToString();
                                                continue;
                                            }

                                            do
                                            {
                                                // Passing the previous result continues the
                                                // enumeration, and CertFindCertificateInStore
                                                // releases that previous context itself, so the loop
                                                // frees nothing when it moves on.
                                                lastCert = NativeMethods.CertFindCertificateInStore(hStore, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, CERT_FIND_SUBJECT_ATTR,
                                                    issuerName.rgRDN, lastCert);
                                                if (lastCert == IntPtr.Zero) break;

                                                // Matching subject attributes is not enough; a
                                                // candidate is accepted only if it verifies the
                                                // CRL's signature. A failure records the reason and
                                                // continues with the next match.
                                                if (!NativeMethods.CryptVerifyCertificateSignatureEx(IntPtr.Zero, X509_ASN_ENCODING,
                                                    CRYPT_VERIFY_CERT_SIGN_SUBJECT_CRL, pCrlContext,
                                                    CRYPT_VERIFY_CERT_SIGN_ISSUER_CERT, lastCert, 0, IntPtr.Zero))
                                                {
                                                    issuerStatus = "Ошибка при проверке подписи файла CRL: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                                                    continue;
                                                }
                                                // The matching certificate is copied into an
                                                // X509Certificate2 built from RawData, which does
                                                // not depend on store handles. The temporary wrapper
                                                // and both native contexts are then released,
                                                // because the break skips the next Find call that
                                                // would have freed lastCert.
                                                var hDup = NativeMethods.CertDuplicateCertificateContext(lastCert);
                                                var dup = new X509Certificate2(hDup);
                                                IssuerCert = new X509Certificate2(dup.RawData);
                                                IssuerCertNeedReset = true;
                                                dup.Reset();
                                                dup = null;
                                                NativeMethods.CertFreeCertificateContext(hDup);
                                                NativeMethods.CertFreeCertificateContext(lastCert);
                                                issuerStatus = "";
                                                break;
                                            } while (lastCert != IntPtr.Zero);
                                            NativeMethods.CertCloseStore(hStore, 2);
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(issuerStatus))
                                    {
                                        Valid = false;
                                        Error = issuerStatus;
                                    }
                                }
                                // The issuer text comes from the verified certificate's Subject
                                // when there is one; otherwise it is formatted from the decoded
                                // CRL issuer name, and the out values are discarded.
                                if (IssuerCert != null)
                                {
                                    Issuer = IssuerCert.Subject;
                                }
                                else
                                {
                                    string dnOIDs, dnTypeErrors;
                                    Issuer = ConvertCertNameInfoToString(issuerName, DateTime.Now, out dnOIDs, out dnTypeErrors);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Issuer is cleared so that a partly built value is not left
                                // behind when any step above throws.
                                Issuer = null;
                                Valid = false;
                                Error = ex.Message;
                            }

                            // Расширения CRL
                            for (int i = 0; i < crlInfo.cExtension; i++)
                            {
                                var crlExtension = (CERT_EXTENSION)Marshal.PtrToStructure(
                                    new IntPtr(crlInfo.rgExtension.ToInt64() + i * Marshal.SizeOf(typeof(CERT_EXTENSION))),
                                    typeof(CERT_EXTENSION));

                                // Дата следующей публикации CRL
                                if (crlExtension.pszObjId == "1.3.6.1.4.1.311.21.4")
                                {
                                    // The value is decoded with the signing-time structure type,
                                    // which yields a FILETIME, as in SignDateAttribute; the result
                                    // is stored in local time.
                                    uint pcbStructInfo = 0;
                                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                        0, IntPtr.Zero, ref pcbStructInfo))
                                    {
                                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                            0, pvStructInfo, ref pcbStructInfo))
                                        {
                                            long lFiletime = Marshal.ReadInt64(pvStructInfo);
                                            dtNextPublish = DateTime.FromFileTimeUtc(lFiletime).ToLocalTime();
                                        }
                                    }
                                }
                                // номер CRL
                                else if (crlExtension.pszObjId == szOID_CRL_NUMBER)
                                {
                                    uint pcbStructInfo = 0;
                                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_CRL_NUMBER, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                        0, IntPtr.Zero, ref pcbStructInfo))
                                    {
                                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_CRL_NUMBER, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                            0, pvStructInfo, ref pcbStructInfo))
                                        {
                                            // The decoded number is read as a 32-bit int and cast
                                            // to uint.
                                            Number = (uint)Marshal.ReadInt32(pvStructInfo);
                                        }
                                    }
                                }
                                // номер базового CRL
                                else if (crlExtension.pszObjId == "2.5.29.27" && BaseCRL != null)
                                {
                                    uint pcbStructInfo = 0;
                                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, crlExtension.pszObjId, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                        0, IntPtr.Zero, ref pcbStructInfo))
                                    {
                                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, crlExtension.pszObjId, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                            0, pvStructInfo, ref pcbStructInfo))
                                        {
                                            MinBaseNumber = (uint)Marshal.ReadInt32(pvStructInfo);
                                        }
                                    }
                                }
                                // так или иначе является базовым CRL
                                else if (crlExtension.pszObjId == szOID_FRESHEST_CRL && BaseCRL == null)
                                {
                                    uint pcbStructInfo = 0;
                                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, crlExtension.pszObjId, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                        0, IntPtr.Zero, ref pcbStructInfo))
                                    {
                                        IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, crlExtension.pszObjId, crlExtension.Value.pbData, crlExtension.Value.cbData,
                                            0, pvStructInfo, ref pcbStructInfo))
                                        {
                                            // The dictionary is created only when the second
                                            // decode succeeds, which is why FreshestCRLs can
                                            // remain null.
                                            FreshestCRLs = new Dictionary<string, CRLInfo>();
                                            var distPointsInfo = (CRL_DIST_POINTS_INFO)Marshal.PtrToStructure(pvStructInfo, typeof(CRL_DIST_POINTS_INFO));
                                            for (int di = 0; di < distPointsInfo.cDistPoint; di++)
                                            {
                                                var distPoint = (CRL_DIST_POINT)Marshal.PtrToStructure(
                                                    new IntPtr(distPointsInfo.rgDistPoint.ToInt64() + di * Marshal.SizeOf(typeof(CRL_DIST_POINT))),
                                                    typeof(CRL_DIST_POINT));

                                                // разбираем расположение CRL
                                                if (distPoint.DistPointName.dwDistPointNameChoice == CRL_DIST_POINT_FULL_NAME)
                                                {
                                                    for (int ni = 0; ni < distPoint.DistPointName.FullName.cAltEntry; ni++)
                                                    {
                                                        var nameEntry = (CERT_ALT_NAME_ENTRY)Marshal.PtrToStructure(
                                                            new IntPtr(distPoint.DistPointName.FullName.rgAltEntry.ToInt64() + ni * Marshal.SizeOf(typeof(CERT_ALT_NAME_ENTRY))),
                                                            typeof(CERT_ALT_NAME_ENTRY));

                                                        // только URL-адреса
                                                        if (nameEntry.dwAltNameChoice == CERT_ALT_NAME_URL)
                                                        {
                                                            // Among the alternative names, only URL entries are
                                                            // used.
                                                            var url = Marshal.PtrToStringUni(nameEntry.Value.pwszURL);
                                                            // Each URL gets a new CRLInfo with this instance as
                                                            // its last argument; a repeated URL replaces the
                                                            // earlier entry.
                                                            FreshestCRLs[url] = new CRLInfo(Location, url, this);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Заполняем информацию об отозваных сертификатах
                            RevokedSerials = new Dictionary<string, CertificateRevokeInfo>();
                            // Entries are read by the same pointer arithmetic as the extensions,
                            // using the CRL_ENTRY size.
                            for (int i = 0; i < crlInfo.cCRLEntry; i++)
                            {
                                var crlEntry = (CRL_ENTRY)Marshal.PtrToStructure(
                                    new IntPtr(crlInfo.rgCRLEntry.ToInt64() + i * Marshal.SizeOf(typeof(CRL_ENTRY))),
                                    typeof(CRL_ENTRY));

                                string SerialNum = "";
                                for (int j = 0; j < crlEntry.SerialNumber.cbData; j++)
                                {
                                    // CryptoAPI stores serial numbers little-endian, and
                                    // prepending each byte's hex reverses them into big-endian
                                    // order: bytes 34 12 give "1234".
                                    SerialNum = Marshal.ReadByte(crlEntry.SerialNumber.pbData, j).ToString("x2") + SerialNum;
                                }

                                // The reason defaults to unknown and changes only if a reason-code
                                // extension decodes.
                                var rev = new CertificateRevokeInfo()
                                {
                                    Date = FromFileTimeUtc(crlEntry.RevocationDate),
                                    Reason = CRLReason.unknown
                                };

                                for (int j = 0; j < crlEntry.cExtension; j++)
                                {
                                    var ext = (CERT_EXTENSION)Marshal.PtrToStructure(
                                    new IntPtr(crlEntry.rgExtension.ToInt64() + j * Marshal.SizeOf(typeof(CERT_EXTENSION))),
                                    typeof(CERT_EXTENSION));

                                    // Причина отзыва сертификата
                                    if (ext.pszObjId == szOID_CRL_REASON_CODE)
                                    {
                                        uint pcbStructInfo = 0;
                                        if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_CRL_REASON_CODE, ext.Value.pbData, ext.Value.cbData,
                                            0, IntPtr.Zero, ref pcbStructInfo))
                                        {
                                            IntPtr pvStructInfo = mem.Alloc(pcbStructInfo);
                                            if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_CRL_REASON_CODE, ext.Value.pbData, ext.Value.cbData,
                                                0, pvStructInfo, ref pcbStructInfo))
                                            {
                                                // The decoded integer is cast straight to CRLReason,
                                                // so a value outside the enum's named members is
                                                // kept as a bare number.
                                                rev.Reason = (CRLReason)Marshal.ReadInt32(pvStructInfo);
                                            }
                                        }
                                    }
                                }
                                // A serial that appears twice keeps the later entry.
                                RevokedSerials[SerialNum] = rev;
                            }
                        }
                        finally
                        {
                            // Frees the native CRL context on every path, including after a failed
                            // signature check.
                            NativeMethods.CertFreeCRLContext(pCrlContext);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches the not-a-CRL and signature exceptions, and any marshalling error,
                    // so Load reports failure through Valid and Error instead of throwing.
                    Valid = false;
                    Error = ex.Message;
                }
            }
            /// <summary>
            /// Static, so the cache is shared by all CRLInfo instances in the process; it is keyed
            /// by string.
            /// </summary>
            static readonly Dictionary<string, CRLInfo> cache = new Dictionary<string, CRLInfo>();
            /// <summary>
            /// A concurrent map from a URL string to a DateTime, shared by all instances and safe
            /// to update from several threads at once.
            /// </summary>
            private static System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> FailedUrls = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>();
        }
    }
}
