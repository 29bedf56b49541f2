/*
 * Encrypts and decrypts streams as CMS EnvelopedData through CryptoAPI message functions, passing
 * the data through in chunks. Both methods give CryptoAPI a CMSG_STREAM_INFO whose callback is
 * WriteStream, which writes to the shared writeStream field; each method sets that field before
 * output can arrive and clears it in its outer finally. Encrypt builds a recipient list from the
 * certificates' CERT_INFO and feeds plain into an encode message. Decrypt feeds input until the
 * header is parsed, unlocks the content key with the first recipient whose certificate and private
 * key work, then feeds the rest. Because writeStream is one field per instance, an instance runs
 * one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Writes plain into encrypted as a streamed CMS EnvelopedData for every certificate of
        /// sRcptCerts, with the first encryption algorithm of the current provider.
        /// </summary>
        public override void Encrypt(Stream plain, Stream encrypted, X509Certificate2[] sRcptCerts)
        {
            // Pushes an operation name onto the trace correlation stack so trace output during
            // encryption is tagged with it; the outer finally pops it even when an exception is
            // thrown.
            Trace.CorrelationManager.StartLogicalOperation("Шифрование");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // Both streams are rewound when they allow it; any seek failure is swallowed,
                    // so a stream that cannot seek is used from its current position.
                    try { if (plain.CanSeek) plain.Seek(0, SeekOrigin.Begin); }
                    catch { }
                    try { if (encrypted.CanSeek) encrypted.Seek(0, SeekOrigin.Begin); }
                    catch { }

                    // The provider check comes before truncation, so a missing provider leaves
                    // encrypted untouched; SetLength then removes old content that a shorter new
                    // message would otherwise leave behind.
                    if (CurrentProvider == null) throw new CryptoException("Не найден криптопровайдер!");
                    encrypted.SetLength(0);

                    // Both handles start at zero so the inner finally releases only what was
                    // actually obtained.
                    IntPtr hProv = IntPtr.Zero;
                    IntPtr hMsg = IntPtr.Zero;
                    try
                    {
                        // CRYPT_VERIFYCONTEXT gives a context without a key container: encrypting
                        // needs only the recipients' public keys, which come from their
                        // certificates.
                        if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, CRYPT_VERIFYCONTEXT))
                            throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));

                        // rgpRecipients: массив указателей на CERT_INFO сертификатов получателей
                        IntPtr rgpRecipients = mm.Alloc(IntPtr.Size * sRcptCerts.Length, false);
                        // Each X509Certificate2.Handle points to a native CERT_CONTEXT, and only
                        // its pCertInfo pointer is stored, at offset i * IntPtr.Size. With two
                        // recipients in a 64-bit process the array takes 16 bytes with entries at
                        // 0 and 8. The pointers refer to the certificates' own memory, so
                        // sRcptCerts must stay alive until the message is closed.
                        for (int i = 0; i < sRcptCerts.Length; i++)
                        {
                            CERT_CONTEXT context = (CERT_CONTEXT)Marshal.PtrToStructure(sRcptCerts[i].Handle, typeof(CERT_CONTEXT));
                            Marshal.WriteIntPtr(rgpRecipients, i * IntPtr.Size, context.pCertInfo);
                        }

                        // Content is encrypted with the first algorithm in the current provider's
                        // EncAlgs, whose order InstalledProviders sets. hCryptProv is the verify
                        // context acquired above, and cRecipients must equal the number of
                        // pointers written into rgpRecipients.
                        var envelopedInfo = new CMSG_ENVELOPED_ENCODE_INFO()
                        {
                            cbSize = (uint)Marshal.SizeOf(typeof(CMSG_ENVELOPED_ENCODE_INFO)),
                            hCryptProv = hProv,
                            ContentEncryptionAlgorithm = { pszObjId = CurrentProvider.EncAlgs.FirstOrDefault().pszOID },
                            pvEncryptionAuxInfo = IntPtr.Zero,
                            cRecipients = (uint)sRcptCerts.Length,
                            rgpRecipients = rgpRecipients,
                        };
                        // CryptMsgOpenToEncode takes the encode info by pointer, so the structure
                        // is placed in memory from mm; mm is disposed only after the inner finally
                        // has closed the message.
                        IntPtr pEnvelopedInfo = mm.AllocData(envelopedInfo);

                        // WriteStream пишет закодированное сообщение в encrypted по мере шифрования
                        writeStream = encrypted;
                        // CMSG_INDEFINITE_LENGTH lets the message use indefinite-length encoding,
                        // so the size of plain need not be known beforehand and output reaches
                        // WriteStream chunk by chunk.
                        var streamInfo = new CMSG_STREAM_INFO()
                        {
                            pfnStreamOutput = WriteStream,
                            cbContent = CMSG_INDEFINITE_LENGTH,
                        };
                        IntPtr pStreamInfo = mm.AllocData(streamInfo);

                        // Opens an enveloped message with a null inner content OID; a zero handle
                        // means failure, and the last Win32 error is wrapped in the exception.
                        hMsg = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MY_ENCODING_TYPE, 0, CMSG_ENVELOPED, pEnvelopedInfo, null, pStreamInfo);
                        if (hMsg == IntPtr.Zero)
                            throw new CryptoException("Ошибка при шифровании", new Win32Exception(Marshal.GetLastWin32Error()));

                        // The last update passes no data with fFinal set, which closes the message.
                        _MsgUpdate(mm, hMsg, plain, "Ошибка при шифровании");

                        // pfnStreamOutput holds a delegate that native code calls through a
                        // pointer; keeping streamInfo reachable until every update has finished
                        // stops the garbage collector from collecting that delegate while the
                        // message still writes output.
                        GC.KeepAlive(streamInfo);
                    }
                    finally
                    {
                        // The message is closed before the provider context is released, because
                        // the message was opened with that context.
                        if (hMsg != IntPtr.Zero)
                            NativeMethods.CryptMsgClose(hMsg);
                        if (hProv != IntPtr.Zero)
                            NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
            finally
            {
                // Clearing writeStream on every exit path keeps a later callback from writing into
                // this call's output stream.
                writeStream = null;
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Decodes the enveloped message of encrypted, decrypts it with the first recipient whose
        /// certificate and private key are available, and streams the content into plain.
        /// </summary>
        public override void Decrypt(Stream encrypted, Stream plain)
        {
            // Same trace pattern as Encrypt, under its own operation name.
            Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // Input is rewound when possible and the output emptied before anything is
                    // decoded, so plain ends up holding only this message's content.
                    try { if (encrypted.CanSeek) encrypted.Seek(0, SeekOrigin.Begin); }
                    catch { }
                    try { if (plain.CanSeek) plain.Seek(0, SeekOrigin.Begin); }
                    catch { }
                    plain.SetLength(0);

                    // Until a recipient is chosen writeStream stays null, so WriteStream drops any
                    // output, e.g. the content of a message that is not enveloped.
                    writeStream = null;
                    // Indefinite length here means the decoder expects no known content size;
                    // decoded content reaches WriteStream in chunks as input is fed.
                    var streamInfo = new CMSG_STREAM_INFO()
                    {
                        pfnStreamOutput = WriteStream,
                        cbContent = CMSG_INDEFINITE_LENGTH,
                    };
                    IntPtr pStreamInfo = mm.AllocData(streamInfo);

                    // Message type 0 lets CryptoAPI detect the type from the data, which is
                    // checked after the header. No provider or recipient is given at open time,
                    // because the recipient is chosen later.
                    IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(NativeMethods.MY_ENCODING_TYPE, 0, 0, IntPtr.Zero, IntPtr.Zero, pStreamInfo);
                    if (hMsg == IntPtr.Zero)
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    // The stores and the list of store-owned certificate contexts are declared
                    // outside try, so the finally can close and free whatever was opened before a
                    // failure.
                    X509Store store = null;
                    X509Store machineStore = null;
                    var storeCerts = new List<IntPtr>();
                    try
                    {
                        // One managed buffer and one native buffer of the same size are reused for
                        // every chunk; each chunk is copied to native memory before
                        // CryptMsgUpdate.
                        byte[] buffer = new byte[BufferSize];
                        IntPtr pBuffer = mm.Alloc(buffer.Length, false);
                        int readed;
                        uint buffSize;

                        // заголовок: подаём данные, пока не станет доступен алгоритм шифрования
                        do
                        {
                            // Chunks are fed until the size query for
                            // CMSG_ENVELOPE_ALGORITHM_PARAM succeeds, meaning the header is
                            // decoded that far, or until Read returns 0. A zero read is passed
                            // with fFinal true, so a message shorter than one chunk can already be
                            // finished here; readed then stays 0 and the remaining-data loop below
                            // does not run.
                            readed = encrypted.Read(buffer, 0, buffer.Length);
                            Marshal.Copy(buffer, 0, pBuffer, readed);
                            if (!NativeMethods.CryptMsgUpdate(hMsg, pBuffer, (uint)readed, readed == 0))
                                throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));
                            // With a null pointer the loop condition is a size query, and that
                            // query overwrites buffSize, so it is reset to 0 on every pass.
                            buffSize = 0;
                        }
                        while (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref buffSize) && readed != 0);

                        // Message type and recipient count are single DWORDs, so one 4-byte native
                        // buffer is reused, and its size is reset before each query because the
                        // previous call may have changed it.
                        buffSize = 4;
                        IntPtr pDword = mm.Alloc(buffSize, false);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_TYPE_PARAM, 0, pDword, ref buffSize))
                            throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));
                        // A message that is not enveloped is rejected here. Any content it
                        // produced so far went to WriteStream while writeStream was null and was
                        // dropped.
                        if (Marshal.ReadInt32(pDword) != (int)CMSG_ENVELOPED) throw new CryptoException("Файл не зашифрован");

                        buffSize = 4;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_RECIPIENT_COUNT_PARAM, 0, pDword, ref buffSize))
                            throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));
                        int nRecipients = Marshal.ReadInt32(pDword);
                        // Zero recipients cannot be decrypted with any key, so this fails before
                        // any certificate store is opened.
                        if (nRecipients == 0) throw new CryptoException("Сообщение зашифровано без получателей!");

                        // поиск сертификата
                        store = new X509Store(StoreName.My, storeLocation);
                        store.Open(OpenFlags.ReadOnly);
                        if (storeLocation == StoreLocation.CurrentUser)
                        {
                            machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                            machineStore.Open(OpenFlags.ReadOnly);
                        }

                        // The decrypt control may already output the buffered content.
                        writeStream = plain;

                        // strErrors gathers one line for each recipient that fails and becomes the
                        // exception message only if none succeeds; a failure for one recipient
                        // does not stop the search.
                        string strErrors = "";
                        bool bDecrypted = false;
                        // Recipients are tried in message order, and the loop ends after the first
                        // successful key decryption.
                        for (int nRecipientIndex = 0; nRecipientIndex < nRecipients && !bDecrypted; nRecipientIndex++)
                        {
                            // Two-call pattern: the first call, with a null buffer, returns the
                            // size in buffSize, and the second fills a buffer of that size.
                            buffSize = 0;
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)nRecipientIndex, IntPtr.Zero, ref buffSize))
                            {
                                var err = new Win32Exception(Marshal.GetLastWin32Error());
                                strErrors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
                                continue;
                            }
                            IntPtr pRecipientInfo = mm.Alloc(buffSize, true);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)nRecipientIndex, pRecipientInfo, ref buffSize))
                            {
                                var err = new Win32Exception(Marshal.GetLastWin32Error());
                                strErrors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
                                continue;
                            }

                            var recipInfo = (CMSG_CMS_RECIPIENT_INFO)Marshal.PtrToStructure(pRecipientInfo, typeof(CMSG_CMS_RECIPIENT_INFO));
                            // Only key transport recipients are handled; any other kind is
                            // recorded as unsupported and skipped.
                            if (recipInfo.dwRecipientChoice != CMSG_KEY_TRANS_RECIPIENT)
                            {
                                strErrors += string.Format("Неподдерживаемая информация о получателе #{0}\n", nRecipientIndex);
                                continue;
                            }
                            var recip = (CMSG_KEY_TRANS_RECIPIENT_INFO)Marshal.PtrToStructure(recipInfo.pRecipientInfo, typeof(CMSG_KEY_TRANS_RECIPIENT_INFO));
                            // The recipient must be identified by issuer and serial number,
                            // because the store lookup below matches on those two fields; any
                            // other identifier choice is recorded and skipped.
                            if (recip.RecipientId.dwIdChoice != CERT_ID_ISSUER_SERIAL_NUMBER)
                            {
                                strErrors += string.Format("Неподдерживаемая информация о получателе #{0}\n", nRecipientIndex);
                                continue;
                            }

                            // CryptoAPI keeps serial numbers least significant byte first, while
                            // X509Certificate.SerialNumber is a big-endian hex string, so each
                            // byte is prepended. The blob {0x34, 0x12} becomes "1234".
                            var serialNumberBlob = new byte[recip.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData];
                            Marshal.Copy(recip.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData, serialNumberBlob, 0, serialNumberBlob.Length);
                            // little-endian blob -> X509Certificate.SerialNumber form
                            string recipientSerialNumber = "";
                            foreach (var b in serialNumberBlob) recipientSerialNumber = b.ToString("X2") + recipientSerialNumber;

                            IntPtr pCert = IntPtr.Zero;
                            bool bSelfCert = false;
                            // If the cert field matches this recipient (compared ignoring case,
                            // since hex digits may come in either case), its handle is used
                            // directly and bSelfCert enables the container password below. That
                            // context belongs to cert, so it is not added to storeCerts.
                            if (cert != null && string.Compare(cert.SerialNumber, recipientSerialNumber, true) == 0)
                            {
                                pCert = cert.Handle;
                                bSelfCert = true;
                            }
                            else
                            {
                                // A CERT_INFO with only SerialNumber and Issuer filled in is
                                // enough for CertGetSubjectCertificateFromStore, which matches a
                                // certificate by those two fields; both blobs still point into the
                                // recipient info buffer.
                                var certInfo = new CERT_INFO()
                                {
                                    SerialNumber = recip.RecipientId.Value.IssuerSerialNumber.SerialNumber,
                                    Issuer = recip.RecipientId.Value.IssuerSerialNumber.Issuer
                                };
                                IntPtr pCertInfo = mm.AllocData(certInfo);

                                // The primary store is searched first. The machine store is
                                // searched only when it exists and the first search found nothing;
                                // the reported error is the last Win32 error after the lookups.
                                pCert = NativeMethods.CertGetSubjectCertificateFromStore(store.StoreHandle, NativeMethods.MY_ENCODING_TYPE, pCertInfo);
                                if (pCert == IntPtr.Zero && machineStore != null)
                                    pCert = NativeMethods.CertGetSubjectCertificateFromStore(machineStore.StoreHandle, NativeMethods.MY_ENCODING_TYPE, pCertInfo);
                                if (pCert == IntPtr.Zero)
                                {
                                    var err = new Win32Exception(Marshal.GetLastWin32Error());
                                    strErrors += string.Format("Сертификата ключа '{0}' нет в хранилище My: {1}\n", recipientSerialNumber, err.Message);
                                    continue;
                                }
                                // Contexts returned by a store belong to this method and are freed
                                // in the finally.
                                storeCerts.Add(pCert);
                            }

                            IntPtr hProv = IntPtr.Zero;
                            uint keySpec = 0;
                            bool bCallerFree = false;
                            // With the cache flag, the provider handle stays attached to the
                            // certificate context, so this loop does not release hProv. The
                            // compare flag makes the call check the certificate's public key
                            // against the private key. In Silent mode a flag is added so the
                            // provider fails instead of prompting.
                            uint flags = CRYPT_ACQUIRE_CACHE_FLAG | CRYPT_ACQUIRE_COMPARE_KEY_FLAG;
                            if (Silent) flags |= CRYPT_ACQUIRE_SILENT_FLAG;
                            if (!NativeMethods.CryptAcquireCertificatePrivateKey(pCert, flags, IntPtr.Zero, ref hProv, ref keySpec, ref bCallerFree))
                            {
                                var err = new Win32Exception(Marshal.GetLastWin32Error());
                                strErrors += string.Format("Не удалось получить закрытый ключ сертификата {0}: {1}\n", recipientSerialNumber, err.Message);
                                continue;
                            }

                            // The stored container password is applied only to the cert field's
                            // own certificate, as both the key exchange and the signature PIN. A
                            // failure here throws and ends the whole decryption instead of moving
                            // on to the next recipient. The password copy in native memory is
                            // freed right after use either way.
                            if (bSelfCert && _ContPass != null)
                            {
                                IntPtr passwd = mm.AllocData(_ContPass);
                                try
                                {
                                    if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_KEYEXCHANGE_PIN, passwd, 0))
                                        throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                    if (!NativeMethods.CryptSetProvParam(hProv, NativeMethods.PP_SIGNATURE_PIN, passwd, 0))
                                        throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                finally
                                {
                                    mm.Free(passwd);
                                }
                            }

                            // pKeyTrans points into the pRecipientInfo buffer read above, and
                            // dwRecipientIndex must be the same index that info was read with.
                            var decryptPara = new CMSG_CTRL_KEY_TRANS_DECRYPT_PARA()
                            {
                                cbSize = (uint)Marshal.SizeOf(typeof(CMSG_CTRL_KEY_TRANS_DECRYPT_PARA)),
                                hCryptProv = hProv,
                                dwKeySpec = keySpec,
                                pKeyTrans = recipInfo.pRecipientInfo,
                                dwRecipientIndex = (uint)nRecipientIndex
                            };
                            // On success the content encryption key is unlocked and the message
                            // starts decrypting. Content already buffered may be written to plain
                            // at once, which is why writeStream was set before the loop.
                            if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_KEY_TRANS_DECRYPT, mm.AllocData(decryptPara)))
                            {
                                var err = new Win32Exception(Marshal.GetLastWin32Error());
                                strErrors += string.Format("Не удалось расшифровать ключ получателя {0}: {1}\n", recipientSerialNumber, err.Message);
                                continue;
                            }
                            bDecrypted = true;
                        }
                        // If no recipient worked, the collected reasons, one per line, become the
                        // error.
                        if (!bDecrypted) throw new CryptoException(strErrors);

                        // остаток сообщения; последний вызов без данных завершает его
                        while (readed > 0)
                        {
                            // Feeds the rest of the input. The read that returns 0 is passed with
                            // fFinal true and ends the loop.
                            readed = encrypted.Read(buffer, 0, buffer.Length);
                            Marshal.Copy(buffer, 0, pBuffer, readed);
                            if (!NativeMethods.CryptMsgUpdate(hMsg, pBuffer, (uint)readed, readed == 0))
                                throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));
                        }

                        // Keeps the callback delegate reachable until the last update, as in
                        // Encrypt.
                        GC.KeepAlive(streamInfo);
                    }
                    finally
                    {
                        // The message is closed first, then the store-owned contexts are freed,
                        // then the stores are closed, the machine store before the primary one.
                        NativeMethods.CryptMsgClose(hMsg);
                        foreach (IntPtr pStoreCert in storeCerts)
                            NativeMethods.CertFreeCertificateContext(pStoreCert);
                        if (machineStore != null) machineStore.Close();
                        if (store != null) store.Close();
                    }
                }
            }
            finally
            {
                writeStream = null;
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }
    }
}
