/*
 * Selects a certificate with a private key from a Windows certificate store, clears its cached
 * PIN, runs a self-test of the class's crypto operations, and builds encoded CMS attributes
 * through CryptoAPI. SetSelfCertificate fills the shared fields cert, _ContPass, m_val, m_load and
 * storeLocation. Test, ClearCachedPIN and the Sign, Encrypt, Decrypt and Check calls made by Test
 * read those fields, so SetSelfCertificate has to succeed before them. The attribute helpers
 * allocate all native buffers in a caller-supplied MemoryManager. CreateUserAttribute copies the
 * encoded bytes into a managed array before disposing that manager.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;

using System.IO;

using BrareRia;
using System.Security;

namespace BrareRia {
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto {

        /// <summary>
        /// Searches the store in up to two passes and rejects certificates without a private key,
        /// with a failing chain, or refused by the val callback. Of the rest it keeps the one with
        /// the latest NotBefore. Every step is written to LastLog and to Trace. It returns true
        /// only when a certificate was selected.
        /// </summary>
        public bool SetSelfCertificate(StoreLocation storeLocation, StoreName storeName, X509FindType findType, object findValue, ValidateCertificate val = null, LoadCertificate load = null, SecureString ContainerPassword = null) {

            m_val = val;
            m_load = load;
            // Clearing the selection and password first means a search that finds nothing leaves
            // no certificate from an earlier call behind.
            cert = null;
            _ContPass = null;
            this.storeLocation = storeLocation;

            LastLog = "";
            string tmp = "";
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // The chain uses the machine context only for LocalMachine stores, so CurrentUser
            // certificates are validated against the user's trust stores.
            X509Chain chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
            // Revocation is not checked and unknown revocation status is ignored at every level.
            // Build can still fail for expiry, an untrusted root or a broken chain.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreRootRevocationUnknown;

            tmp = String.Format("Поиск {2} сертификатов '{3}' в хранилище {0} @ {1}", storeName, storeLocation, findType, findValue);
            LastLog += tmp + "\n";
            System.Diagnostics.Trace.TraceInformation(tmp);
            // Counts every match, rejected ones included. Only a count of zero triggers the second
            // pass below.
            int found = 0;
            // validOnly is false, so expired or untrusted certificates are still listed here and
            // rejected by chain.Build with a logged reason instead of disappearing silently.
            foreach (X509Certificate2 c in store.Certificates.Find(findType, findValue, false)) {
                found++;
                tmp = String.Format("Сертификат #{0} ({1}) от {2} до {3}", c.Thumbprint, c.Subject, c.NotBefore, c.NotAfter);
                LastLog += tmp + "\n";
                System.Diagnostics.Trace.TraceInformation(tmp);
                if (!c.HasPrivateKey) {
                    tmp = String.Format("нет закрытого ключа!");
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceWarning(tmp);
                    continue;
                }
                // The same chain object is reused for each certificate. ChainStatus describes only
                // the most recent Build, and its entries are joined with "; " for the log.
                if (!chain.Build(c)) {
                    string buffer = "";
                    foreach (X509ChainStatus s in chain.ChainStatus) {
                        if (!String.IsNullOrEmpty(buffer)) buffer += "; ";
                        buffer += String.Format("{0}: {1}", s.Status, s.StatusInformation.Trim());
                    }
                    tmp = String.Format("не действителен: {0}", buffer);
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceWarning(tmp);
                    continue;
                }
                // A null validator accepts every certificate that passed the key and chain checks.
                if (m_val != null && !m_val(c)) {
                    tmp = String.Format("не прошел внешнюю проверку");
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceWarning(tmp);
                    continue;
                }
                // A later NotBefore replaces the current choice. For example, a renewed
                // certificate issued after an older one with the same subject wins. On equal
                // NotBefore the certificate seen first stays selected.
                if (cert == null || cert.NotBefore < c.NotBefore) {
                    tmp = String.Format("сертификат выбран.");
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceInformation(tmp);
                    cert = c;
                    // The container password is stored only together with a chosen certificate, so
                    // it stays null when nothing is selected.
                    _ContPass = ContainerPassword;
                }
                else {
                    tmp = String.Format("выдан раньше, чем уже выбранный");
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceWarning(tmp);
                }
            }
            tmp = String.Format("поиск завершен");
            LastLog += tmp + "\n";
            System.Diagnostics.Trace.TraceInformation(tmp);

            // The fallback runs only for thumbprint and serial-number searches. It strips spaces
            // from the search text and compares it to each certificate's Thumbprint or
            // SerialNumber string, ignoring case. For example, "ab cd ef" is compared as "abcdef".
            if (found == 0 && (findType == X509FindType.FindByThumbprint || findType == X509FindType.FindBySerialNumber)) {
                tmp = String.Format("Повторный поиск {2} сертификатов '{3}' в хранилище {0} @ {1}", storeName, storeLocation, findType, findValue);
                LastLog += tmp + "\n";
                System.Diagnostics.Trace.TraceInformation(tmp);
                found = 0;
                string findText = findValue.ToString().Replace(" ", "");
                // Scans every certificate in the store and applies the same private-key, chain,
                // validator and newest-first rules as the first pass.
                foreach (X509Certificate2 c in store.Certificates) {
                    if (findType == X509FindType.FindByThumbprint && String.Compare(c.Thumbprint, findText, true) != 0) continue;
                    if (findType == X509FindType.FindBySerialNumber && String.Compare(c.SerialNumber, findText, true) != 0) continue;
                    found++;
                    tmp = String.Format("Сертификат #{0} ({1}) от {2} до {3}", c.Thumbprint, c.Subject, c.NotBefore, c.NotAfter);
                    LastLog += tmp + "\n";
                    System.Diagnostics.Trace.TraceInformation(tmp);
                    if (!c.HasPrivateKey) {
                        tmp = String.Format("нет закрытого ключа!");
                        LastLog += tmp + "\n";
                        System.Diagnostics.Trace.TraceWarning(tmp);
                        continue;
                    }
                    if (!chain.Build(c)) {
                        string buffer = "";
                        foreach (X509ChainStatus s in chain.ChainStatus) {
                            if (!String.IsNullOrEmpty(buffer)) buffer += "; ";
                            buffer += String.Format("{0}: {1}", s.Status, s.StatusInformation.Trim());
                        }
                        tmp = String.Format("не действителен: {0}", buffer);
                        LastLog += tmp + "\n";
                        System.Diagnostics.Trace.TraceWarning(tmp);
                        continue;
                    }
                    if (m_val != null && !m_val(c)) {
                        tmp = String.Format("не прошел внешнюю проверку");
                        LastLog += tmp + "\n";
                        System.Diagnostics.Trace.TraceWarning(tmp);
                        continue;
                    }
                    if (cert == null || cert.NotBefore < c.NotBefore) {
                        tmp = String.Format("сертификат выбран.");
                        LastLog += tmp + "\n";
                        System.Diagnostics.Trace.TraceInformation(tmp);
                        cert = c;
                        _ContPass = ContainerPassword;
                    }
                    else {
                        tmp = String.Format("выдан раньше, чем уже выбранный");
                        LastLog += tmp + "\n";
                        System.Diagnostics.Trace.TraceWarning(tmp);
                    }
                }
                tmp = String.Format("поиск завершен");
                LastLog += tmp + "\n";
                System.Diagnostics.Trace.TraceInformation(tmp);
            }

            // The store is closed only after both passes, because the second pass enumerates
            // store.Certificates again.
            store.Close();
            if (cert != null) {
                // Hands the chosen certificate's key algorithm OID to SwitchProvider with
                // SwitchProviderAlg.Key before reporting success.
                SwitchProvider(cert.GetKeyAlgorithm(), SwitchProviderAlg.Key);
                // Only certificates with a private key can be selected, so this is true whenever
                // cert is set.
                return cert.HasPrivateKey;
            }
            return false;
        }

        /// <summary>
        /// Falls back to the selected certificate when none is passed and does nothing if both are
        /// null. It acquires the key context silently, so no UI is shown, then sets both the
        /// key-exchange and signature PIN parameters to null to drop any cached PIN. Failures of
        /// the acquire or set calls are ignored.
        /// </summary>
        public override void ClearCachedPIN(X509Certificate2 cert = null) {
            if (cert == null) cert = this.cert;
            if (cert != null) {
                IntPtr provhandle = IntPtr.Zero;
                uint keyspec = 0;
                bool free = true;
                var flags = CRYPT_ACQUIRE_SILENT_FLAG | CRYPT_ACQUIRE_COMPARE_KEY_FLAG | CRYPT_ACQUIRE_CACHE_FLAG;
                if (NativeMethods.CryptAcquireCertificatePrivateKey(cert.Handle, flags, IntPtr.Zero, ref provhandle, ref keyspec, ref free)) {
                    NativeMethods.CryptSetProvParam(provhandle, PP_KEYEXCHANGE_PIN, IntPtr.Zero, 0);
                    NativeMethods.CryptSetProvParam(provhandle, PP_SIGNATURE_PIN, IntPtr.Zero, 0);
                    // The handle is released only when CryptAcquireCertificatePrivateKey reports
                    // through free that the caller owns it.
                    if (free) NativeMethods.CryptReleaseContext(provhandle, 0);
                }
            }
        }

        /// <summary>
        /// Runs the full self-test with both signing and encryption enabled.
        /// </summary>
        public bool Test(out string Result) {
            return Test(true, true, out Result);
        }
        /// <summary>
        /// Hashes, signs, encrypts, decrypts, verifies and rehashes 256 random bytes with the
        /// selected certificate, appending one line per step to Result. Any exception stops the
        /// run, appends the messages and returns false. Skipped steps still count as passed.
        /// </summary>
        public bool Test(bool testSign, bool testEncrypt, out string Result) {
            Result = "Тестирование криптосистемы: " + Version.ToString() + "\n";
            byte[] data = new byte[256];
            new Random().NextBytes(data);
            CRYPT_KEY_PROV_INFO info = new CRYPT_KEY_PROV_INFO();
            X509KeyUsageExtension ku;
            try {

                {
                    using (var mm = new MemoryManager()) {
                        if (cert == null) {
                            Result += "Не выбран сертификат.\n";
                            return false;
                        }
                        uint datalen = 0;
                        // Uses the two-call pattern: the first call returns only the property
                        // size, and the second fills a buffer of that size. If reading the
                        // property fails, the error is only logged. info then keeps its default
                        // dwKeySpec, which does not match AT_KEYEXCHANGE, so the encryption steps
                        // are skipped.
                        if (NativeMethods.CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref datalen)) {
                            IntPtr pvData = mm.Alloc(datalen);
                            if (NativeMethods.CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, pvData, ref datalen)) {
                                info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pvData, typeof(CRYPT_KEY_PROV_INFO));
                                Result += "Тип провайдера: " + info.dwProvType.ToString() + "\n";
                                Result += "Имя провайдера: " + info.pwszProvName + "\n";
                                Result += "Контейнер:      " + info.pwszContainerName + "\n";
                                Result += "Использование:  " + info.dwKeySpec.ToString() + "\n";
                                Result += "Флаги:          " + info.dwFlags.ToString() + "\n";
                            }
                            else Result += "Ошибка при получении информации о сертификате: " + new Win32Exception(Marshal.GetLastWin32Error()).Message + "\n";
                        }
                        else Result += "Ошибка при получении информации о сертификате: " + new Win32Exception(Marshal.GetLastWin32Error()).Message + "\n";
                    }
                    ku = null;
                    // Takes the first KeyUsage extension. Without one, ku stays null and every
                    // operation is attempted.
                    foreach (X509Extension ext in cert.Extensions) { ku = ext as X509KeyUsageExtension; if (ku != null) break; }
                    Result += "Хзш: ";
                    byte[] hash = Hash(data);
                    Result += "ok\n";
                    Result += "Подпись: ";
                    byte[] sign = null;
                    // Signing needs the DigitalSignature usage or no KeyUsage extension at all.
                    // The verification step below uses the same condition, so sign is never null
                    // there.
                    if (testSign && (ku == null || ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))) {
                        sign = Sign(data, SignCertIncludeMode.OnlyLast, null, null, null, true);
                        Result += "ok\n";
                    }
                    else Result += "skip\n";
                    Result += "Шифрование: ";
                    byte[] enc = null;
                    // Encryption also needs an AT_KEYEXCHANGE key, and accepts EncipherOnly as
                    // well as the two encipherment usages.
                    if (testEncrypt && info.dwKeySpec == AT_KEYEXCHANGE && (ku == null || ku.KeyUsages.HasFlag(X509KeyUsageFlags.DataEncipherment) || ku.KeyUsages.HasFlag(X509KeyUsageFlags.KeyEncipherment) || ku.KeyUsages.HasFlag(X509KeyUsageFlags.EncipherOnly))) {
                        enc = Encrypt(data, new X509Certificate2[] { cert });
                        Result += "ok\n";
                    }
                    else Result += "skip\n";
                    Result += "Расшифровка: ";
                    // The decryption condition leaves out EncipherOnly. A certificate with only
                    // that usage is encrypted to but not decrypted. Because this condition is a
                    // subset of the encryption one, enc is always set when this branch runs.
                    if (testEncrypt && info.dwKeySpec == AT_KEYEXCHANGE && ((ku == null || ku.KeyUsages.HasFlag(X509KeyUsageFlags.DataEncipherment) || ku.KeyUsages.HasFlag(X509KeyUsageFlags.KeyEncipherment)))) {
                        byte[] dec = Decrypt(enc);
                        // The round trip must return the original bytes exactly: first the length,
                        // then each byte.
                        if (dec.Length != data.Length) throw new Exception("расшифрованные данные повреждены");
                        for (int i = 0; i < data.Length; i++) if (data[i] != dec[i]) throw new Exception("расшифрованные данные повреждены");
                        Result += "ok\n";
                    }
                    else Result += "skip\n";
                    Result += "Проверка ЭП: ";
                    if (testSign && (ku == null || ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))) {
                        // Exactly one signature is expected, because a single certificate signed,
                        // and it must be reported valid. Otherwise its Error text becomes the
                        // failure message.
                        var signs = Check(data, sign, SignCheckMode.Full);
                        if (signs == null) throw new Exception("null");
                        if (signs.Count != 1) throw new Exception(String.Format("число подписей {0}", signs.Count));
                        if(!signs[0].Valid)  throw new Exception(signs[0].Error);
                        Result += "ok\n";
                    }
                    else Result += "skip\n";
                    Result += "Проверка хэш: ";
                    // Recomputes the hash of the same data and compares it to the one taken at the
                    // start.
                    if (!CheckHash(data, hash)) throw new Exception("Хэш не совпадает");
                    Result += "ok\n";
                    return true;
                }
            } catch (Exception ex) {
                // Appends the message of the exception and of each inner exception, outermost
                // first.
                for (var ex1 = ex; ex1 != null; ex1 = ex1.InnerException) Result += ex1.Message + "\n";
                return false;
            }
        }

        #region OID_RSA_signingTime
        /// <summary>
        /// Can be set from outside but read only within this class.
        /// </summary>
        public DateTime? OverrideSigningTime { private get; set; }
        /// <summary>
        /// Runs _Sign over in-memory streams, using the timestamping extended key usage OID and the
        /// TSTInfo content type OID, and returns the resulting encoding.
        /// </summary>
        byte[] SignATS(byte[] data, SignCertIncludeMode mode) {
            using (MemoryStream ms1 = new MemoryStream(data)) {
                using (MemoryStream ms2 = new MemoryStream()) {
                    _Sign(ms1, ms2, "1.3.6.1.5.5.7.3.8", mode, true, false, null, "1.2.840.113549.1.9.16.1.4", null, null, true);
                    return ms2.ToArray();
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the DER encoding of the attribute's single value, or null when the value type or
        /// OID is unsupported or encoding fails.
        /// </summary>
        public byte[] CreateUserAttribute(string OID, object Value) {
            using (MemoryManager mm = new MemoryManager()) {
                var attr_ = _CreateUserAttribute(mm, OID, Value);
                if (attr_ == null) return null;
                var attr = attr_.Value;
                // rgValue points to exactly one CRYPTOAPI_BLOB, because every attribute built
                // below has cValue = 1. Its bytes are copied out while the MemoryManager still
                // holds them.
                CRYPTOAPI_BLOB blob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attr.rgValue, typeof(CRYPTOAPI_BLOB));
                byte[] ret = new byte[blob.cbData];
                Marshal.Copy(blob.pbData, ret, 0, (int)blob.cbData);
                return ret;
            }
        }

        /// <summary>
        /// The value's runtime type is checked in order: string, then byte[], then DateTime with
        /// the signing-time OID. A string is therefore always encoded as a name value, even under
        /// the signing-time OID. Any other combination returns null.
        /// </summary>
        CRYPT_ATTRIBUTE? _CreateUserAttribute(MemoryManager mm, string OID, object Value) {
            {
                string val = Value as string;
                if (val != null) {
                    var encobj = Encoding.Unicode;
                    IntPtr encType = X509_UNICODE_ANY_STRING;
                    uint valType = CERT_RDN_UNICODE_STRING;
                    int i = OID.IndexOf("|");
                    if (i > 0) {
                        string mode = OID.Substring(i + 1);
                        OID = OID.Substring(0, i);
                        switch (mode.ToUpper()) {
                            case "A":
                                encobj = Encoding.Unicode; encType = X509_UNICODE_ANY_STRING; valType = CERT_RDN_PRINTABLE_STRING; break;
                            case "U":
                                encobj = Encoding.Unicode; encType = X509_UNICODE_ANY_STRING; valType = CERT_RDN_UNICODE_STRING; break;
                            case "UTF8":
                                encobj = Encoding.Unicode; encType = X509_UNICODE_ANY_STRING; valType = CERT_RDN_UTF8_STRING; break;
                        }
                    }
                    // The text is always passed as UTF-16 with X509_UNICODE_ANY_STRING, whatever
                    // mode was chosen. Only dwValueType changes the encoded string type.
                    byte[] vala = encobj.GetBytes(val);
                    CERT_NAME_VALUE nameValue = new CERT_NAME_VALUE {
                        dwValueType = valType,
                        Value = new CRYPTOAPI_BLOB {
                            cbData = (uint)vala.Length,
                            pbData = mm.AllocData(vala),
                        },
                    };
                    IntPtr p_value = mm.AllocData(nameValue);
                    uint encoded = 0;
                    // First call measures the encoded size, second call writes into a buffer of
                    // that size. Both the value structure and the output live in mm.
                    if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, encType, p_value, IntPtr.Zero, ref encoded)) {
                        IntPtr p_enc = mm.Alloc(encoded);
                        if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, encType, p_value, p_enc, ref encoded)) {
                            CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB {
                                cbData = encoded,
                                pbData = p_enc,
                            };
                            return new CRYPT_ATTRIBUTE {
                                pszObjId = OID,
                                cValue = 1,
                                rgValue = mm.AllocData(blob),
                            };
                        }
                    }
                    // An encoding failure returns null rather than throwing, and the Win32 error
                    // is not reported.
                    return null;
                }
            }
            {
                byte[] val = Value as byte[];
                if (val != null) {
                    CRYPTOAPI_BLOB octets = new CRYPTOAPI_BLOB {
                        cbData = (uint)val.Length,
                        pbData = mm.AllocData(val),
                    };
                    IntPtr p_value = mm.AllocData(octets);
                    uint encoded = 0;
                    // A byte array is wrapped as a DER OCTET STRING holding the raw bytes
                    // unchanged.
                    if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_OCTET_STRING, p_value, IntPtr.Zero, ref encoded)) {
                        IntPtr p_enc = mm.Alloc(encoded);
                        if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_OCTET_STRING, p_value, p_enc, ref encoded)) {
                            CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB {
                                cbData = encoded,
                                pbData = p_enc,
                            };
                            return new CRYPT_ATTRIBUTE {
                                pszObjId = OID,
                                cValue = 1,
                                rgValue = mm.AllocData(blob),
                            };
                        }
                    }
                    return null;
                }
            }
            // The signing time is converted to a UTC FILETIME, a 64-bit count of 100-nanosecond
            // intervals, which is what the signing-time encoder reads.
            if (OID == szOID_RSA_signingTime) {
                if (!(Value is DateTime)) return null;
                DateTime val = (DateTime)Value;
                var ft = val.ToFileTimeUtc();
                var p_val = mm.AllocData(ft);
                uint encoded = 0;
                if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, p_val, IntPtr.Zero, ref encoded)) {
                    IntPtr p_enc = mm.Alloc(encoded);
                    if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, p_val, p_enc, ref encoded)) {
                        CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB {
                            cbData = encoded,
                            pbData = p_enc,
                        };
                        return new CRYPT_ATTRIBUTE {
                            pszObjId = szOID_RSA_signingTime,
                            cValue = 1,
                            rgValue = mm.AllocData(blob),
                        };
                    }
                }
                return null;
            }
            return null;
        }
        /// <summary>
        /// Encodes Value as an ASN.1 OBJECT IDENTIFIER under attribute type OID. The string is
        /// allocated first and then a pointer to it, because this encoder reads the address of the
        /// OID string pointer. It returns null when encoding fails.
        /// </summary>
        CRYPT_ATTRIBUTE? _CreateUserOidAttribute(MemoryManager mm, string OID, string Value) {
            IntPtr p_value = mm.AllocData(mm.AllocData(Value, false));
            uint encoded = 0;
            if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_OBJECT_IDENTIFIER, p_value, IntPtr.Zero, ref encoded)) {
                IntPtr p_enc = mm.Alloc(encoded);
                if (NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_OBJECT_IDENTIFIER, p_value, p_enc, ref encoded)) {
                    CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB {
                        cbData = encoded,
                        pbData = p_enc,
                    };
                    return new CRYPT_ATTRIBUTE {
                        pszObjId = OID,
                        cValue = 1,
                        rgValue = mm.AllocData(blob),
                    };
                }
            }
            return null;
        }
    }
}
