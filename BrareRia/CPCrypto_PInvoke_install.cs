/*
 * Installs certificates into the personal store and into the private key containers of a CryptoAPI
 * provider, changes container passwords, computes provider fingerprints of public keys, masks an
 * unsigned certificate, and finds the key container that matches a certificate, a public key or a
 * fingerprint. Methods that call the provider follow one pattern: acquire a context with
 * CryptoProviderName and CryptoProviderType, add CRYPT_MACHINE_KEYSET when the shared
 * storeLocation field is LocalMachine, do the work, and release the context in a finally block.
 * Unmanaged buffers come from a MemoryManager scoped by a using block. Variable-size outputs use
 * two calls: a size query with a zero buffer, then a call with a buffer of that size.
 * InstallCertificate falls back to FindContainerName when no container is named, then calls
 * _InstallCertificateToStore; most failures surface as CryptoException wrapping a Win32Exception
 * built from the last Win32 error.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace BrareRia
{
    /// <summary>
    /// Класс для работы с СКЗИ в .Net с использованием P/Invoke
    /// </summary>
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        #region implementing ICPCrypto

        /// <summary>
        /// Установка сертификата в хранилище
        /// </summary>
        ///<param name="hCryptProv"> HANDLE контейнера </param> 
        /// <param name="Container"> Имя контейнера </param> 
        /// <param name="bCert"> Сертификат </param> 
        private void _InstallCertificateToStore(IntPtr hCryptProv, string Container, byte[] bCert)
        {
            // Whatever fails inside (parsing bCert, opening the store, attaching the container
            // name or adding), the original exception is kept as the inner exception of the
            // CryptoException raised below.
            try
            {
                // Parsing throws for bytes that are not a certificate; that exception is wrapped
                // below like any other failure here.
                X509Certificate2 cert = new X509Certificate2(bCert);
                // The personal (My) store is opened at the location held in storeLocation. The
                // same field decides CRYPT_MACHINE_KEYSET when hCryptProv is acquired, so the
                // store and the key container are at the same scope (current user or local
                // machine).
                X509Store storeMy = new X509Store(StoreName.My, storeLocation);
                // ReadWrite access is required for Add; if the store cannot be opened that way,
                // the failure is wrapped in the CryptoException below.
                storeMy.Open(OpenFlags.ReadWrite);
                // The container name is attached to the certificate before Add so that the copy
                // placed in the store carries the link to its private key container. Any failure
                // in this method is thrown to the caller as a CryptoException.
                try
                {
                    SetCertContainerName(hCryptProv, cert, Container);
                    storeMy.Add(cert);
                }
                finally
                {
                    // Closing in finally releases the store whether attaching the container name
                    // or the Add failed.
                    storeMy.Close();
                }
            }
            catch (Exception ex)
            {
                throw new CryptoException("Не удалось добавить сертификат в хранилище!", ex);
            }
        }

        /// <summary>
        /// Установка сертификата в хранилище и контейнер закрытого ключа
        /// </summary>
        /// <param name="Container"> Имя контейнера </param>
        /// <param name="ContainerPassword"> Пароль контейнера </param>
        /// <param name="bCert"> Сертификат </param>
        /// <param name="InstallToStore"> Установить сертификат в хранилище </param>
        /// <param name="InstallToContainer"> Установить сертификат в контейнер </param>
        public void InstallCertificate(
            string Container, 
            string ContainerPassword, 
            byte[] bCert,
            bool InstallToStore = true,
            bool InstallToContainer = true)
        {
            // The certificate bytes and the password buffer are allocated through mm. They must
            // stay valid until the KP_CERTIFICATE and PIN calls below have returned.
            using (MemoryManager mm = new MemoryManager())
            {
                // CryptSetKeyParam with KP_CERTIFICATE takes a pointer to the encoded certificate,
                // so the bytes are copied into unmanaged memory once and the same pointer serves
                // both key types.
                IntPtr pCert = mm.Alloc(bCert.Length);
                Marshal.Copy(bCert, 0, pCert, bCert.Length);

                // With no container name given, the container is found by matching the
                // certificate's key against each enumerated container. Any exception from that
                // search is swallowed and treated as no match, so the caller sees only the generic
                // not-found error, not the underlying cause.
                if (String.IsNullOrEmpty(Container))
                {
                    try 
                    {
                        Container = FindContainerName(new X509Certificate2(bCert));
                    }
                    catch {Container = null;}
                    if (String.IsNullOrEmpty(Container))
                    {
                        throw new CryptoException("Не удалось найти контейнер по сертификату!");
                    }
                }

                // dwFlags starts at zero, so, unlike the fingerprint and search methods, the named
                // container is opened with its keys rather than as CRYPT_VERIFYCONTEXT. The
                // KP_CERTIFICATE writes below need those keys.
                IntPtr hProv = IntPtr.Zero;
                uint dwFlags = 0;
                if (storeLocation == StoreLocation.LocalMachine)
                {
                    dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
                }
                if (!NativeMethods.CryptAcquireContext(out hProv, Container, CryptoProviderName, CryptoProviderType, dwFlags))
                {
                    // The last Win32 error is read straight after the failed call, before any
                    // other call can overwrite it.
                    int err = Marshal.GetLastWin32Error();
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!", 
                        new System.ComponentModel.Win32Exception(err));
                }

                // The try begins only after the context is acquired, so the finally releases only
                // a handle that was really obtained.
                try 
                {
                    // Store installation runs first on the same context. If it throws, the
                    // container installation is skipped and the context is still released by the
                    // finally.
                    if (InstallToStore)
                    {
                        _InstallCertificateToStore(hProv, Container, bCert);
                    }
                    if (InstallToContainer)
                    {
                        // A null or empty password sets no PIN. The key calls below then run with
                        // no PIN supplied by this method.
                        if (!String.IsNullOrEmpty(ContainerPassword))
                        {
                            // The one password is set as both the key exchange PIN and the
                            // signature PIN. If either call fails, the method throws before
                            // touching any key.
                            IntPtr pContainerPassword = mm.AllocData(ContainerPassword);

                            if (!NativeMethods.CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, 
                                pContainerPassword, 0))
                            {
                                throw new CryptoException("Не удалось установить пароль криптопровайдера!", 
                                    new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            if (!NativeMethods.CryptSetProvParam(hProv, PP_SIGNATURE_PIN,
                                pContainerPassword, 0))
                            {
                                throw new CryptoException("Не удалось установить пароль криптопровайдера!",
                                    new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                        }
                        // Each key type is handled on its own. When CryptGetUserKey fails because
                        // the container has no key of that type, the type is skipped without
                        // error. For example, a container holding only a signature key gets the
                        // certificate on AT_SIGNATURE alone.
                        IntPtr hKey = IntPtr.Zero;
                        if (NativeMethods.CryptGetUserKey(hProv, AT_KEYEXCHANGE, out hKey))
                        {
                            // A failed KP_CERTIFICATE write is an error only when
                            // CryptoProviderType is not 1. With type 1 the failure is ignored and
                            // the key handle is still destroyed.
                            if (!NativeMethods.CryptSetKeyParam(hKey, KP_CERTIFICATE, pCert, 0)
                                && CryptoProviderType != 1)
                            {
                                throw new CryptoException("Не удалось установить сертификат в контейнер!",
                                    new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            // The key handle is released here because hKey is written again by the
                            // AT_SIGNATURE lookup below.
                            NativeMethods.CryptDestroyKey(hKey);
                        }
                        // Same steps as for AT_KEYEXCHANGE. A container with both keys therefore
                        // gets the certificate written on each of them.
                        if (NativeMethods.CryptGetUserKey(hProv, AT_SIGNATURE, out hKey))
                        {
                            if (!NativeMethods.CryptSetKeyParam(hKey, KP_CERTIFICATE, pCert, 0)
                                && CryptoProviderType != 1)
                            {
                                throw new CryptoException("Не удалось установить сертификат в контейнер!",
                                    new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            NativeMethods.CryptDestroyKey(hKey);
                        }
                    }
                }
                finally 
                {
                    // The check keeps the release from running on a zero handle.
                    if (hProv != IntPtr.Zero)
                    {
                        NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Смена пароля на контейнере закрытого ключа
        /// </summary>
        /// <param name="Container"> Имя контейнера </param>
        /// <param name="OldContainerPassword"> Текущий пароль </param>
        /// <param name="NewContainerPassword"> Новый пароль </param>
        public void ChangeContainerPassword(
            string Container,
            string OldContainerPassword,
            string NewContainerPassword)
        {
            // The context is opened on the named container rather than as a verify context,
            // because the PIN change acts on that container's keys.
            using (MemoryManager mm = new MemoryManager())
            {
                IntPtr hProv = IntPtr.Zero;
                uint dwFlags = 0;
                if (storeLocation == StoreLocation.LocalMachine)
                {
                    dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
                }
                // Container is passed to the provider as it is. Unlike InstallCertificate, this
                // method does not search for a container when the name is empty.
                if (!NativeMethods.CryptAcquireContext(out hProv, Container, CryptoProviderName, CryptoProviderType, dwFlags))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                        new Win32Exception(err));
                }
                try
                {
                    // The current password is set as both PINs before the change. With a null or
                    // empty OldContainerPassword no PIN is set, and the change proceeds with no
                    // current PIN supplied by this method.
                    if (!String.IsNullOrEmpty(OldContainerPassword))
                    {
                        IntPtr pOldContainerPassword = mm.AllocData(OldContainerPassword);
                        if (!NativeMethods.CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, 
                            pOldContainerPassword, 0))
                        {
                            throw new CryptoException("Не удалось установить пароль криптопровайдера!",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        if (!NativeMethods.CryptSetProvParam(hProv, PP_SIGNATURE_PIN,
                            pOldContainerPassword, 0))
                        {
                            throw new CryptoException("Не удалось установить пароль криптопровайдера!",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                    }
                    // CRYPT_PIN_PARAM carries the kind of change and, for EXPLICIT, a pointer to
                    // the new password. A null or empty new password selects the CLEAR type with a
                    // zero pointer, rather than passing an empty string as an explicit password.
                    CRYPT_PIN_PARAM pin = new CRYPT_PIN_PARAM();
                    if (String.IsNullOrEmpty(NewContainerPassword))
                    {
                        pin.type = CRYPT_PIN_TYPE.CLEAR;
                        pin.dest.passwd = IntPtr.Zero;
                    }
                    else
                    {
                        pin.type = CRYPT_PIN_TYPE.EXPLICIT;
                        // The new password buffer belongs to mm. It must stay allocated until the
                        // PP_CHANGE_PIN call below, which is why it is not freed inside this
                        // branch.
                        pin.dest.passwd = mm.AllocData(NewContainerPassword);
                    }
                    // The structure is marshaled after both of its fields are set, and
                    // PP_CHANGE_PIN receives a pointer to it.
                    IntPtr pPin = mm.AllocData(pin);
                    // The change itself is one provider call. On failure the exception carries the
                    // Win32 error, and the finally still releases the context.
                    if (!NativeMethods.CryptSetProvParam(hProv, PP_CHANGE_PIN,
                        pPin, 0))
                    {
                        throw new CryptoException("Не удалось изменить пароль криптопровайдера!",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                }
                finally
                {
                    if (hProv != IntPtr.Zero)
                    {
                        NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Отпечаток сертификата
        /// </summary>
        /// <param name="cert"> Сертификат </param>
        public byte[] GetCertFP(X509Certificate2 cert)
        {
            // This overload needs only the certificate's public key. A verify context with no key
            // container is enough, and CRYPT_SILENT asks the provider to show no UI.
            IntPtr hProv = IntPtr.Zero;
            uint dwFlags = (uint)CRYPT_FLAGS.CRYPT_VERIFYCONTEXT | (uint)CRYPT_FLAGS.CRYPT_SILENT;
            if (storeLocation == StoreLocation.LocalMachine)
            {
                dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
            }
            if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, dwFlags))
            {
                int err = Marshal.GetLastWin32Error();
                throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                    new Win32Exception(err));
            }
            byte[] fp = null;
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // The key info is reached through the native certificate behind cert.Handle:
                    // the handle points to a CERT_CONTEXT, whose pCertInfo points to the CERT_INFO
                    // holding SubjectPublicKeyInfo. cert must therefore have a valid native
                    // handle.
                    CERT_INFO ci = (CERT_INFO)Marshal.PtrToStructure(
                        ((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo,
                        typeof(CERT_INFO));
                    IntPtr hLPubKey;
                    // Importing the key info gives a temporary key handle in the verify context.
                    // The fingerprint is read as a parameter of that handle, not of the
                    // certificate.
                    if (!NativeMethods.CryptImportPublicKeyInfo(hProv, PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, 
                        mm.AllocData(ci.SubjectPublicKeyInfo), out hLPubKey))
                    {
                        throw new CryptoException("Не удалось получить открытый ключ!",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    uint dwDataLen = 0;
                    // The first call passes a zero buffer and only reports the size in dwDataLen.
                    // If this size query fails, the key has no readable KP_FP and the method
                    // returns null instead of throwing. Only a failure of the second call, after a
                    // size was reported, is an error.
                    if (NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, IntPtr.Zero, ref dwDataLen, 0))
                    {
                        IntPtr dataPtr = mm.Alloc(dwDataLen);
                        //может не получиться, если на ключе отсутствует UserProtectedKey
                        if (!NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, dataPtr, ref dwDataLen, 0))
                        {
                            throw new CryptoException("Не удалось получить FP открытого ключа!",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        // fp is sized by dwDataLen as rewritten by the second call, which reports
                        // the length actually written.
                        fp = new byte[dwDataLen];
                        Marshal.Copy(dataPtr, fp, 0, (int)dwDataLen);
                    }
                    // The imported key is destroyed before the context that owns it is released in
                    // the finally.
                    NativeMethods.CryptDestroyKey(hLPubKey);
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
            // null means the provider gave no fingerprint for this key, so callers must check for
            // it.
            return fp;
        }

        /// <summary>
        /// Отпечаток открытого ключ
        /// </summary>
        /// <param name="algId"> Идентификатор ключа, которому принадлежит публичный параметр. </param>
        /// <param name="algParams"> Задает параметры, связанные с субъектом. </param>
        /// <param name="pubKey"> Значение открытого ключа </param>
        /// <returns></returns>
        public byte[] GetCertFP(string algId, byte[] algParams, byte[] pubKey)
        {
            IntPtr hProv = IntPtr.Zero;
            uint dwFlags = (uint)CRYPT_FLAGS.CRYPT_VERIFYCONTEXT | (uint)CRYPT_FLAGS.CRYPT_SILENT;
            if (storeLocation == StoreLocation.LocalMachine)
            {
                dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
            }
            if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, dwFlags))
            {
                int err = Marshal.GetLastWin32Error();
                throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                    new Win32Exception(err));
            }
            byte[] fp = null;
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // This follows the certificate overload, but the CERT_PUBLIC_KEY_INFO is built
                    // from the given OID string, encoded parameters and key bytes instead of being
                    // read from a certificate.
                    CERT_PUBLIC_KEY_INFO ci = new CERT_PUBLIC_KEY_INFO();
                    ci.Algorithm.pszObjId = algId;
                    // algParams and pubKey are read with .Length, so both must be non-null. An
                    // empty array gives cbData 0.
                    ci.Algorithm.Parameters.cbData = (uint)algParams.Length;
                    ci.Algorithm.Parameters.pbData = mm.AllocData(algParams, 0);
                    ci.PublicKey.cbData = (uint)pubKey.Length;
                    ci.PublicKey.pbData = mm.AllocData(pubKey, 0);
                    // cUnusedBits 0 declares that every bit of the last key byte is used, so
                    // pubKey is taken as a whole number of bytes.
                    ci.PublicKey.cUnusedBits = 0;
                    IntPtr hLPubKey;
                    if (!NativeMethods.CryptImportPublicKeyInfo(hProv, PKCS_7_ASN_ENCODING | X509_ASN_ENCODING,
                        mm.AllocData(ci), out hLPubKey))
                    {
                        throw new CryptoException("Не удалось получить открытый ключ!",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    uint dwDataLen = 0;
                    // Unlike the certificate overload, a successful size query that reports zero
                    // length also counts as no fingerprint, so the result is null rather than an
                    // empty array.
                    if ((NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, IntPtr.Zero, ref dwDataLen, 0)) && (dwDataLen > 0))
                    {
                        IntPtr dataPtr = mm.Alloc(dwDataLen);
                        //может не получиться, если на ключе отсутствует UserProtectedKey
                        if (!NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, dataPtr, ref dwDataLen, 0))
                        {
                            throw new CryptoException("Не удалось получить FP открытого ключа!",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        fp = new byte[dwDataLen];
                        Marshal.Copy(dataPtr, fp, 0, (int)dwDataLen);
                    }
                    NativeMethods.CryptDestroyKey(hLPubKey);
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
            return fp;
        }

        /// <summary>
        /// Маскирование незаверенного сертификата
        /// </summary>
        /// <param name="cert"> Незаверенный сертификат </param>
        /// <returns> Маскированный незаверенный сертификат </returns>
        public byte[] GetMaskedCertificate(byte[] cert)
        {
            // Every failure is caught by the bare catch below and turned into a null result. This
            // includes the two format checks, which throw CryptoException inside this try, so
            // callers cannot tell a malformed input from any other error.
            try
            {
                using (MemoryStream msIn = new MemoryStream(cert))
                {
                    using (MemoryStream msOut = new MemoryStream())
                    {
                        //загружаем сертификат
                        ASN1.Types.Sequence certGOST = new ASN1.Types.Sequence(null);
                        certGOST.Load(msIn, true, int.MaxValue, int.MaxValue);
                        // The top-level sequence must have exactly three children. For example, a
                        // sequence with two or four children is rejected.
                        if (certGOST.m_aChilds.Count != 3)
                        {
                            throw new CryptoException("Неверный формат файла (1)!");
                        }
                        //вытаскиваем из дерева сертификата ключ
                        ASN1.Types.BitString publicKeyBitString = certGOST.m_aChilds[2] as ASN1.Types.BitString;
                        // The third child (index 2) must be a bit string. Any other ASN.1 type
                        // makes the cast give null and is rejected.
                        if (publicKeyBitString == null)
                        {
                            throw new CryptoException("Неверный формат файла (2)!");
                        }
                        //портим его
                        for (int i = 1; i < publicKeyBitString.m_aByteValue.Count; i++)
                        {
                            // Every content byte from index 1 onward is overwritten with 0x58, and
                            // index 0 keeps its value. For example, a 65-byte bit string keeps
                            // byte 0 and gets 64 bytes of 0x58. The element's length does not
                            // change.
                            publicKeyBitString.m_aByteValue[i] = 0x58;
                        }
                        //сохраняем дерево в маскированный сертификат
                        certGOST.Save(msOut);
                        // The modified tree is encoded into msOut and returned as a new array.
                        return msOut.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Поиск имени контейнера по ключу открытого ключа или его отпечатку
        /// </summary>
        /// <param name="PublicKeyOrFP"> Открытый ключ или его отпечаток </param>
        /// <returns> Имя контейнера </returns>
        public string FindContainerName(byte[] PublicKeyOrFP)
        {
            // A verify context is enough to enumerate container names. Each container found is
            // then opened separately as hProv1 so its keys can be read.
            IntPtr hProv = IntPtr.Zero;
            uint dwFlags = (uint)CRYPT_FLAGS.CRYPT_VERIFYCONTEXT | (uint)CRYPT_FLAGS.CRYPT_SILENT;
            if (storeLocation == StoreLocation.LocalMachine)
            {
                dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
            }
            if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, dwFlags))
            {
                int err = Marshal.GetLastWin32Error();
                throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                    new Win32Exception(err));
            }
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    uint dwNameLen = 0;
                    // CRYPT_FIRST restarts the enumeration from the first container. Every query that
                    // restarts must use it.
                    uint dwFlag = CRYPT_FIRST;
                    // This call passes no buffer and only reports the buffer size for a container
                    // name. ERROR_NO_MORE_ITEMS here means the provider lists no containers, which
                    // gives null; any other error throws.
                    if (!NativeMethods.CryptGetProvParam(hProv, PP.PP_ENUMCONTAINERS, IntPtr.Zero, ref dwNameLen, dwFlag))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err == Win32Error.ERROR_NO_MORE_ITEMS)
                        {
                            return null;
                        }
                        throw new CryptoException("Ошибка при получении имен контейнеров!",
                            new Win32Exception(err));
                    }
                    // One buffer, sized by the length the first enumeration call reported, is reused
                    // for every container name. dwNameLen is passed by reference and rewritten on each
                    // call, so it is reset to the buffer size before the next one.
                    IntPtr pName = mm.Alloc(dwNameLen);
                    uint dwBufLen = dwNameLen;
                    // The loop ends at the first failing call, whether that marks the end of the
                    // list or another error. Either way the search stops, and the method returns
                    // null unless a match was found earlier.
                    while (NativeMethods.CryptGetProvParam(hProv, PP.PP_ENUMCONTAINERS, pName, ref dwNameLen, dwFlag))
                    {
                        // The size query and the first loop call both pass CRYPT_FIRST, so the first
                        // call inside the loop fetches the first name again. Switching to CRYPT_NEXT
                        // only after that first fetch makes each later call return the next name;
                        // moving this line above the call would skip the first container.
                        dwFlag = CRYPT_NEXT;
                        dwNameLen = dwBufLen;
                        // The name is read as an ANSI string up to its terminating zero, so
                        // leftover bytes from a longer earlier name in the reused buffer are not
                        // included.
                        string sName = Marshal.PtrToStringAnsi(pName);
                        Trace.TraceInformation("Found Container: {0}", sName);

                        IntPtr hProv1 = IntPtr.Zero;
                        // Each container is opened with CRYPT_SILENT and without the verify flag,
                        // so its keys can be read. A container that cannot be opened is skipped
                        // silently.
                        uint dwFlags1 = (uint)(CRYPT_FLAGS.CRYPT_SILENT);
                        if (storeLocation == StoreLocation.LocalMachine)
                        {
                            dwFlags1 |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
                        }
                        if (NativeMethods.CryptAcquireContext(out hProv1, sName, CryptoProviderName, CryptoProviderType, dwFlags1))
                        {
                            try
                            {
                                // An input of exactly 8 bytes is taken as a fingerprint and compared
                                // with the values of PP_SIGNATURE_KEY_FP and PP_EXCHANGE_KEY_FP. Any other
                                // length is compared with the raw exported public key bytes. A public key
                                // that happened to be 8 bytes long would therefore be matched against
                                // fingerprints, not keys.
                                if (PublicKeyOrFP.Length == 8)
                                {
                                    //если защищенный ключ -- должен быть отпечаток EXOPID
                                    foreach (uint Type in new uint[] { PP_SIGNATURE_KEY_FP, PP_EXCHANGE_KEY_FP })
                                    {
                                        uint dwDataLen = 0;
                                        // Size query first, then the read. If either call fails
                                        // for this fingerprint type, the next type is tried.
                                        if (NativeMethods.CryptGetProvParam(hProv1, Type, IntPtr.Zero, ref dwDataLen, 0))
                                        {
                                            IntPtr pData = mm.Alloc(dwDataLen);
                                            if (NativeMethods.CryptGetProvParam(hProv1, Type, pData, ref dwDataLen, 0))
                                            {
                                                Byte[] bKey = new Byte[dwDataLen];
                                                Marshal.Copy(pData, bKey, 0, (int)dwDataLen);

                                                // The bytes are turned into uppercase hex only for
                                                // the trace line; for example {0x0A, 0xFF} gives
                                                // "0AFF". The comparison below uses the raw bytes.
                                                string id = "";
                                                foreach (byte b1 in bKey)
                                                {
                                                    id += b1.ToString("X2");
                                                }
                                                Trace.TraceInformation("Type: {0}, PubKeyFP: {1}", Type, id);

                                                // The first container whose signature or exchange
                                                // fingerprint matches is returned. The finally below
                                                // still releases hProv1 before the return completes.
                                                if (CompareArrays(PublicKeyOrFP, bKey))
                                                {
                                                    return sName;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    //если с USB -- должен быть ключ
                                    foreach (uint Type in new uint[] { AT_KEYEXCHANGE, AT_SIGNATURE })
                                    {
                                        uint dwDataLen = 0;
                                        
                                        // When the container has no key of this type, the size
                                        // query fails. The error is only traced, and the next key
                                        // type is tried.
                                        if (!NativeMethods.CryptExportPublicKeyInfo(hProv1, Type,
                                            PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, IntPtr.Zero, ref dwDataLen))
                                        {
                                            int err = Marshal.GetLastWin32Error();
                                            Trace.TraceInformation("Type: {0}, Error: {1}", Type,
                                                new Win32Exception(err).Message);
                                        }
                                        else
                                        {
                                            IntPtr pPubKeyInfo = mm.Alloc(dwDataLen);
                                            if (NativeMethods.CryptExportPublicKeyInfo(hProv1, Type,
                                                PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, pPubKeyInfo, ref dwDataLen))
                                            {
                                                // The exported buffer holds a CERT_PUBLIC_KEY_INFO
                                                // whose PublicKey.pbData points into that same
                                                // buffer, so the key bytes are copied out of
                                                // pPubKeyInfo.
                                                var PubKey = (CERT_PUBLIC_KEY_INFO)Marshal.PtrToStructure(pPubKeyInfo, typeof(CERT_PUBLIC_KEY_INFO));
                                                Byte[] bKey = new Byte[PubKey.PublicKey.cbData];
                                                Marshal.Copy(PubKey.PublicKey.pbData, bKey, 0, (int)PubKey.PublicKey.cbData);

                                                string id = "";
                                                foreach (byte b1 in bKey)
                                                {
                                                    id += b1.ToString("X2");
                                                }
                                                Trace.TraceInformation("Type: {0}, PubKey: {1}", Type, id);

                                                // Only the key bits in PublicKey are compared, not
                                                // the algorithm OID or its parameters. The caller
                                                // must pass the key bytes in the same form the
                                                // provider exports.
                                                if (CompareArrays(PublicKeyOrFP, bKey))
                                                {
                                                    return sName;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                            finally
                            {
                                // An exception while reading this container is swallowed by the
                                // empty catch, so one unreadable container does not end the
                                // search. The context is released either way.
                                if (hProv1 != IntPtr.Zero)
                                {
                                    NativeMethods.CryptReleaseContext(hProv1, 0);
                                }
                            }
                        } // CryptAcquireContext(out hProv)
                    } // while
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
            // Reached when the enumeration ended without a match.
            return null;
        }

        /// <summary>
        /// Поиск имени контейнера по сертификату открытого ключа
        /// </summary>
        /// <param name="cert"> Сертификат открытого ключа </param>
        /// <returns> Имя контейнера </returns>
        public string FindContainerName(X509Certificate2 cert)
        {
            IntPtr hProv = IntPtr.Zero;
            uint dwFlags = (uint)CRYPT_FLAGS.CRYPT_VERIFYCONTEXT | (uint)CRYPT_FLAGS.CRYPT_SILENT;
            if (storeLocation == StoreLocation.LocalMachine)
            {
                dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
            }
            if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, dwFlags))
            {
                int err = Marshal.GetLastWin32Error();
                throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                    new Win32Exception(err));
            }
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // As in GetCertFP, the key info is read through the CERT_CONTEXT and CERT_INFO
                    // behind cert.Handle.
                    CERT_INFO ci = (CERT_INFO)Marshal.PtrToStructure(
                        ((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo,
                        typeof(CERT_INFO));
                    IntPtr hLPubKey;
                    if (!NativeMethods.CryptImportPublicKeyInfo(hProv, PKCS_7_ASN_ENCODING | X509_ASN_ENCODING,
                        mm.AllocData(ci.SubjectPublicKeyInfo), out hLPubKey))
                    {
                        throw new CryptoException("Не удалось получить открытый ключ!",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    uint dwDataLen = 0;

                    //если защищенный ключ -- должен быть отпечаток EXOPID
                    byte[] fp;
                    // matchPublicKey stays false when the certificate key yields a fingerprint; then
                    // containers are matched on PP_SIGNATURE_KEY_FP and PP_EXCHANGE_KEY_FP. If no
                    // fingerprint can be read, matchPublicKey is true and containers are matched on
                    // the raw public key bytes instead.
                    bool matchPublicKey = false;
                    // The certificate key decides how containers are matched. For example, when
                    // this size query fails, matchPublicKey is set and fp holds the
                    // PublicKey.cbData bytes of the subject key instead of a fingerprint.
                    if (NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, IntPtr.Zero, ref dwDataLen, 0))
                    {
                        //может не получиться, если на ключе отсутствует UserProtectedKey
                        IntPtr dataPtr = mm.Alloc(dwDataLen);
                        if (!NativeMethods.CryptGetKeyParam(hLPubKey, KP_FP, dataPtr, ref dwDataLen, 0))
                        {
                            throw new CryptoException("Не удалось получить FP открытого ключа!",
                                new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        fp = new byte[dwDataLen];
                        Marshal.Copy(dataPtr, fp, 0, (int)dwDataLen);
                    }
                    else
                    {
                        matchPublicKey = true;
                        // Here fp holds the raw key bytes, copied straight from the certificate's
                        // SubjectPublicKeyInfo without any provider call.
                        fp = new byte[ci.SubjectPublicKeyInfo.PublicKey.cbData];
                        Marshal.Copy(ci.SubjectPublicKeyInfo.PublicKey.pbData, fp, 0, (int)ci.SubjectPublicKeyInfo.PublicKey.cbData);
                    }
                    // The imported key is needed only to read KP_FP, so it is destroyed before the
                    // container search starts.
                    NativeMethods.CryptDestroyKey(hLPubKey);

                    uint dwNameLen = 0;
                    uint dwFlag = CRYPT_FIRST;
                    // As in the other overload: no containers gives null, and any other error
                    // throws.
                    if (!NativeMethods.CryptGetProvParam(hProv, PP.PP_ENUMCONTAINERS, 
                        IntPtr.Zero, ref dwNameLen, dwFlag))
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err == Win32Error.ERROR_NO_MORE_ITEMS)
                        {
                            return null;
                        }
                        throw new CryptoException("Ошибка при получении имен контейнеров!",
                            new Win32Exception(err));
                    }

                    IntPtr pName = mm.Alloc(dwNameLen);
                    uint dwBufLen = dwNameLen;
                    while (NativeMethods.CryptGetProvParam(hProv, 
                        PP.PP_ENUMCONTAINERS, pName, ref dwNameLen, dwFlag))
                    {
                        dwFlag = CRYPT_NEXT;
                        // dwNameLen came back as this name's length; the next call needs the buffer size.
                        dwNameLen = dwBufLen;
                        string sName = Marshal.PtrToStringAnsi(pName);

                        IntPtr hProv1 = IntPtr.Zero;
                        // dwFlags is overwritten here. The verify-context flags were needed only
                        // for hProv, and each container is opened silently without
                        // CRYPT_VERIFYCONTEXT.
                        dwFlags = (uint)(CRYPT_FLAGS.CRYPT_SILENT);
                        if (storeLocation == StoreLocation.LocalMachine)
                        {
                            dwFlags |= (uint)CRYPT_FLAGS.CRYPT_MACHINE_KEYSET;
                        }
                        if (NativeMethods.CryptAcquireContext(out hProv1, sName, CryptoProviderName,
                            CryptoProviderType, dwFlags))
                        {
                            try
                            {
                                // Unlike the byte-array overload, there is no catch here. An
                                // exception while reading one container propagates to the caller
                                // after the finally blocks release hProv1 and hProv.
                                if (matchPublicKey)
                                {
                                    // The exchange key is tried first, then the signature key. A
                                    // type whose export fails is skipped without tracing.
                                    foreach (uint Type in new uint[] { AT_KEYEXCHANGE, AT_SIGNATURE })
                                    {
                                        uint dwInfoLen = 0;
                                        if (NativeMethods.CryptExportPublicKeyInfo(hProv1, Type,
                                            PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, IntPtr.Zero, ref dwInfoLen))
                                        {
                                            IntPtr pPubKeyInfo = mm.Alloc(dwInfoLen);
                                            if (NativeMethods.CryptExportPublicKeyInfo(hProv1, Type,
                                                PKCS_7_ASN_ENCODING | X509_ASN_ENCODING, pPubKeyInfo, ref dwInfoLen))
                                            {
                                                var PubKey = (CERT_PUBLIC_KEY_INFO)Marshal.PtrToStructure(pPubKeyInfo, typeof(CERT_PUBLIC_KEY_INFO));
                                                Byte[] bKey = new Byte[PubKey.PublicKey.cbData];
                                                Marshal.Copy(PubKey.PublicKey.pbData, bKey, 0, (int)PubKey.PublicKey.cbData);
                                                if (CompareArrays(fp, bKey))
                                                {
                                                    return sName;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // dwDataLen is reset before each size query because the
                                    // previous call rewrote it.
                                    foreach (uint Type in new uint[] { PP_SIGNATURE_KEY_FP, PP_EXCHANGE_KEY_FP })
                                    {
                                        dwDataLen = 0;
                                        if (NativeMethods.CryptGetProvParam(hProv1, Type, IntPtr.Zero, ref dwDataLen, 0))
                                        {
                                            IntPtr dataPtr1 = mm.Alloc(dwDataLen);
                                            if (NativeMethods.CryptGetProvParam(hProv1, Type, dataPtr1, ref dwDataLen, 0))
                                            {
                                                byte[] fp1 = new byte[dwDataLen];
                                                Marshal.Copy(dataPtr1, fp1, 0, (int)dwDataLen);
                                                if (CompareArrays(fp, fp1))
                                                {
                                                    return sName;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                if (hProv1 != IntPtr.Zero)
                                {
                                    NativeMethods.CryptReleaseContext(hProv1, 0);
                                }
                            }
                        } // CryptAcquireContext(out hProv)
                    } // while
                }
            }
            finally
            {
                if (hProv != IntPtr.Zero)
                {
                    NativeMethods.CryptReleaseContext(hProv, 0);
                }
            }
            // null means no enumerated container matched the certificate's fingerprint or key.
            return null;
        }

        /// <summary>
        /// Получения имени контейнера по сертификату
        /// </summary>
        /// <param name="cert"> Сертификат </param>
        public string GetCertContainerName(X509Certificate2 cert)
        {
            // The certificate's CERT_KEY_PROV_INFO_PROP_ID property links it to a provider and a
            // container. A certificate without this property fails the size query, and the method
            // throws rather than returning null.
            using (MemoryManager mm = new MemoryManager())
            {
                uint dwDataLen = 0;
                if (!NativeMethods.CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID,
                    IntPtr.Zero, ref dwDataLen))
                {
                    throw new CryptoException("Ошибка при получении информации о сертификате",
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The second call, with a buffer of the reported size, fills in the
                // CRYPT_KEY_PROV_INFO.
                IntPtr pInfo = mm.Alloc(dwDataLen);
                if (!NativeMethods.CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID,
                    pInfo, ref dwDataLen))
                {
                    throw new CryptoException("Ошибка при получении информации о сертификате",
                        new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The structure is read from the buffer inside the using block, before mm is
                // disposed, and only its container name field is returned.
                return ((CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pInfo, typeof(CRYPT_KEY_PROV_INFO)))
                    .pwszContainerName;
            }
        }

        #endregion
    }
}
