/*
 * Decrypts a stream with a session key that arrives wrapped under a password. The password's UTF-8
 * bytes are hashed and a key is derived from the hash. For the GOST provider types that key's
 * algorithm is switched to the export algorithm. The derived key then unwraps the key blob passed
 * in key, and the IV is set on the imported key. The ciphertext is read in chunks of up to 1 MiB,
 * decrypted in place in unmanaged memory and written to plain, and the finally block releases each
 * native handle that was created, whether or not decryption succeeds.
 */
using System;
using System.Text;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        public void DecryptWithPassword(System.IO.Stream encrypted, System.IO.Stream plain, byte[] key, byte[] IV, string ExchangePassword)
        {
            // StartLogicalOperation pushes onto the trace correlation stack; the matching
            // StopLogicalOperation in finally pops it even when a step throws.
            System.Diagnostics.Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
            // Handles start at IntPtr.Zero so the finally block can tell which ones were actually
            // created before a failure.
            IntPtr hCryptProv = IntPtr.Zero, hHash = IntPtr.Zero, hKeyData = IntPtr.Zero, hKeyEncrypt = IntPtr.Zero;
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // Both streams are rewound when they can seek. A failed seek is ignored, and
                    // the stream is then used from its current position, as a non-seekable stream
                    // always is.
                    try { if (plain.CanSeek) plain.Seek(0, System.IO.SeekOrigin.Begin); }
                    catch { }
                    try { if (encrypted.CanSeek) encrypted.Seek(0, System.IO.SeekOrigin.Begin); }
                    catch { }

                    // Truncating leaves no bytes from an earlier, longer output in plain. A seekable
                    // stream that cannot change its length throws here.
                    if (plain.CanSeek) plain.SetLength(0);

                    // CRYPT_VERIFYCONTEXT opens the provider without a key container; the keys
                    // used here are derived or imported, so none is needed.
                    if (!NativeMethods.CryptAcquireContext(out hCryptProv, null, CryptoProviderName, CryptoProviderType, CRYPT_VERIFYCONTEXT))
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    if (!NativeMethods.CryptCreateHash(hCryptProv, HashAlgID, IntPtr.Zero, 0, out hHash))
                        throw new CryptoException("Не удалось создать хэш!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    // The password is hashed as UTF-8 bytes, so the side that wrapped the key must
                    // hash the same encoding for the derived key to match.
                    byte[] aPass = Encoding.UTF8.GetBytes(ExchangePassword);

                    IntPtr ptrData = mm.AllocData(aPass, 0, -1);
                    if (!NativeMethods.CryptHashData(hHash, ptrData, (uint)aPass.Length, 0))
                        throw new CryptoException("Не удалось вычислить хэш!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    // The managed copy of the password bytes is zeroed as soon as it has been
                    // hashed, so it does not linger until collection.
                    for (int i = 0; i < aPass.Length; i++) aPass[i] = 0;

                    // The derived key is used only as the key that unwraps the session key blob
                    // below, never to decrypt data directly.
                    if (!NativeMethods.CryptDeriveKey(hCryptProv, EncryptAlgID, hHash, CRYPT_EXPORTABLE, ref hKeyData))
                        throw new CryptoException("Не удалось создать сессионный ключ!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    // For the GOST provider types the derived key's algorithm is set to the export
                    // algorithm before import; other provider types use the key as derived.
                    if (CryptoProviderType == PROV_GOST_2001_DH)
                    {
                        IntPtr alg = mm.AllocData(CALG_PRO_EXPORT);

                        if (!NativeMethods.CryptSetKeyParam(hKeyData, KP_ALGID, alg, 0))
                            throw new CryptoException("Не удалось установить тип сессионного ключа!",
                                new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
                    }
                    else if (CryptoProviderType == PROV_GOST_2012 || CryptoProviderType == PROV_GOST_2012_Strong)
                    {
                        IntPtr alg = mm.AllocData(CALG_PRO12_EXPORT);

                        if (!NativeMethods.CryptSetKeyParam(hKeyData, KP_ALGID, alg, 0))
                            throw new CryptoException("Не удалось установить тип сессионного ключа!",
                                new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
                    }

                    // hKeyData is passed as the import key, so the blob in key is decrypted with
                    // the password-derived key; the blob must be in the provider's key blob
                    // format.
                    if (!NativeMethods.CryptImportKey(hCryptProv, mm.AllocData(key,0,-1), (uint)key.Length, hKeyData, 0, out hKeyEncrypt))
                        throw new CryptoException("Не удалось импортировать сессионный ключ!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    // The IV goes on the imported session key, not on the password key, and must
                    // be set before the first CryptDecrypt call.
                    if (!NativeMethods.CryptSetKeyParam(hKeyEncrypt, KP_IV, mm.AllocData(IV,0,-1), 0))
                        throw new CryptoException("Не удалось установить тип сессионного ключа!",
                            new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                    
                    // One managed buffer of 1024*1024 = 1048576 bytes and an unmanaged buffer of
                    // the same size are reused for every chunk.
                    byte[] aBuff = new byte[1024*1024];
                    IntPtr ptrBuff = mm.Alloc(aBuff.Length, false);
                    
                    int cbRead;
                    do
                    {
                        cbRead = encrypted.Read(aBuff, 0, aBuff.Length);
                        System.Runtime.InteropServices.Marshal.Copy(aBuff, 0, ptrBuff, cbRead);

                        uint len = (uint)cbRead;
                        // Final is true only when Read returns 0, so the last call carries zero
                        // bytes and lets the provider close the decryption; if each Read fills the
                        // buffer, a 2.5 MiB input gives calls of 1 MiB, 1 MiB, 0.5 MiB, then 0
                        // bytes with Final set.
                        if (!NativeMethods.CryptDecrypt(hKeyEncrypt, IntPtr.Zero, (cbRead == 0), 0, ptrBuff, ref len))
                            throw new CryptoException("Ошибка при расшифровке", new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));

                        // Only cbRead bytes are copied back, not the len returned by CryptDecrypt.
                        // The output length is therefore taken to equal the input length for every
                        // chunk.
                        System.Runtime.InteropServices.Marshal.Copy(ptrBuff, aBuff, 0, cbRead);

                        // On the final pass cbRead is 0, so nothing is written and the loop ends.
                        plain.Write(aBuff, 0, cbRead);
                    } while (cbRead > 0);
                }
            }
            finally
            {
                // Keys and hash go before the provider context they were made in.
                if (hKeyEncrypt != IntPtr.Zero) NativeMethods.CryptDestroyKey(hKeyEncrypt);
                if (hKeyData != IntPtr.Zero) NativeMethods.CryptDestroyKey(hKeyData);
                if (hHash != IntPtr.Zero) NativeMethods.CryptDestroyHash(hHash);
                if (hCryptProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hCryptProv, 0);
                writeStream = null;
                System.Diagnostics.Trace.CorrelationManager.StopLogicalOperation();
            }
        }
    }
}
