/*
 * Discovers installed CryptoAPI providers and the algorithms each supports, and supplies helpers
 * for the class's message code: the WriteStream output callback, FILETIME and SYSTEMTIME
 * conversions, and formatting of a decoded certificate name. CurrentProvider is static, so every
 * instance shares one choice. The algorithm properties and Encrypt read OIDs from the front of its
 * lists, and InstalledProviders builds and orders those lists once, then caches them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Выбранный криптопровайдер; его читают все вызовы CryptoAPI.
        /// </summary>
        public static ProviderInfo CurrentProvider { get; set; }

        /// <summary>
        /// Имя и версия выбранного криптопровайдера; сбрасывается при смене провайдера.
        /// </summary>
        public string CryptoProviderVersion
        {
            // The text is built on first read once a provider is chosen and then cached in
            // _Version; while no provider is set, the cached value is returned, which is null if
            // none was built.
            get
            {
                if (_Version == null && CurrentProvider != null)
                    _Version = CurrentProvider.CryptoProviderName + " v. " + CurrentProvider.CryptoProviderVersion;
                return _Version;
            }
        }

        /// <summary>
        /// Both take the first OID of the current provider's lists, which InstalledProviders orders
        /// so the provider type's own algorithms come first; ?. yields null when no provider is
        /// chosen.
        /// </summary>
        string HashAlgOID { get { return CurrentProvider?.HashAlgs.FirstOrDefault().pszOID; } }
        string SignAlgOID { get { return CurrentProvider?.SignAlgs.FirstOrDefault().pszOID; } }

        /// <summary>
        /// Means that both certificates and messages are ASN.1 encoded.
        /// </summary>
        const uint _DefaultEncodingType = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;

        /// <summary>
        /// Установленные криптопровайдеры по типу; читаются из CryptoAPI один раз.
        /// </summary>
        public Dictionary<uint, List<ProviderInfo>> InstalledProviders
        {
            get
            {
                if (_InstalledProviders != null)
                    return _InstalledProviders;

                // Алгоритмы, известные CryptoAPI, по группам OID; читаются при первом найденном провайдере.
                Dictionary<uint, List<CRYPT_OID_INFO>> oids = null;
                // On its first call only, the lambda enumerates every OID CryptoAPI knows and
                // groups them by dwGroupId; an unknown group gives an empty list. If no provider
                // can be opened, the enumeration never runs.
                Func<uint, List<CRYPT_OID_INFO>> group = g =>
                {
                    if (oids == null)
                    {
                        oids = new Dictionary<uint, List<CRYPT_OID_INFO>>();
                        NativeMethods.CryptEnumOIDInfo(0, 0, IntPtr.Zero, (pInfo, pArgs) =>
                        {
                            CRYPT_OID_INFO oidInfo = (CRYPT_OID_INFO)Marshal.PtrToStructure(pInfo, typeof(CRYPT_OID_INFO));
                            if (!oids.ContainsKey(oidInfo.dwGroupId))
                                oids[oidInfo.dwGroupId] = new List<CRYPT_OID_INFO>();
                            oids[oidInfo.dwGroupId].Add(oidInfo);
                            // Returning true keeps CryptEnumOIDInfo going through every entry.
                            return true;
                        });
                    }
                    return oids.ContainsKey(g) ? oids[g] : new List<CRYPT_OID_INFO>();
                };

                var providers = new Dictionary<uint, List<ProviderInfo>>();
                using (MemoryManager mm = new MemoryManager())
                {
                    // Providers are indexed from 0 until CryptEnumProviders reports
                    // ERROR_NO_MORE_ITEMS; any other failure aborts the whole listing.
                    for (uint i = 0; ; i++)
                    {
                        uint provType = 0, cbName = 0;
                        // The first call, with a null buffer, gets the type and the name size in
                        // bytes; the second fills in the name.
                        if (!NativeMethods.CryptEnumProviders(i, IntPtr.Zero, 0, ref provType, IntPtr.Zero, ref cbName))
                        {
                            int err = Marshal.GetLastWin32Error();
                            if (err == Win32Error.ERROR_NO_MORE_ITEMS)
                                break;
                            throw new CryptoException("Не удалось получить список криптопровайдеров", new Win32Exception(err));
                        }
                        IntPtr pName = mm.Alloc(cbName, true);
                        if (!NativeMethods.CryptEnumProviders(i, IntPtr.Zero, 0, ref provType, pName, ref cbName))
                            throw new CryptoException("Не удалось получить список криптопровайдеров", new Win32Exception(Marshal.GetLastWin32Error()));
                        string provName = Marshal.PtrToStringAuto(pName);

                        IntPtr hProv;
                        // Each provider is opened as a silent verify context only to read its
                        // version and algorithm list; a provider that cannot be opened is left out
                        // of the result.
                        if (!NativeMethods.CryptAcquireContext(out hProv, null, provName, provType, CRYPT_VERIFYCONTEXT | CRYPT_SILENT))
                            continue; // провайдер зарегистрирован, но не работает
                        try
                        {
                            IntPtr pVersion = mm.Alloc(4, true);
                            uint cbVersion = 4;
                            string version = "";
                            // The major number is taken from bits 8 and up and the minor from the
                            // low byte, so 0x0405 becomes "4.5". If the query fails, the version
                            // stays empty.
                            if (NativeMethods.CryptGetProvParam(hProv, PP_VERSION, pVersion, ref cbVersion, 0))
                            {
                                int v = Marshal.ReadInt32(pVersion);
                                version = string.Format("{0}.{1}", v >> 8, v & 0xFF);
                            }

                            // Алгоритмы провайдера
                            var algs = new HashSet<uint>();
                            // Algorithms are enumerated with CRYPT_FIRST and then CRYPT_NEXT until
                            // the call fails. The call overwrites cbAlg with the bytes written, so
                            // it is reset before each next call.
                            IntPtr pAlg = mm.Alloc(Marshal.SizeOf(typeof(PROV_ENUMALGS)), true);
                            uint cbAlg = (uint)Marshal.SizeOf(typeof(PROV_ENUMALGS));
                            uint flag = CRYPT_FIRST;
                            while (NativeMethods.CryptGetProvParam(hProv, PP_ENUMALGS, pAlg, ref cbAlg, flag))
                            {
                                algs.Add(((PROV_ENUMALGS)Marshal.PtrToStructure(pAlg, typeof(PROV_ENUMALGS))).aiAlgid);
                                cbAlg = (uint)Marshal.SizeOf(typeof(PROV_ENUMALGS));
                                flag = CRYPT_NEXT;
                            }

                            // Each group keeps only OIDs whose algorithm id the provider reported,
                            // in the order CryptEnumOIDInfo returned them.
                            var info = new ProviderInfo()
                            {
                                CryptoProviderType = provType,
                                CryptoProviderName = provName,
                                CryptoProviderVersion = version,
                                HashAlgs = group(CRYPT_HASH_ALG_OID_GROUP_ID).Where(a => algs.Contains(a.Algid)).ToList(),
                                EncAlgs = group(CRYPT_ENCRYPT_ALG_OID_GROUP_ID).Where(a => algs.Contains(a.Algid)).ToList(),
                                KeyAlgs = group(CRYPT_PUBKEY_ALG_OID_GROUP_ID).Where(a => algs.Contains(a.Algid)).ToList(),
                                // Алгоритм подписи: хэш в Algid, алгоритм ключа первым DWORD в ExtraInfo.
                                SignAlgs = group(CRYPT_SIGN_ALG_OID_GROUP_ID).Where(a => algs.Contains(a.Algid) &&
                                    a.ExtraInfo.cbData >= 4 && algs.Contains((uint)Marshal.ReadInt32(a.ExtraInfo.pbData))).ToList()
                            };
                            // Первыми идут алгоритмы самого типа провайдера, их берут HashAlgID, HashAlgOID,
                            // SignAlgOID и KeyAlgs.First(): его хэш, подпись с этим хэшем и ключ этой подписи.
                            // Прочие типы сохраняют порядок CryptEnumOIDInfo.
                            uint ownHash = 0;
                            // Only the listed provider types get an own hash; for any other type
                            // ownHash stays 0 and the lists stay as filtered.
                            switch (provType)
                            {
                                case PROV_GOST_2012: case PROV_VipNetCSP2012_256: ownHash = CALG_GR3411_2012_256; break;
                                case PROV_GOST_2012_Strong: case PROV_VipNetCSP2012_512: ownHash = CALG_GR3411_2012_512; break;
                                case PROV_GOST_2001_DH: case PROV_VipNetCSP: ownHash = CALG_GR3411; break;
                            }
                            if (ownHash != 0)
                            {
                                // OrderBy on a bool puts false first and is stable, so entries
                                // with the own hash move to the front and the rest keep their
                                // order: hashes [A, own, B] become [own, A, B].
                                info.HashAlgs = info.HashAlgs.OrderBy(a => a.Algid != ownHash).ToList();
                                info.SignAlgs = info.SignAlgs.OrderBy(a => a.Algid != ownHash).ToList();
                                if (info.SignAlgs.Any(a => a.Algid == ownHash))
                                {
                                    // After sorting, SignAlgs[0] has the own hash, and the filter
                                    // above guarantees its ExtraInfo holds at least 4 bytes, so
                                    // its first DWORD is the key algorithm that moves to the front
                                    // of KeyAlgs.
                                    uint ownKey = (uint)Marshal.ReadInt32(info.SignAlgs[0].ExtraInfo.pbData);
                                    info.KeyAlgs = info.KeyAlgs.OrderBy(a => a.Algid != ownKey).ToList();
                                }
                            }
                            // Providers are grouped by type; several providers can share a type,
                            // and within it they keep enumeration order.
                            if (!providers.ContainsKey(provType))
                                providers[provType] = new List<ProviderInfo>();
                            providers[provType].Add(info);
                        }
                        finally
                        {
                            // The context is released whether or not reading its parameters threw.
                            NativeMethods.CryptReleaseContext(hProv, 0);
                        }
                    }
                }
                _InstalledProviders = providers;
                return _InstalledProviders;
            }
        }

        /// <summary>
        /// Пишет выходные данные потокового сообщения в writeStream; без него данные отбрасываются.
        /// </summary>
        bool WriteStream(IntPtr pvArg, IntPtr pbData, uint cbData, bool fFinal)
        {
            // Native output is copied into a managed array and then written; nothing is written
            // when writeStream is null or the chunk is empty. Returning true tells CryptoAPI to
            // keep streaming.
            if (writeStream != null && cbData > 0)
            {
                byte[] data = new byte[cbData];
                Marshal.Copy(pbData, data, 0, (int)cbData);
                writeStream.Write(data, 0, data.Length);
            }
            return true;
        }

        static DateTime FromFileTimeUtc(FILETIME ft)
        {
            // Both halves are cast to uint first so that a low part with the top bit set is not
            // sign-extended: high 1 and low -1 give 0x1FFFFFFFF.
            return DateTime.FromFileTimeUtc(((long)(uint)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime);
        }

        static FILETIME ToFileTimeUtc(DateTime dt)
        {
            // DateTime.ToFileTimeUtc converts a Local-kind value to UTC first. The casts to int
            // keep the bit pattern, so a low half above int.MaxValue is stored as a negative int.
            long l = dt.ToFileTimeUtc();
            return new FILETIME() { dwHighDateTime = (int)(l >> 32), dwLowDateTime = (int)(l & 0xFFFFFFFF) };
        }

        static SYSTEMTIME ToSystemTime(DateTime dt)
        {
            // Fields are copied as given, with no conversion to UTC; DayOfWeek numbers Sunday as
            // 0, as SYSTEMTIME does.
            return new SYSTEMTIME()
            {
                wYear = (ushort)dt.Year,
                wMonth = (ushort)dt.Month,
                wDayOfWeek = (ushort)dt.DayOfWeek,
                wDay = (ushort)dt.Day,
                wHour = (ushort)dt.Hour,
                wMinute = (ushort)dt.Minute,
                wSecond = (ushort)dt.Second,
                wMilliseconds = (ushort)dt.Millisecond
            };
        }

        /// <summary>
        /// Имя из структуры CERT_NAME_INFO строкой "CN=..., O=..." в порядке RDN, как его читает _ConvertSubjectToBlob.
        /// dnOIDs - то же имя с OID вместо названий; DNTypeErrors - атрибуты, чей строковый тип
        /// не тот, что требуется для них (как их кодирует _ConvertSubjectToBlob).
        /// </summary>
        static string ConvertCertNameInfoToString(CERT_NAME_INFO nameInfo, DateTime onDate, out string dnOIDs, out string DNTypeErrors)
        {
            var names = new List<string>();
            var oids = new List<string>();
            DNTypeErrors = "";
            // RDNs and their attributes are read as native arrays by adding the index times the
            // marshaled struct size to the array pointer; every attribute, including several in
            // one RDN, is joined with ", ".
            for (int i = 0; i < nameInfo.cRDN; i++)
            {
                CERT_RDN rdn = (CERT_RDN)Marshal.PtrToStructure(new IntPtr(nameInfo.rgRDN.ToInt64() + i * Marshal.SizeOf(typeof(CERT_RDN))), typeof(CERT_RDN));
                for (int j = 0; j < rdn.cRDNAttr; j++)
                {
                    CERT_RDN_ATTR attr = (CERT_RDN_ATTR)Marshal.PtrToStructure(new IntPtr(rdn.rgRDNAttr.ToInt64() + j * Marshal.SizeOf(typeof(CERT_RDN_ATTR))), typeof(CERT_RDN_ATTR));
                    byte[] raw = new byte[attr.Value.cbData];
                    // An empty value skips the copy and yields an empty string.
                    if (raw.Length > 0)
                        Marshal.Copy(attr.Value.pbData, raw, 0, raw.Length);
                    bool wide = attr.dwValueType == CERT_RDN_UNICODE_STRING || attr.dwValueType == CERT_RDN_UTF8_STRING;
                    // Unicode and UTF-8 typed values are read as UTF-16 text and every other type
                    // with the system default code page; trailing NUL characters are trimmed.
                    string value = (wide ? Encoding.Unicode : Encoding.Default).GetString(raw).TrimEnd('\0');
                    // Values containing separator or special characters, or with leading or
                    // trailing whitespace, are quoted with inner quotes doubled, so a"b,c becomes
                    // "a""b,c".
                    if (value.IndexOfAny(new[] { ',', '+', '=', '"', '\n', '<', '>', '#', ';' }) >= 0 || value.Trim() != value)
                        value = "\"" + value.Replace("\"", "\"\"") + "\"";

                    // The short name is the first dOIDConvert key whose value is this OID; when
                    // none matches, the default pair has a null key and the name falls back to
                    // "OID." plus the dotted identifier.
                    string name = dOIDConvert.FirstOrDefault(k => k.Value == attr.pszObjId).Key ?? ("OID." + attr.pszObjId);
                    names.Add(name + "=" + value);
                    oids.Add(attr.pszObjId + "=" + value);

                    uint required;
                    // Only the listed identifiers have a required string type; the default branch
                    // moves on to the next attribute without a check.
                    switch (attr.pszObjId)
                    {
                        case _OID.szOID_INN:
                        case "1.2.643.100.4":
                        case _OID.szOID_OGRN:
                        case _OID.szOID_OGRNIP:
                        case _OID.szOID_SNILS:
                            required = CERT_RDN_NUMERIC_STRING;
                            break;
                        case _OID.szOID_COUNTRY_NAME:
                            required = CERT_RDN_PRINTABLE_STRING;
                            break;
                        case szOID_RSA_emailAddr:
                            required = CERT_RDN_IA5_STRING;
                            break;
                        default:
                            continue;
                    }
                    // A mismatch adds one line with the attribute name and both numeric types; an
                    // empty DNTypeErrors means every checked attribute had the required type.
                    if (attr.dwValueType != required)
                        DNTypeErrors += string.Format("{0}: тип строки {1} вместо {2}\n", name, attr.dwValueType, required);
                }
            }
            dnOIDs = string.Join(", ", oids);
            return string.Join(", ", names);
        }
    }
}
