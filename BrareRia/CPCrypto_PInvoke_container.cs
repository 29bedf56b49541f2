/*
 * Manages key containers of the configured CryptoAPI provider: it creates a key pair with a signed
 * certificate request, exports a container as PFX or in its own CPCX layout, deletes a container,
 * and sets a container password. Containers are opened by CryptoProviderName and
 * CryptoProviderType, adding CRYPT_MACHINE_KEYSET when storeLocation is LocalMachine; the create
 * and export paths release the context in a finally block. _SetContainerPassword runs on the
 * acquired context before any key is generated or exported. Unmanaged buffers come from a
 * MemoryManager, and native results are sized with two calls: first with a null buffer to learn
 * the length, then with a buffer of that length.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Mirrors the native CERT_KEY_CONTEXT layout set with CERT_KEY_CONTEXT_PROP_ID. cbSize
        /// must hold the marshalled size of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CERT_KEY_CONTEXT
        {
            public uint cbSize;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
        }

        /// <summary>
        /// Создает ключевую пару KeySpec (1 - AT_KEYEXCHANGE, 2 - AT_SIGNATURE) в контейнере текущего
        /// криптопровайдера и запрос на сертификат, подписанный ею. Пустое ContainerName - новый
        /// контейнер со сгенерированным именем, которое возвращается в ContainerName; иначе берется
        /// контейнер с этим именем, а если его нет - создается. Расширения и атрибуты - те же, что
        /// в запросе через PKCS#11; сведения о клиенте, криптопровайдере и ОС - только с IncludeDetails.
        /// </summary>
        public byte[] CreateCertRequest(ref string ContainerName, string ContainerPassword,
                                string DN, string EKUs, int KeySpec, int KeyUsage, int CALength, string AltName,
                                string Template, Dictionary<string, Dictionary<string, string>> policy, Dictionary<string, string> enrollment,
                                Dictionary<string, byte[]> Extensions, bool Exportable, bool IncludeDetails)
        {
            using (MemoryManager mm = new MemoryManager())
            {
                bool NewContainer = string.IsNullOrEmpty(ContainerName);
                // A new container gets a fresh GUID string as its name, which is returned to the
                // caller through the ref parameter.
                if (NewContainer) ContainerName = Guid.NewGuid().ToString();
                IntPtr hProv = IntPtr.Zero;
                uint Flag = 0;
                if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                // For a named container, opening it is tried first. Only if that fails is one
                // created with CRYPT_NEWKEYSET, and NewContainer becomes true so that a later
                // failure deletes it. A container that opened successfully is never deleted here.
                if (NewContainer || !NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                {
                    NewContainer = true;
                    if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag | NativeMethods.CRYPT_NEWKEYSET))
                    {
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }
                try
                {
                    // The password is applied to the context before key generation, so the key
                    // operations below run with it already supplied.
                    _SetContainerPassword(hProv, ContainerPassword);

                    IntPtr hKey = IntPtr.Zero;
                    // The generated key stays in the container and only its handle is freed. Later
                    // calls reach the key by KeySpec through hProv.
                    if (!NativeMethods.CryptGenKey(hProv, (uint)KeySpec, Exportable ? NativeMethods.CRYPT_EXPORTABLE : 0, out hKey))
                    {
                        throw new CryptoException("Не удалось создать ключевую пару!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    NativeMethods.CryptDestroyKey(hKey);

                    uint cbPubKeyInfo = 0;
                    // The first call with a null buffer only sets cbPubKeyInfo; the second fills
                    // the buffer allocated with that size.
                    if (!NativeMethods.CryptExportPublicKeyInfo(hProv, (uint)KeySpec, _DefaultEncodingType, IntPtr.Zero, ref cbPubKeyInfo))
                    {
                        throw new CryptoException("Не удалось получить открытый ключ!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    IntPtr pPubKeyInfo = mm.Alloc(cbPubKeyInfo);
                    if (!NativeMethods.CryptExportPublicKeyInfo(hProv, (uint)KeySpec, _DefaultEncodingType, pPubKeyInfo, ref cbPubKeyInfo))
                    {
                        throw new CryptoException("Не удалось получить открытый ключ!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    // Идентификатор ключа субъекта - SHA-1 от SubjectPublicKeyInfo, как в запросе через PKCS#11.
                    CRYPTOAPI_BLOB KeyId = new CRYPTOAPI_BLOB();
                    // The public key info is hashed with algorithm id 0 and no provider, in two
                    // calls (size, then data). The resulting blob is passed as the key identifier
                    // to the attribute builder.
                    if (!NativeMethods.CryptHashPublicKeyInfo(IntPtr.Zero, 0, 0, X509_ASN_ENCODING, pPubKeyInfo, IntPtr.Zero, ref KeyId.cbData))
                    {
                        throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    KeyId.pbData = mm.Alloc(KeyId.cbData);
                    if (!NativeMethods.CryptHashPublicKeyInfo(IntPtr.Zero, 0, 0, X509_ASN_ENCODING, pPubKeyInfo, KeyId.pbData, ref KeyId.cbData))
                    {
                        throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    CRYPT_ATTRIBUTE attrEKU;
                    CRYPTOAPI_BLOB extensionsBlob;
                    // _CreateCertRequestAttributes builds the request attributes from the
                    // container name, the key identifier and the caller's options for usage,
                    // policy, enrollment and extensions.
                    List<CRYPT_ATTRIBUTE> attributes = _CreateCertRequestAttributes(mm, ContainerName, mm.AllocData(KeyId), EKUs, KeySpec, KeyUsage, CALength, AltName,
                        Template, policy, enrollment, Extensions, out attrEKU, out extensionsBlob);
                    // Filtering happens before RequestInfo is built, so cAttribute and the
                    // marshalled array match the list left after removal.
                    if (!IncludeDetails)
                    {
                        // Сведения о клиенте, криптопровайдере и ОС.
                        attributes.RemoveAll(a => a.pszObjId == "1.3.6.1.4.1.311.21.20" || a.pszObjId == "1.3.6.1.4.1.311.13.2.2" || a.pszObjId == "1.3.6.1.4.1.311.13.2.3");
                    }

                    // The request is version 0, with the subject converted from the DN text and
                    // the public key taken from the exported info.
                    CERT_REQUEST_INFO RequestInfo = new CERT_REQUEST_INFO()
                    {
                        dwVersion = 0,
                        Subject = _ConvertSubjectToBlob(mm, DN),
                        SubjectPublicKeyInfo = (CERT_PUBLIC_KEY_INFO)Marshal.PtrToStructure(pPubKeyInfo, typeof(CERT_PUBLIC_KEY_INFO)),
                        cAttribute = (uint)attributes.Count,
                        rgAttribute = mm.Alloc(attributes.Count * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE)))
                    };
                    // Attributes are copied into one contiguous native array, attribute i at
                    // offset i times the marshalled size of CRYPT_ATTRIBUTE.
                    for (int i = 0; i < attributes.Count; i++)
                    {
                        Marshal.StructureToPtr(attributes[i], new IntPtr(RequestInfo.rgAttribute.ToInt64() + i * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE))), false);
                    }
                    IntPtr pRequestInfo = mm.AllocData(RequestInfo);
                    // The signature algorithm is identified only by SignAlgOID, with no
                    // parameters.
                    IntPtr pSignatureAlg = mm.AllocData(new CRYPT_ALGORITHM_IDENTIFIER() { pszObjId = SignAlgOID });

                    uint cbRequest = 0;
                    // The request is signed with the private key of KeySpec in hProv. This first
                    // call only measures cbRequest.
                    if (!NativeMethods.CryptSignAndEncodeCertificate(hProv, (uint)KeySpec, _DefaultEncodingType,
                        X509_CERT_REQUEST_TO_BE_SIGNED, pRequestInfo, pSignatureAlg, IntPtr.Zero, IntPtr.Zero, ref cbRequest))
                    {
                        throw new CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    IntPtr pRequest = mm.Alloc(cbRequest);
                    if (!NativeMethods.CryptSignAndEncodeCertificate(hProv, (uint)KeySpec, _DefaultEncodingType,
                        X509_CERT_REQUEST_TO_BE_SIGNED, pRequestInfo, pSignatureAlg, IntPtr.Zero, pRequest, ref cbRequest))
                    {
                        throw new CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    // A managed copy is returned, because pRequest is freed when mm is disposed.
                    return MemoryManager.Read(pRequest, (int)cbRequest);
                }
                catch
                {
                    // Созданный здесь контейнер удаляется, как при неудачном импорте.
                    if (NewContainer)
                    {
                        // The context is released before CRYPT_DELETEKEYSET removes the container.
                        // hProv is zeroed so the finally does not release it again, and the
                        // original exception is rethrown.
                        NativeMethods.CryptReleaseContext(hProv, 0);
                        NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag | NativeMethods.CRYPT_DELETEKEYSET);
                        hProv = IntPtr.Zero;
                    }
                    throw;
                }
                finally
                {
                    if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
        }

        /// <summary>
        /// Shorter overload that forwards to the full ParseCertRequest and discards four of its out
        /// values.
        /// </summary>
        public CertRequestUserInfo ParseCertRequest(byte[] Request, out byte[] PubKey, out string PubKeyAlg, out string DN, out string EKUs, out int KeyUsage, out string AltName, out string DNTypeErrors)
        {
            return ParseCertRequest(Request, out PubKey, out PubKeyAlg, out DN, out EKUs, out KeyUsage, out AltName, out _, out _, out _, out _, out DNTypeErrors);
        }

        /// <summary>
        /// С ExportPFX - PFX с сертификатом и его ключом под паролем ExchangePassword. Иначе - файл
        /// CPCX для ImportContainer: версия 2 с типом криптопровайдера, затем раздел ключа обмена и
        /// раздел ключа подписи (длина и ключ, зашифрованный ключом из ExchangePassword, затем длина
        /// и сертификат; у отсутствующего ключа - только нулевая длина).
        /// </summary>
        public byte[] ExportContainer(X509Certificate2 cert, string ContainerName, string ContainerPassword, string ExchangePassword, bool ExportPFX)
        {
            using (MemoryManager mem = new MemoryManager())
            {
                IntPtr hProv = IntPtr.Zero;
                uint Flag = 0;
                if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
                // Only an existing container can be exported. Without CRYPT_NEWKEYSET, a missing
                // container makes this call fail and throw.
                if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
                {
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                try
                {
                    _SetContainerPassword(hProv, ContainerPassword);

                    if (ExportPFX)
                    {
                        // A new in-memory store holds only this one certificate for the PFX
                        // export, and it is closed in the finally.
                        IntPtr hStore = NativeMethods.CertOpenStore(CERT_STORE_PROV_MEMORY, 0, IntPtr.Zero, CERT_STORE_CREATE_NEW_FLAG, IntPtr.Zero);
                        if (hStore == IntPtr.Zero)
                        {
                            throw new CryptoException("Не удалось открыть хранилище сертификатов!", new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        IntPtr pStoreCert = IntPtr.Zero;
                        try
                        {
                            // CERT_STORE_ADD_ALWAYS adds a copy whose context pStoreCert is freed
                            // in the finally. Properties are set on this copy, so cert itself is
                            // left unchanged.
                            if (!NativeMethods.CertAddCertificateContextToStore(hStore, cert.Handle, CERT_STORE_ADD_ALWAYS, ref pStoreCert))
                            {
                                throw new CryptoException("Не удалось добавить сертификат в хранилище!", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            // Копия сертификата привязывается к контейнеру и к открытому контексту, на
                            // котором уже установлен пароль; контекст освобождается здесь, а не хранилищем.
                            var kpi = FillKPIByContainer(hProv, ContainerName);
                            if (!NativeMethods.CertSetCertificateContextProperty(pStoreCert, NativeMethods.CERT_KEY_PROV_INFO_PROP_ID, 0, mem.AllocData(kpi)))
                            {
                                throw new CryptoException("Ошибка при привязке сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            // dwKeySpec comes from the provider info, so the key context names the
                            // same key that the provider info binds to the certificate.
                            var kc = new CERT_KEY_CONTEXT() { cbSize = (uint)Marshal.SizeOf(typeof(CERT_KEY_CONTEXT)), hCryptProv = hProv, dwKeySpec = kpi.dwKeySpec };
                            if (!NativeMethods.CertSetCertificateContextProperty(pStoreCert, CERT_KEY_CONTEXT_PROP_ID, CERT_STORE_NO_CRYPT_RELEASE_FLAG, mem.AllocData(kc)))
                            {
                                throw new CryptoException("Ошибка при привязке сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
                            }

                            // The flags request export of private keys and report a missing or
                            // non-exportable key as an error, instead of producing a PFX without a
                            // key.
                            uint dwFlags = EXPORT_PRIVATE_KEYS | REPORT_NO_PRIVATE_KEY | REPORT_NOT_ABLE_TO_EXPORT_PRIVATE_KEY;
                            CRYPTOAPI_BLOB pfx = new CRYPTOAPI_BLOB();
                            // The first call fills only pfx.cbData; after the buffer is allocated,
                            // the second writes the PFX bytes into it.
                            if (!NativeMethods.PFXExportCertStoreEx(hStore, ref pfx, ExchangePassword, IntPtr.Zero, dwFlags))
                            {
                                throw new CryptoException("Не удалось экспортировать PFX!", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            pfx.pbData = mem.Alloc(pfx.cbData);
                            if (!NativeMethods.PFXExportCertStoreEx(hStore, ref pfx, ExchangePassword, IntPtr.Zero, dwFlags))
                            {
                                throw new CryptoException("Не удалось экспортировать PFX!", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            // A managed copy is returned, since pfx.pbData belongs to mem.
                            return MemoryManager.Read(pfx.pbData, (int)pfx.cbData);
                        }
                        finally
                        {
                            if (pStoreCert != IntPtr.Zero) NativeMethods.CertFreeCertificateContext(pStoreCert);
                            NativeMethods.CertCloseStore(hStore, 0);
                        }
                    }

                    // In the CPCX form, keys are wrapped by an exchange key that
                    // _DeriveExchangeKey builds from ExchangePassword. It is destroyed after both
                    // sections are written.
                    IntPtr hKex = _DeriveExchangeKey(mem, hProv, ExchangePassword);

                    using (var s = new MemoryStream())
                    {
                        using (var w = new BinaryWriter(s))
                        {
                            // BinaryWriter writes the marker as a length-prefixed string, followed
                            // by the version byte and the provider type.
                            w.Write("CPCX");
                            w.Write((byte)0x02);
                            w.Write(CryptoProviderType);
                            //ключ обмена, затем ключ подписи
                            foreach (uint KeySpec in new uint[] { AT_KEYEXCHANGE, AT_SIGNATURE })
                            {
                                IntPtr hKey = IntPtr.Zero;
                                // A key spec the container lacks is written as a single zero
                                // UInt32 length, with no key or certificate. A reader must check
                                // that length before expecting the remaining fields.
                                if (!NativeMethods.CryptGetUserKey(hProv, KeySpec, out hKey))
                                {
                                    w.Write((UInt32)0);
                                    continue;
                                }
                                string error = KeySpec == AT_KEYEXCHANGE ? "Не удалось экспортировать ключ обмена!" : "Не удалось экспортировать ключ подписи!";
                                uint len = 0;
                                // The private key is exported as PRIVATEKEYBLOB encrypted with
                                // hKex, in two calls: size first, then data.
                                if (!NativeMethods.CryptExportKey(hKey, hKex, PRIVATEKEYBLOB, 0, IntPtr.Zero, ref len))
                                {
                                    throw new CryptoException(error, new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                IntPtr pKey = mem.Alloc(len);
                                if (!NativeMethods.CryptExportKey(hKey, hKex, PRIVATEKEYBLOB, 0, pKey, ref len))
                                {
                                    throw new CryptoException(error, new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                NativeMethods.CryptDestroyKey(hKey);
                                // Each present key's section is: blob length, encrypted blob,
                                // certificate length, raw certificate. The same certificate is
                                // repeated for each key, so a container with both keys writes it
                                // twice.
                                w.Write(len);
                                w.Write(MemoryManager.Read(pKey, (int)len));
                                w.Write((UInt32)cert.RawData.Length);
                                w.Write(cert.RawData);
                            }
                            NativeMethods.CryptDestroyKey(hKex);
                            w.Flush();
                            // ToArray copies the buffer before the writer and stream are disposed.
                            return s.ToArray();
                        }
                    }
                }
                finally
                {
                    // The container context is released on every path, including after a PFX
                    // export returns.
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
        }

        public void DeleteContainer(string ContainerName)
        {
            IntPtr hProv = IntPtr.Zero;
            uint Flag = NativeMethods.CRYPT_DELETEKEYSET;
            if (storeLocation == StoreLocation.LocalMachine) Flag |= NativeMethods.CRYPT_MACHINE_KEYSET;
            // With CRYPT_DELETEKEYSET the acquire call deletes the container and returns no usable
            // handle, so nothing is released afterwards.
            if (!NativeMethods.CryptAcquireContext(out hProv, ContainerName, CryptoProviderName, CryptoProviderType, Flag))
            {
                throw new CryptoException("Не удалось удалить контейнер!", new Win32Exception(Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// Пароль контейнера для ключа обмена и ключа подписи; null - пароль не устанавливается.
        /// </summary>
        private void _SetContainerPassword(IntPtr hProv, string ContainerPassword)
        {
            // A null password skips setting it; an empty string is still set.
            if (ContainerPassword == null) return;
            using (MemoryManager mem = new MemoryManager())
            {
                // The same password buffer is set as both the exchange key PIN and the signature
                // key PIN.
                IntPtr pwd = mem.AllocData(ContainerPassword);
                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYEXCHANGE_PIN, pwd, 0))
                {
                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_SIGNATURE_PIN, pwd, 0))
                {
                    throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
        }
    }
}
