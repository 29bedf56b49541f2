/*
 * Checks certificate revocation against CRLs kept in a local file cache, builds signed OCSP
 * responses, and reads the current time from a timestamp service. CRLInfo.Load(path, url, ...)
 * loads the cached copy named by a hash of the URL, downloads a fresh one when the cached data is
 * invalid, expired or stale, and then does the same for the delta CRLs it lists. Test must run
 * after that: it walks the same base-and-delta chain and merges each CRL's verdict into one shared
 * CRLUpdateResult. Download failures are kept in FailedUrls with their time, so that URL, or its
 * whole host after a timeout, is skipped for an hour. CreateOCSPResponse fills CryptoAPI OCSP
 * structures in native memory, then encodes them and signs them with the object's certificate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Linq.Expressions;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.ComponentModel;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// These pointer-sized values go to CryptoAPI calls that name a structure type or store
        /// provider by a small integer in place of a string pointer, so they are wrapped in IntPtr
        /// rather than kept as plain numbers.
        /// </summary>
        static readonly IntPtr CMS_SIGNER_INFO = new IntPtr(501);
        static readonly IntPtr X509_NAME_VALUE = new IntPtr(6);
        static readonly IntPtr X509_NAME = new IntPtr(7);
        static readonly IntPtr X509_OCTET_STRING = new IntPtr(25); // 25
        static readonly IntPtr X509_CRL_REASON_CODE = new IntPtr(29); // 29
        static IntPtr CERT_STORE_PROV_MSG = new IntPtr(1);
        static readonly IntPtr CERT_STORE_PROV_SYSTEM_A = new IntPtr(9);
        static readonly IntPtr CERT_STORE_PROV_SYSTEM_W = new IntPtr(10);
        static readonly IntPtr CERT_STORE_PROV_MEMORY = new IntPtr(2);
        /// <summary>
        /// Maps an OID string to its friendly name and is shared by every instance and thread;
        /// nothing in this code removes entries.
        /// </summary>
        static ConcurrentDictionary<string, string> OidNames = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Oid with its friendly name; the names once looked up are kept in OidNames.
        /// </summary>
        static Oid GetOid(string oid)
        {
            // GetOrAdd stores the first name found for a string, so later calls skip the lookup;
            // under a race the factory can run more than once, but only one value is kept. Each
            // call still returns a new Oid object.
            return new Oid(oid, OidNames.GetOrAdd(oid, o => new Oid(o).FriendlyName));
        }

        #region classes
        /// <summary>
        /// Managed holder of OID description fields whose names follow the native CRYPT_OID_INFO
        /// members; ExtraInfo carries the extra data as a byte array rather than as a blob.
        /// </summary>
        public class CryptOIDInfo
        {
            public string pszOID;
            public string pwszName;
            public uint dwGroupId;
            public uint Algid;
            public byte[] ExtraInfo;
            public string pwszCNGAlgid;
            public string pwszCNGExtraAlgid;
        }

        /// <summary>
        /// Sequential layout with Unicode strings so it matches the native CERT_NAME_VALUE and can
        /// be read from a buffer produced by CryptDecodeObject; its fields get values only through
        /// such marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CERT_NAME_VALUE
        {
#pragma warning disable 0649 // Field 'CERT_NAME_VALUE.dwValueType' is never assigned to, and will always have its default value 0	
            /// <summary>
            /// Chooses how ToString reads Value, by comparison with the CERT_RDN_* constants.
            /// </summary>
            public uint dwValueType;
            /// <summary>
            /// Pointer and length into native memory owned by whoever decoded the structure;
            /// ToString copies the bytes out, so it must run while that memory is still alive.
            /// </summary>
            public  CRYPTOAPI_BLOB Value;

            /// <summary>
            /// Type 1 values are parsed as ASN.1, and a parse error leaves null. Types 12 and 13
            /// are read as UTF-16 text, which is what CryptDecodeObject gives for both. Any other
            /// type is shown as spaced hex bytes, for example "0A 1B ".
            /// </summary>
            public override string ToString()
            {
                byte[] b;
                string value = null;
                switch (dwValueType)
                {
                    // The whole blob is one DER element whose first byte is its tag; NewClass
                    // picks the ASN.1 type from that tag before Load reads the rest of the stream.
                    case CERT_RDN_ENCODED_BLOB:
                        b = new byte[Value.cbData];
                        Marshal.Copy(Value.pbData, b, 0, (int)Value.cbData);
                        using (MemoryStream stream = new MemoryStream(b))
                        {
                            try
                            {
                                // An empty blob makes b[0] throw inside the try, so it ends as a
                                // null value and not an exception, the same as any parse failure.
                                ASN1.Types.Base obj = ASN1.Types.Base.NewClass(null, b[0]);
                                obj.Load(stream);
                                value = obj.GetPrintableValue();
                            }
                            catch { }                                
                        }
                        break;
                    case CERT_RDN_UNICODE_STRING:
                        b = new byte[Value.cbData];
                        Marshal.Copy(Value.pbData, b, 0, (int)Value.cbData);                        
                        value = Encoding.Unicode.GetString(b);
                        break;
                    case CERT_RDN_UTF8_STRING:
                        b = new byte[Value.cbData];
                        Marshal.Copy(Value.pbData, b, 0, (int)Value.cbData);
                        value = Encoding.Unicode.GetString(b);
                        break;
                    default:
                        b = new byte[Value.cbData];
                        Marshal.Copy(Value.pbData, b, 0, (int)Value.cbData);
                        // Each byte becomes two uppercase hex digits and a space, so a trailing
                        // space is always left; an empty blob skips the loop and returns null.
                        foreach (byte _byte in b)
                            value += _byte.ToString("X2") + " ";
                        break;
                }
                return value;
            }
#pragma warning restore 0649 // Field 'CERT_NAME_VALUE.dwValueType' is never assigned to, and will always have its default value 0	
        }
        #endregion

        #region CRL works
        public partial class CRLInfo : ICRLInfo, IBaseInfo
        {
            /// <summary>
            /// Store location of the CRL; the stream constructor sets it to LocalMachine.
            /// </summary>
            readonly StoreLocation Location;
            /// <summary>
            /// URL or other label of the CRL, used only in log text here; the stream constructor
            /// leaves it null.
            /// </summary>
            readonly string Source;

            /// <summary>
            /// Private base constructor; Reset puts the instance into the not-loaded state before
            /// either public constructor fills it.
            /// </summary>
            CRLInfo()
            {
                Reset();
            }

            /// <summary>
            /// A non-null BaseCRL marks this instance as a delta CRL: Test then checks its numbers
            /// against that base and applies its entries on top of the base verdict instead of
            /// replacing it.
            /// </summary>
            public CRLInfo(StoreLocation location, string Source, CRLInfo BaseCRL):this()
            {
                this.Location = location;
                this.Source = Source;
                this.BaseCRL = BaseCRL;
            }
            /// <summary>
            /// Reads straight from a stream with no issuer certificate, so neither Source nor
            /// BaseCRL is set and the object acts as a base CRL.
            /// </summary>
            public CRLInfo(Stream CRLFile):this()
            {
                this.Location = StoreLocation.LocalMachine;
                Load(CRLFile, null);                    
            }

            /// <summary>
            /// Returns the object to the not-loaded state so it can be reused; the revoked list is
            /// emptied but kept, while the issuer certificate reference is dropped.
            /// </summary>
            public void Reset()
            {
                // MinValue marks that nothing has been loaded; Load(string, ...) later sets it to
                // the cache file's write time.
                dtLoadTime = DateTime.MinValue;                
                if (IssuerCert != null)
                {
                    // The certificate is reset only when this object is flagged to do so;
                    // otherwise the reference is just released.
                    if (IssuerCertNeedReset)
                        IssuerCert.Reset();
                    IssuerCert = null;
                }
                if (RevokedSerials != null)
                    RevokedSerials.Clear();
            }

            /// <summary>
            /// Merges this CRL's verdict for one serial number into result, which is shared by
            /// every CRL in the chain; a CRL counts only if it is valid, not expired, and issued
            /// strictly later than the one already applied.
            /// </summary>
            public void Test(string SerialNumber, CRLUpdateResult result)
            {
                result.CRLUpdateLog += String.Format("\nАнализ CRL: {0}", Source);
                if (!this.Valid)
                {
                    result.CRLUpdateLog += String.Format("\nCRL не валиден");
                    return;
                }
                if (this.dtNextUpdate < DateTime.Now)
                {
                    result.CRLUpdateLog += String.Format("\nCRL просрочен");
                    return;
                }
                // Example: a base CRL with ThisUpdate 10:00 sets dtCRLUpdate to 10:00; a delta
                // with ThisUpdate 10:00 is then skipped and one with 10:30 is applied. This keeps
                // an older or equal CRL from overwriting a newer verdict.
                if (this.dtThisUpdate <= result.dtCRLUpdate)
                {
                    result.CRLUpdateLog += String.Format("\nCRL менее актуален");
                    return;
                }
                // The key is the lowercase hex SHA-256 of the raw CRL bytes, so the same CRL
                // reached through different URLs is stored once in result.CRLs.
                String crlHash = "";
                using (var sha256 = new SHA256Managed())
                {
                    foreach (byte _byte in sha256.ComputeHash(this.CRLData))
                        crlHash += _byte.ToString("x2");
                }
                result.CRLs[crlHash] = this.CRLData;
                result.CRLValid = true;
                result.dtCRLUpdate = this.dtThisUpdate;
                result.dtCRLExpire = this.dtNextUpdate;
                result.dtCRLNextPublish = this.dtNextPublish;
                // Keys in RevokedSerials are looked up in lowercase, so the caller's serial may be
                // given in either case.
                bool foundedInCRL = this.RevokedSerials.ContainsKey(SerialNumber.ToLower());
                if (this.BaseCRL == null)
                {
                    result.CertInCRL = foundedInCRL;
                    if (foundedInCRL)
                    {
                        CertificateRevokeInfo cert = this.RevokedSerials[SerialNumber.ToLower()];                        
                        result.RevokeReason = cert.Reason;
                        result.RevokeDate = cert.Date;
                        result.CRLUpdateLog += String.Format("\nВ CRL {0} есть запись о сертификате #{1} с датой {2}. Причина: {3}", Source, SerialNumber, result.RevokeDate, cert.Reason);
                    }
                    else
                    {
                        result.RevokeReason = null;
                        result.CRLUpdateLog += String.Format("\nВ CRL {0} нет записи о сертификате #{1}", Source, SerialNumber);
                    }
                    // Once the base verdict is set, each delta CRL is tested against the same
                    // result, and any delta that passes its own checks can confirm or overturn the
                    // base entry.
                    if (this.FreshestCRLs != null)
                    {
                        foreach (var FCRL in this.FreshestCRLs)
                            FCRL.Value.Test(SerialNumber, result);
                    }
                }
                else
                {
                    // A delta applies only if the base number is at least the delta's minimum base
                    // number and the delta is not older than the base. Example: MinBaseNumber 8,
                    // base 10, delta 12 applies; a base of 7 or a delta of 9 is rejected.
                    if (this.BaseCRL.Number < this.MinBaseNumber || this.Number < this.BaseCRL.Number)
                    {
                        result.CRLUpdateLog += String.Format("\nCRL не соответствует базовому");
                        return;
                    }                    
                    // If the serial is absent from the delta, the verdict set by the base CRL
                    // stands; only entries present here change it.
                    if (foundedInCRL)
                    {
                        CertificateRevokeInfo cert = this.RevokedSerials[SerialNumber.ToLower()];
                        // A removeFromCRL entry in a delta lifts a revocation listed in the base,
                        // so the certificate counts as not revoked.
                        if (cert.Reason == CRLReason.removeFromCRL)
                        {
                            result.CertInCRL = false;
                            result.RevokeDate = null;
                            result.CRLUpdateLog += String.Format("\nВ разностном CRL {0} есть запись об удалении сертификата #{1} из CRL с датой {2}", Source, SerialNumber, cert.Date);
                        }
                        else
                        {
                            result.CertInCRL = true;
                            result.RevokeReason = cert.Reason;
                            result.RevokeDate = cert.Date;
                            result.CRLUpdateLog += String.Format("\nВ разностном CRL {0} есть запись о сертификате #{1} с датой {2}. Причина: {3}", Source, SerialNumber, result.RevokeDate, cert.Reason);
                        }                        
                    }
                    else
                        result.CRLUpdateLog += String.Format("\nВ разностном CRL {0} нет записи о сертификате #{1}", Source, SerialNumber);
                }
            }

            /// <summary>
            /// Updates the cached copy of one CRL and loads it, then does the same for the delta
            /// CRLs it names; every failure is written to result.CRLUpdateLog and none is thrown.
            /// </summary>
            public void Load(string CRLCachePath, string CRLUrl, X509Certificate2 IssuerCert, CRLUpdateResult result)
            {
                result.CRLUpdateLog += String.Format("\nАнализ CRL {0}", CRLUrl);
                String urlHash = "";
                using (var sha256 = new SHA256Managed())
                {
                    foreach (byte _byte in sha256.ComputeHash(Encoding.UTF8.GetBytes(CRLUrl)))
                        urlHash += _byte.ToString("x2");
                }
                // The cache name is 64 hex characters from the SHA-256 of the URL's UTF-8 bytes,
                // so any URL maps to a fixed-length file name inside CRLCachePath.
                var cacheFile = Path.Combine(CRLCachePath, urlHash + ".crl");
                var file = new FileInfo(cacheFile);
                if (file.Exists)
                {
                    result.CRLUpdateLog += String.Format("\nКешированный файл: {0}", cacheFile);
                    try
                    {
                        result.CRLUpdateLog += String.Format("\nОткрытие файла {0}", cacheFile);
                        Load(cacheFile, IssuerCert);
                        if (this.BaseCRL == null)
                            result.CRLUpdateLog += String.Format("\nCRL существует: {0}, №{6} (0x{6:x}), издатель: '{5}', выпущен: {1}, актуален до {2}, следующее обновление в {3}, записей {4}", Valid, this.dtThisUpdate, this.dtNextUpdate, this.dtNextPublish, this.RevokedSerials == null ? 0 : this.RevokedSerials.Count, Issuer, Number);
                        else
                            result.CRLUpdateLog += String.Format("\nCRL существует: {0}, №{6} (0x{6:x}), минимальный номер базового CRL {7} (0x{7:x}), издатель: '{5}', выпущен: {1}, актуален до {2}, следующее обновление в {3}, записей {4}", Valid, this.dtThisUpdate, this.dtNextUpdate, this.dtNextPublish, this.RevokedSerials == null ? 0 : this.RevokedSerials.Count, Issuer, Number, this.MinBaseNumber);
                        // Only a base CRL follows its freshest-CRL links from cache, so a delta
                        // does not load further deltas here.
                        if (this.BaseCRL == null && this.FreshestCRLs != null)
                        {
                            foreach (var FCRL in this.FreshestCRLs)
                            {
                                result.CRLUpdateLog += String.Format("\nСледующий CRL: {0}", FCRL.Key);
                                FCRL.Value.Load(CRLCachePath, FCRL.Key, IssuerCert, result);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Walks the inner-exception chain so the log holds every message; a bad
                        // cache file is not fatal, because the download check below runs next.
                        Exception exc = ex;
                        while (exc != null)
                        {
                            result.CRLUpdateLog += String.Format("\nОшибка: {0}", exc.Message);
                            exc = exc.InnerException;
                        }
                    }
                }
                // Any one condition triggers a download. The five-minute test on dtNextPublish
                // avoids refetching a file that was just written when the publisher has not yet
                // issued a new CRL, and the 24-hour test refreshes files whatever their dates say.
                bool need = false;
                need |= !this.Valid;
                need |= this.dtNextUpdate < DateTime.Now;
                need |= this.dtNextPublish < DateTime.Now && file.Exists && (DateTime.Now - file.LastWriteTime).TotalMinutes > 5;
                need |= file.Exists && (DateTime.Now - file.LastWriteTime).TotalHours >= 24;
                // Failures are matched by prefix, so a host-level entry added after a timeout
                // blocks every URL on that host; a default pair with a null Key means nothing
                // matched.
                var badUrl = FailedUrls.FirstOrDefault(a => CRLUrl.StartsWith(a.Key));
                if (badUrl.Key!=null)
                    if ((DateTime.Now - badUrl.Value).TotalHours < 1)
                        need = false;
                if (need)
                {
                    result.CRLUpdateLog += String.Format("\nЗагрузка CRL {0} в файл: {1}", CRLUrl, cacheFile);
                    try
                    {
                        using (WebClient webClient = new WebClient())
                        {
                            // Three 0/1 flags for invalid, expired and past-next-publish, sent in
                            // User-Agent after the assembly's full name; for example, a valid but
                            // expired CRL gives "010", and a download caused only by the 24-hour
                            // rule gives "000".
                            string status = "";
                            if (!this.Valid)
                                status += "1";
                            else
                                status += "0";
                            if (this.dtNextUpdate < DateTime.Now)
                                status += "1";
                            else
                                status += "0";
                            if (this.dtNextPublish < DateTime.Now && file.Exists && (DateTime.Now - file.LastWriteTime).TotalMinutes > 5)
                                status += "1";
                            else
                                status += "0";
                            webClient.Headers["User-Agent"] = Assembly.GetExecutingAssembly().FullName + ": " + status;
                            // BypassCache sends the request to the server rather than answering it
                            // from a local HTTP cache, which could hold the stale CRL being
                            // replaced.
                            webClient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                            DateTime dtStart = DateTime.Now;
                            var fileData = webClient.DownloadData(CRLUrl);
                            DateTime failedAt;
                            // Only the exact URL's failure mark is cleared here; a host-level mark
                            // stays until it is more than an hour old.
                            FailedUrls.TryRemove(CRLUrl, out failedAt);
                            // Up to three write attempts three seconds apart, for when a reader
                            // holds the file; if all three fail, the Load below reads whatever
                            // file is on disk, and its failure lands in the catch.
                            for (int i = 0; i < 3; i++)
                            {
                                try
                                {
                                    // FileMode.Create truncates any old copy, and FileShare.None
                                    // keeps readers out until the whole CRL is written; the
                                    // retrying reader in Load(string, ...) waits for this.
                                    using (FileStream fileStream = new FileStream(cacheFile, FileMode.Create, FileAccess.Write, FileShare.None))
                                        fileStream.Write(fileData, 0, fileData.Length);
                                    break;
                                }
                                catch(Exception ex)
                                {
                                    result.CRLUpdateLog += String.Format("\nПопытка сохранения {0}: {1}", i + 1, ex.Message);
                                    Thread.Sleep(3000);
                                }
                            }
                            result.CRLUpdateLog += String.Format("\nОперация завершена за {0}", DateTime.Now - dtStart);
                            result.CRLUpdateLog += String.Format("\nОткрытие файла {0}", cacheFile);
                            // Reloads from the file rather than from fileData, so the object
                            // matches exactly what the cache now holds and dtLoadTime takes the
                            // new write time.
                            Load(cacheFile, IssuerCert);
                            if (this.BaseCRL == null)
                                result.CRLUpdateLog += String.Format("\nCRL существует: {0}, №{6} (0x{6:x}), издатель: '{5}', выпущен: {1}, актуален до {2}, следующее обновление в {3}, записей {4}", Valid, this.dtThisUpdate, this.dtNextUpdate, this.dtNextPublish, this.RevokedSerials == null ? 0 : this.RevokedSerials.Count, Issuer, Number);
                            else
                                result.CRLUpdateLog += String.Format("\nCRL существует: {0}, №{6} (0x{6:x}), минимальный номер базового CRL {7} (0x{7:x}), издатель: '{5}', выпущен: {1}, актуален до {2}, следующее обновление в {3}, записей {4}", Valid, this.dtThisUpdate, this.dtNextUpdate, this.dtNextPublish, this.RevokedSerials == null ? 0 : this.RevokedSerials.Count, Issuer, Number, this.MinBaseNumber);
                            if (this.FreshestCRLs != null)
                            {
                                foreach (var FCRL in this.FreshestCRLs)
                                {
                                    result.CRLUpdateLog += String.Format("\nСледующий CRL: {0}", FCRL.Key);
                                    FCRL.Value.Load(CRLCachePath, FCRL.Key, IssuerCert, result);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during download, save or reload marks the URL, which blocks
                        // new attempts on it for an hour.
                        FailedUrls[CRLUrl] = DateTime.Now;
                        Exception exc = ex;
                        while (exc != null)
                        {
                            if (exc is WebException)
                                if (((WebException)exc).Status == WebExceptionStatus.Timeout)
                                {
                                    int ind = CRLUrl.IndexOf("/", CRLUrl.IndexOf("//") + 2);
                                    if (ind > 0)
                                    {
                                        var baseUrl = CRLUrl.Substring(0, ind + 1);
                                        FailedUrls[baseUrl] = DateTime.Now;
                                    }                                    
                                }
                            result.CRLUpdateLog += String.Format("\nОшибка: {0}", exc.Message);
                            exc = exc.InnerException;
                        }
                    }
                    
                }
            }

            /// <summary>
            /// Reads a CRL from a file, retrying on I/O errors such as a concurrent writer holding
            /// the file exclusively.
            /// </summary>
            internal void Load(string CRLFileName, X509Certificate2 issuerCert)
            {
                FileInfo file = new FileInfo(CRLFileName);
                // dtLoadTime records the file's last write time, not the moment of loading, and it
                // is set even if every read attempt fails.
                dtLoadTime = file.LastWriteTime;
                const int maxTry = 3;
                // Three attempts with three-second pauses; only IOException is retried and the
                // third one is rethrown, while other errors from Load(Stream, ...) propagate at
                // once.
                for (int i = 1; i <= maxTry; i++)
                {
                    try
                    {
                        using (FileStream fileStream = new FileStream(CRLFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            this.Load(fileStream, issuerCert);                        
                    }
                    catch (IOException)
                    {
                        if (i == maxTry)
                            throw;
                        Thread.Sleep(3000);
                        continue;
                    }
                    // Reached only after a read that raised no IOException.
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds a DER-encoded OCSP response with CryptEncodeObject. A Status other than 0 gives a
        /// bare response carrying only that status; Status 0 adds a basic response signed with this
        /// object's cert that lists the given entries and echoes the nonce.
        /// </summary>
        public byte[] CreateOCSPResponse(uint Status, byte[] nonce = null, IList<OCSPResponseEntry> resp = null)
        {
            // Every native buffer comes from manager, so each pointer placed in these structures
            // is valid only inside this block; the result is copied into a managed array before it
            // ends.
            using (MemoryManager manager = new MemoryManager())
            {
                OCSP_RESPONSE_INFO asnResponse = new OCSP_RESPONSE_INFO();
                asnResponse.dwStatus = Status;

                if (Status == 0)//Статус запроса - успешно обработан
                {
                    // Reads the signing certificate's CERT_INFO through its native context, so
                    // that its encoded subject can be reused as the responder name.
                    CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo, typeof(CERT_INFO));

                    asnResponse.pszObjId = "1.3.6.1.5.5.7.48.1.1";//id-pkix-ocsp-basic
                    OCSP_BASIC_RESPONSE_INFO asnBasicResp = new OCSP_BASIC_RESPONSE_INFO
                    {
                        dwVersion = 0,
                        dwResponderIdChoice = 1,// OCSP_BASIC_BY_NAME
                        ResponderId = certInfo.Subject,
                        ProducedAt = ToFileTimeUtc(DateTime.Now),
                        cResponseEntry = 0,
                        rgResponseEntry = IntPtr.Zero,
                        cExtension = 0,
                        rgExtension = IntPtr.Zero
                    };
                    if (resp != null)
                    {
                        asnBasicResp.cResponseEntry = (uint)resp.Count;
                        // The entries form one contiguous native array, and each element is
                        // marshalled into its slot below at index times the struct size; an empty
                        // list gives a zero count and a null pointer.
                        asnBasicResp.rgResponseEntry = resp.Count == 0 ? IntPtr.Zero : manager.Alloc(resp.Count * Marshal.SizeOf(typeof(OCSP_BASIC_RESPONSE_ENTRY)), false);
                        for (int index = 0; index < resp.Count; index++)
                        {
                            OCSPResponseEntry asnEntry = resp[index];
                            OCSP_BASIC_RESPONSE_ENTRY pItem = new OCSP_BASIC_RESPONSE_ENTRY();
                            // SHA-1 algorithm OID; the issuer name and key hashes supplied by the
                            // caller have to be SHA-1 values to match it.
                            pItem.CertId.HashAlgorithm.pszObjId = "1.3.14.3.2.26";

                            if (asnEntry.issuerNameSha1 != null)
                            {
                                pItem.CertId.IssuerNameHash.cbData = (uint)asnEntry.issuerNameSha1.Length;
                                pItem.CertId.IssuerNameHash.pbData = manager.AllocData(asnEntry.issuerNameSha1);
                            }
                            if (asnEntry.issuerKeySha1 != null)
                            {
                                pItem.CertId.IssuerKeyHash.cbData = (uint)asnEntry.issuerKeySha1.Length;
                                pItem.CertId.IssuerKeyHash.pbData = manager.AllocData(asnEntry.issuerKeySha1);
                            }
                            if (!String.IsNullOrEmpty(asnEntry.serial))
                            {
                                // The hex serial is read two characters at a time, so an odd
                                // trailing character is dropped; "0A1B" gives {0x0A, 0x1B},
                                // reversed to {0x1B, 0x0A} because CryptoAPI integer blobs hold
                                // the least significant byte first. A non-hex pair makes
                                // Byte.Parse throw.
                                byte[] bytes = new byte[asnEntry.serial.Length / 2];
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    bytes[i] = Byte.Parse(asnEntry.serial.Substring(i * 2, 2), NumberStyles.HexNumber);
                                }
                                Array.Reverse(bytes);
                                pItem.CertId.SerialNumber.cbData = (uint)bytes.Length;
                                pItem.CertId.SerialNumber.pbData = manager.AllocData(bytes);
                            }
                            pItem.dwCertStatus = asnEntry.state;
                            pItem.ThisUpdate = ToFileTimeUtc(asnEntry.stateDate);
                            if (asnEntry.nextStateDate!=null)
                                pItem.NextUpdate = ToFileTimeUtc(asnEntry.nextStateDate.Value);

                            //CERT_STATUS_REVOKED
                            if (asnEntry.state == 1)
                            {
                                // Revoked entries carry revocation info; a missing reason is
                                // encoded as code 0, and a missing date leaves RevocationDate at
                                // its zero default.
                                OCSP_BASIC_REVOKED_INFO pRevInfo = new OCSP_BASIC_REVOKED_INFO();
                                if (asnEntry.revokeReason!=null)
                                    pRevInfo.dwCrlReasonCode = (uint)asnEntry.revokeReason;
                                else
                                    pRevInfo.dwCrlReasonCode = 0;
                                if (asnEntry.revokeDate!=null)
                                pRevInfo.RevocationDate = ToFileTimeUtc((DateTime)asnEntry.revokeDate);

                                pItem.pRevokedInfo = manager.AllocData(pRevInfo);
                            }


                            // Copies the entry into its slot of the native array; false because
                            // the slot is fresh memory with nothing to free.
                            Marshal.StructureToPtr(pItem, new IntPtr(asnBasicResp.rgResponseEntry.ToInt64() + index * Marshal.SizeOf(typeof(OCSP_BASIC_RESPONSE_ENTRY))), false);
                        }
                    }
                    if (nonce != null)
                    {
                        CERT_EXTENSION nonceExtension = new CERT_EXTENSION();
                        nonceExtension.pszObjId = szOID_PKIX_OCSP_NONCE;
                        nonceExtension.Value.cbData = (uint)nonce.Length;
                        nonceExtension.Value.pbData = manager.AllocData(nonce);

                        asnBasicResp.cExtension = 1;
                        // A single extension; the nonce bytes are echoed as given, so the client
                        // can match the response to its request.
                        asnBasicResp.rgExtension = manager.AllocData(nonceExtension);
                    }

                    var asnBasicRespPtr = manager.AllocData(asnBasicResp);
                    OCSP_BASIC_SIGNED_RESPONSE_INFO asnBasicSignedResp = new OCSP_BASIC_SIGNED_RESPONSE_INFO();
                    // The first call passes a null buffer and only reports the size needed; the
                    // second call encodes into a buffer of that size. Every encoding below uses
                    // the same two-step pattern.
                    if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_BASIC_RESPONSE, asnBasicRespPtr, IntPtr.Zero, ref asnBasicSignedResp.ToBeSigned.cbData))
                        throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));
                    asnBasicSignedResp.ToBeSigned.pbData = manager.Alloc(asnBasicSignedResp.ToBeSigned.cbData, false);
                    if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_BASIC_RESPONSE, asnBasicRespPtr, asnBasicSignedResp.ToBeSigned.pbData, ref asnBasicSignedResp.ToBeSigned.cbData))
                        throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));

                    byte[] ToBeSigned = new byte[asnBasicSignedResp.ToBeSigned.cbData];
                    Marshal.Copy(asnBasicSignedResp.ToBeSigned.pbData, ToBeSigned, 0, ToBeSigned.Length);
                    // The encoded response data is what gets signed: it is hashed and signed, and
                    // the signature bytes are reversed before they go into the structure.
                    byte[] HashedData = LowHash(ToBeSigned, null);
                    byte[] SignValue = LowSign(HashedData);
                    Array.Reverse(SignValue);
                    asnBasicSignedResp.SignatureInfo.Signature.cbData = (uint)SignValue.Length;
                    asnBasicSignedResp.SignatureInfo.Signature.pbData = manager.AllocData(SignValue);
                    CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB();
                    blob.cbData = (uint)cert.RawData.Length;
                    blob.pbData = manager.AllocData(cert.RawData);
                    // The signer's certificate is embedded so a client can check the signature
                    // without fetching it elsewhere.
                    asnBasicSignedResp.SignatureInfo.cCertEncoded = 1;
                    asnBasicSignedResp.SignatureInfo.rgCertEncoded = manager.AllocData(blob);
                    var asnBasicSignedRespPtr = manager.AllocData(asnBasicSignedResp);
                    if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_BASIC_SIGNED_RESPONSE, asnBasicSignedRespPtr, IntPtr.Zero, ref asnResponse.Value.cbData))
                        throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));
                    asnResponse.Value.pbData = manager.Alloc(asnResponse.Value.cbData, false);
                    if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_BASIC_SIGNED_RESPONSE, asnBasicSignedRespPtr, asnResponse.Value.pbData, ref asnResponse.Value.cbData))
                        throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));
                }

                // The outer wrapper is built for every status; for a non-zero status
                // asnResponse.Value stays empty.
                IntPtr responsePtr = manager.AllocData(asnResponse);
                uint responseLen = 0;
                if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_RESPONSE, responsePtr, IntPtr.Zero, ref responseLen))
                    throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));
                IntPtr encodedResponsePtr = manager.Alloc(responseLen, false);
                if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, OCSP_RESPONSE, responsePtr, encodedResponsePtr, ref responseLen))
                    throw new CryptoException("Ошибка NativeMethods.CryptEncodeObject!", new Win32Exception(Marshal.GetLastWin32Error()));
                byte[] responseData = new byte[responseLen];
                Marshal.Copy(encodedResponsePtr, responseData, 0, responseData.Length);

                return responseData;
            }
        }

        #region TimeStamp работы
        /// <summary>
        /// Reads the time from a timestamp service by stamping a one-byte dummy payload; an empty
        /// URL means the local clock. A leading "?" marks the service as optional, so failures then
        /// fall back to the local clock instead of throwing.
        /// </summary>
        public DateTime GetCurrentTime(string TimeStampURL, int TimeStampTimeout)
        {
            if (String.IsNullOrEmpty(TimeStampURL))
                return DateTime.Now;
            bool optional = false;
            if (TimeStampURL.StartsWith("?"))
            {
                optional = true;
                TimeStampURL = TimeStampURL.Substring(1);
            }
            try
            {
                var result = GetTimestampForData(TimeStampURL, TimeStampTimeout, new byte[1], false);
                // The token time is in UTC and is converted to local time to match DateTime.Now in
                // the fallback paths.
                return result.TimeStamp.TimeStampDateUTC.ToLocalTime();
            }
            catch
            {
                if (optional)
                    return DateTime.Now;
                throw;
            }
        }

        /// <summary>
        /// Works like the overload above, but passes true as the last argument to
        /// GetTimestampForData and returns the timestamp signer's certificate when the response
        /// includes one; cert stays null on the local-clock paths.
        /// </summary>
        public DateTime GetCurrentTime(string TimeStampURL, int TimeStampTimeout, out X509Certificate2 cert)
        {
            cert = null;
            if (String.IsNullOrEmpty(TimeStampURL))
                return DateTime.Now;
            bool optional = false;
            if (TimeStampURL.StartsWith("?"))
            {
                optional = true;
                TimeStampURL = TimeStampURL.Substring(1);
            }
            try
            {
                var result = GetTimestampForData(TimeStampURL, TimeStampTimeout, new byte[1], true);
                if(result.TimeStamp.signInfo?.cert!=null)
                    cert = new X509Certificate2(result.TimeStamp.signInfo.cert.RawData);                
                return result.TimeStamp.TimeStampDateUTC.ToLocalTime();
            }
            catch
            {
                if (optional)
                    return DateTime.Now;
                throw;
            }
        }
        #endregion
    }
}
