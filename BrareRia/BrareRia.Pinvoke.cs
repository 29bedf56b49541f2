/*
 * Reads the CRL distribution points extension of an X.509 certificate through CryptoAPI and
 * collects each distinct URL-form distribution point as a CRLInfo keyed by that URL.
 * GetCRLsForCert only collects the entries. UpdateCRLForCert repeats the same walk while appending
 * a text trace to a CRLUpdateResult, then finds the issuing CA and has every collected entry load
 * its list. After all entries are loaded, it tests the certificate's serial number against each
 * one. Both methods copy native structures out of unmanaged memory with Marshal.PtrToStructure,
 * and decode the extension with the two-call CryptDecodeObject pattern into a buffer taken from a
 * MemoryManager scoped to the walk.
 */
namespace BrareRia
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        #region CPCrypto internal implementaion
        /// <summary>
        /// Returns an empty dictionary when the certificate has no distribution points extension,
        /// or when decoding it fails; failures are skipped silently and nothing is loaded or tested
        /// here.
        /// </summary>
        public Dictionary<string, CRLInfo> GetCRLsForCert(X509Certificate2 cert)
        {
            var crls = new Dictionary<string, CRLInfo>();
            using (var MemMgr = new MemoryManager())
            {
                // The certificate handle points at a native CERT_CONTEXT, and its pCertInfo field
                // leads to the CERT_INFO that holds the extension count and array.
                CERT_CONTEXT context = (CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT));
                CERT_INFO info = (CERT_INFO)Marshal.PtrToStructure(context.pCertInfo, typeof(CERT_INFO));

                // Перебираем все расширения
                for (var i = 0; i < info.cExtension; i++)
                {
                    // Native arrays are walked by offset: entry i sits at the array base plus i
                    // times the marshalled struct size, so with a size of s, entry 2 is read from
                    // base + 2s.
                    CERT_EXTENSION extension = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(info.rgExtension.ToInt64() + (i * Marshal.SizeOf(typeof(CERT_EXTENSION)))), typeof(CERT_EXTENSION));

                    // Если это CRLDistPoints то разбираем на точки
                    if (extension.pszObjId == _OID.szOID_CRL_DIST_POINTS)
                    {
                        uint Size = 0;
                        // First call passes a null buffer so CryptDecodeObject only reports the
                        // byte count it needs in Size.
                        bool result = NativeMethods.CryptDecodeObject(
                            _DefaultEncodingType,
                            extension.pszObjId,
                            extension.Value.pbData,
                            extension.Value.cbData,
                            0,
                            IntPtr.Zero,
                            ref Size
                        );

                        // A failed size query skips this extension and moves on to the next one.
                        if (!result)
                        {
                            continue;
                        }

                        // The buffer comes from MemMgr, so the structures decoded into it are read
                        // only inside this using block.
                        IntPtr pDecodedPoints = MemMgr.Alloc(Size, false);

                        // Second call decodes into the buffer of the size just reported; Size is
                        // passed by ref again and may be updated.
                        result = NativeMethods.CryptDecodeObject(
                            _DefaultEncodingType,
                            extension.pszObjId,
                            extension.Value.pbData,
                            extension.Value.cbData,
                            0,
                            pDecodedPoints,
                            ref Size
                        );

                        if (!result)
                        {
                            continue;
                        }

                        // The decoded buffer starts with a CRL_DIST_POINTS_INFO whose rgDistPoint
                        // points further into that same buffer.
                        CRL_DIST_POINTS_INFO pPoints = (CRL_DIST_POINTS_INFO)Marshal.PtrToStructure(pDecodedPoints, typeof(CRL_DIST_POINTS_INFO));
                        for (var j = 0; j < pPoints.cDistPoint; j++)
                        {
                            CRL_DIST_POINT dPoint = (CRL_DIST_POINT)Marshal.PtrToStructure(new IntPtr(pPoints.rgDistPoint.ToInt64() + (j * Marshal.SizeOf(typeof(CRL_DIST_POINT)))), typeof(CRL_DIST_POINT));
                            // Only full-name distribution points are read; any other name choice
                            // is passed over.
                            if (dPoint.DistPointName.dwDistPointNameChoice == CRL_DIST_POINT_FULL_NAME)
                            {
                                for (var k = 0; k < dPoint.DistPointName.FullName.cAltEntry; k++)
                                {
                                    // Разбираем пункты на составляющие  
                                    CERT_ALT_NAME_ENTRY altEntry = (CERT_ALT_NAME_ENTRY)Marshal.PtrToStructure(new IntPtr(dPoint.DistPointName.FullName.rgAltEntry.ToInt64() + (k * Marshal.SizeOf(typeof(CERT_ALT_NAME_ENTRY)))), typeof(CERT_ALT_NAME_ENTRY));
                                    // Among the alternative names of a point, only URL entries are
                                    // kept; other name types are ignored.
                                    if (altEntry.dwAltNameChoice == CERT_ALT_NAME_URL)
                                    {
                                        string crlUrl = Marshal.PtrToStringUni(altEntry.Value.pwszURL);
                                        // The first CRLInfo created for a URL wins, so a URL
                                        // listed under two distribution points yields a single
                                        // entry; keys compare with the default case-sensitive
                                        // string comparer.
                                        if (!crls.ContainsKey(crlUrl))
                                        {
                                            crls[crlUrl] = new CRLInfo(storeLocation, crlUrl, null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Entries are returned as constructed, with no list loaded and null as the third
            // constructor argument.
            return crls;
        }
        #endregion

        #region ICPCrypto implementation
        /// <summary>
        /// When CRLCachePath is null or empty, the system temp folder is used instead.
        /// </summary>
        public CRLUpdateResult UpdateCRLForCert(X509Certificate2 certificate, string CRLCachePath = null)
        {
            // Ищем CA цепочку сертификатов
            X509Chain chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
            // Revocation checking is off so that building the chain only locates the issuer and
            // does not consult CRLs itself.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            X509Certificate2 CACertificate = null;
            // For a chain leaf → intermediate → root, Count is 3 and element [1] is the
            // intermediate, the direct issuer of the certificate.
            if (chain.ChainElements.Count > 1)
            {
                CACertificate = chain.ChainElements[1].Certificate;
            }
            else
            {
                // A one-element chain yields a CA only when the certificate is self-issued;
                // otherwise CACertificate stays null and is passed as null to Load.
                if (certificate.Subject == certificate.Issuer)
                {
                    CACertificate = certificate;
                }
            }
            // The chain's native context is released; CACertificate keeps its own copy.
            chain.Reset();

            // All flags start false and both dates start at DateTime.MinValue, so a certificate
            // without the extension returns these values plus the opening log line.
            CRLUpdateResult result = new CRLUpdateResult
            {
                dtCRLExpire = DateTime.MinValue,
                dtCRLUpdate = DateTime.MinValue,
                CRLPresent = false,
                CRLValid = false,
                CertInCRL = false,
                CRLUpdateLog = "Поиск CRL для сертификата"
            };

            if (string.IsNullOrEmpty(CRLCachePath))
                CRLCachePath = System.IO.Path.GetTempPath();

            // Declared outside the try so the finally block can reach every entry collected before
            // an exception.
            Dictionary<string, CRLInfo> crls = new Dictionary<string, CRLInfo>();
            try
            {
                using (var MemMgr = new MemoryManager())
                {
                    CERT_CONTEXT context = (CERT_CONTEXT)Marshal.PtrToStructure(certificate.Handle, typeof(CERT_CONTEXT));
                    CERT_INFO info = (CERT_INFO)Marshal.PtrToStructure(context.pCertInfo, typeof(CERT_INFO));

                    // Перебираем все расширения
                    for (var i = 0; i < info.cExtension; i++)
                    {
                        CERT_EXTENSION extension = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(info.rgExtension.ToInt64() + (i * Marshal.SizeOf(typeof(CERT_EXTENSION)))), typeof(CERT_EXTENSION));
                        // Если это CRLDistPoints то разбираем на точки
                        if (extension.pszObjId == _OID.szOID_CRL_DIST_POINTS)
                        {
                            // CRLPresent becomes true as soon as the extension is found, even if
                            // decoding it then fails.
                            result.CRLPresent = true;
                            result.CRLUpdateLog += string.Format("\nНайдено расширение {0}", extension.pszObjId);
                            uint Size = 0;
                            bool cresult = NativeMethods.CryptDecodeObject(
                                _DefaultEncodingType,
                                extension.pszObjId,
                                extension.Value.pbData,
                                extension.Value.cbData,
                                0,
                                IntPtr.Zero,
                                ref Size
                            );

                            if (!cresult)
                            {
                                // The last Win32 error code is logged as eight hex digits together
                                // with its system message before the extension is skipped.
                                var nativeError = new Win32Exception(Marshal.GetLastWin32Error());
                                result.CRLUpdateLog += string.Format("\nНе удалось разобрать расширение {0}: 0x{1:X8} - {2}", extension.pszObjId, nativeError.NativeErrorCode, nativeError.Message);
                                continue;
                            }

                            IntPtr pDecodedPoints = MemMgr.Alloc(Size, false);

                            cresult = NativeMethods.CryptDecodeObject(
                                _DefaultEncodingType,
                                extension.pszObjId,
                                extension.Value.pbData,
                                extension.Value.cbData,
                                0,
                                pDecodedPoints,
                                ref Size
                            );

                            if (!cresult)
                            {
                                var nativeError = new Win32Exception(Marshal.GetLastWin32Error());
                                result.CRLUpdateLog += string.Format("\nНе удалось получить значение расширения {0}: 0x{1:X8} - {2}", extension.pszObjId, nativeError.NativeErrorCode, nativeError.Message);
                                continue;
                            }

                            CRL_DIST_POINTS_INFO pPoints = (CRL_DIST_POINTS_INFO)Marshal.PtrToStructure(pDecodedPoints, typeof(CRL_DIST_POINTS_INFO));
                            result.CRLUpdateLog += string.Format("\nТочек распространения CRL: {0}", pPoints.cDistPoint);
                            for (var j = 0; j < pPoints.cDistPoint; j++)
                            {
                                CRL_DIST_POINT dPoint = (CRL_DIST_POINT)Marshal.PtrToStructure(new IntPtr(pPoints.rgDistPoint.ToInt64() + (j * Marshal.SizeOf(typeof(CRL_DIST_POINT)))), typeof(CRL_DIST_POINT));
                                // Every point's name choice is logged, including the ones the next
                                // check passes over.
                                result.CRLUpdateLog += string.Format("\nТип точки {0}: {1}", j + 1, dPoint.DistPointName.dwDistPointNameChoice);
                                if (dPoint.DistPointName.dwDistPointNameChoice == CRL_DIST_POINT_FULL_NAME)
                                {
                                    result.CRLUpdateLog += string.Format("\nЗаписей в точке {0}: {1}", j + 1, dPoint.DistPointName.FullName.cAltEntry);
                                    for (var k = 0; k < dPoint.DistPointName.FullName.cAltEntry; k++)
                                    {
                                        // Разбираем пункты на составляющие  
                                        CERT_ALT_NAME_ENTRY altEntry = (CERT_ALT_NAME_ENTRY)Marshal.PtrToStructure(new IntPtr(dPoint.DistPointName.FullName.rgAltEntry.ToInt64() + (k * Marshal.SizeOf(typeof(CERT_ALT_NAME_ENTRY)))), typeof(CERT_ALT_NAME_ENTRY));
                                        // Each alternative name type is logged, whether or not it
                                        // is a URL.
                                        result.CRLUpdateLog += string.Format("\nТип записи {0}: {1}", k + 1, altEntry.dwAltNameChoice);
                                        if (altEntry.dwAltNameChoice == CERT_ALT_NAME_URL)
                                        {
                                            string crlUrl = Marshal.PtrToStringUni(altEntry.Value.pwszURL);
                                            result.CRLUpdateLog += string.Format("\nАдрес записи {0}: {1}", k + 1, crlUrl);
                                            // The first entry for each URL is kept, as in
                                            // GetCRLsForCert, so the logged URLs can outnumber the
                                            // entries.
                                            if (!crls.ContainsKey(crlUrl))
                                            {
                                                crls[crlUrl] = new CRLInfo(storeLocation, crlUrl, null);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // All entries are loaded before any is tested, each one receiving the cache
                    // path, its URL, the issuing CA (possibly null) and the shared result.
                    foreach (var crl in crls)
                    {
                        crl.Value.Load(CRLCachePath, crl.Key, CACertificate, result);
                    }

                    // Each loaded entry is tested against the certificate's serial number and
                    // writes into the same result object.
                    foreach (var crl in crls)
                    {
                        crl.Value.Test(certificate.SerialNumber, result);
                    }
                }

                // The result is returned only after the finally block has reset the entries.
                return result;
            }
            finally
            {
                // This runs whether loading or testing succeeded or threw, so every collected
                // entry is reset in either case.
                foreach (var crl in crls)
                {
                    // Skips null dictionary values before calling Reset.
                    if (crl.Value != null)
                    {
                        crl.Value.Reset();
                    }
                }
            }
        }
        #endregion
	}
}
