/*
 * Decrypts CMS enveloped messages read from a stream, in two steps that can be used together.
 * DecryptKey feeds the message header to the CryptoAPI streaming decoder and checks that the
 * message is enveloped with at least one recipient. It then tries to unwrap each recipient's
 * encrypted key with the private keys on a PKCS#11 token and returns the first unwrapped key as a
 * session object. The two DecryptWithKey overloads decode the header again to get the content IV
 * from the envelope algorithm parameters. They then step through the content's ASN.1 headers
 * themselves and decrypt the ciphertext, either with a CryptoAPI key imported from a
 * password-protected blob or with a PKCS#11 session key. Each method rewinds seekable input,
 * resets the shared writeStream field and pops its logical trace operation in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using System.Diagnostics;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Returns a non-token GOST 28147 secret key in the session, unwrapped from the first
        /// recipient whose encrypted key one of the token's private keys can unwrap. Only the
        /// message header is read, so the handle can be passed to the session-based DecryptWithKey
        /// overload. If no recipient succeeds, it throws one CryptoException whose message lists
        /// every failure collected along the way.
        /// </summary>
        public IObjectHandle DecryptKey(ISession session, Stream encrypted)
        {
            // Pushes a logical operation onto the trace correlation stack; the matching pop is in
            // finally, so the stack stays balanced even when an exception is thrown.
            System.Diagnostics.Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
            IntPtr hMsg = IntPtr.Zero;
            try
            {
                // Native buffers for the decoder come from mm, which the using block disposes on
                // every exit, including early throws.
                using (MemoryManager mm = new MemoryManager())
                {
                    // Rewinding is best effort: any error is swallowed, and a non-seekable stream
                    // is decoded from its current position.
                    try
                    {
                        if (encrypted.CanSeek)
                            encrypted.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    CMSG_STREAM_INFO streamInfo = new CMSG_STREAM_INFO();
                    // writeStream is an instance field shared with the WriteStream callback and
                    // the other methods of this class, so it is reset here and again in finally.
                    writeStream = null;
                    streamInfo.pfnStreamOutput = WriteStream;
                    // The content length is not known in advance, so the streaming decoder is told
                    // to expect indefinite-length content.
                    streamInfo.cbContent = CMSG_INDEFINITE_LENGTH;
                    IntPtr pvArg = mm.AllocData(streamInfo);

                    // Message type 0 lets the decoder take the type from the data; pvArg carries
                    // the stream info, which puts the decoder in streaming mode.
                    hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, pvArg);
                    if (hMsg == IntPtr.Zero)
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    // Input is fed in chunks of 1 MiB (1,048,576 bytes); if the whole header lies
                    // within the first chunk, a single update is enough.
                    byte[] buffer = new byte[1024 * 1024];
                    IntPtr pInput = mm.Alloc(buffer.Length, false);

                    int readed;
                    do
                    {
                        readed = encrypted.Read(buffer, 0, buffer.Length);
                        Marshal.Copy(buffer, 0, pInput, readed);
                        // The final flag is true only on the zero-byte read at end of input, so
                        // the decoder is closed off exactly once.
                        if (!NativeMethods.CryptMsgUpdate(hMsg, pInput, (uint)readed, readed == 0))
                            throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                        uint pcbData2 = 0;
                        // Stops as soon as CMSG_ENVELOPE_ALGORITHM_PARAM is available, because by
                        // then the header has been decoded. It also stops at end of input, so an
                        // empty or truncated stream leaves the loop and the later checks report
                        // the failure.
                        if (NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref pcbData2) || readed == 0)
                            break;

                    } while (true);

                    // CMSG_TYPE_PARAM and CMSG_RECIPIENT_COUNT_PARAM are each a 32-bit value, so
                    // one 4-byte buffer serves both queries.
                    uint pcbData = (uint)Marshal.SizeOf(typeof(uint));
                    IntPtr data = mm.Alloc(pcbData);

                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_TYPE_PARAM, 0, data, ref pcbData))
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    int messageType = Marshal.ReadInt32(data);
                    // Only enveloped messages are accepted; signed or data messages are rejected
                    // here before any key lookup.
                    if (messageType != CMSG_ENVELOPED)
                        throw new CryptoException("Файл не зашифрован");

                    // Получение информации о получателях
                    pcbData = (uint)Marshal.SizeOf(typeof(uint));
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, data, ref pcbData))
                        throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));

                    int recipientCount = Marshal.ReadInt32(data);
                    if (recipientCount == 0)
                        throw new CryptoException("Сообщение зашифровано без получателей!");

                    // The search covers all private-key objects stored on the token. It runs once,
                    // and the same handle list is reused for every recipient.
                    List<IObjectAttribute> templateKeys = new List<IObjectAttribute>()
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
                    };
                    var keyHandles = session.FindAllObjects(templateKeys);
                    // Collects one line per failed recipient or key, and becomes the message of
                    // the exception at the end.
                    string errors = "";

                    for (int i = 0; i < recipientCount; i++)
                    {
                        // The standard CryptoAPI two-call pattern: a null buffer first returns the
                        // size needed, and the second call fills a buffer of that size.
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                        {
                            Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
                            errors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", i, exception.Message);
                            continue;
                        }
                        IntPtr pRecipient = mm.Alloc(pcbData, true);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)i, pRecipient, ref pcbData))
                        {
                            Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
                            errors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", i, exception.Message);
                            continue;
                        }

                        CMSG_CMS_RECIPIENT_INFO recipient = (CMSG_CMS_RECIPIENT_INFO)Marshal.PtrToStructure(pRecipient, typeof(CMSG_CMS_RECIPIENT_INFO));
                        // Only recipient choice 1 is handled, because its info is then read as
                        // key-transport recipient info; any other choice is recorded and skipped.
                        if (recipient.dwRecipientChoice != 1)
                        {
                            Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
                            errors += string.Format("Неподдерживаемая информация о получателе #{0}: {1}\n", i, exception.Message);
                            continue;
                        }
                        CMSG_KEY_TRANS_RECIPIENT_INFO trans = (CMSG_KEY_TRANS_RECIPIENT_INFO)Marshal.PtrToStructure(recipient.pRecipientInfo, typeof(CMSG_KEY_TRANS_RECIPIENT_INFO));
                        // Only recipient id choice 1 is accepted; other identifier forms are
                        // recorded as unsupported.
                        if (trans.RecipientId.dwIdChoice != 1)
                        {
                            Win32Exception exception = new Win32Exception(Marshal.GetLastWin32Error());
                            errors += string.Format("Неподдерживаемая информация о получателе #{0}: {1}\n", i, exception.Message);
                            continue;
                        }
                        // The encrypted key bytes are copied into managed memory; this whole array
                        // is what UnwrapKey receives.
                        byte[] encryptedKey = new byte[trans.EncryptedKey.cbData];
                        Marshal.Copy(trans.EncryptedKey.pbData, encryptedKey, 0, encryptedKey.Length);
                        using (MemoryStream memEncrypted = new MemoryStream(encryptedKey))
                        {
                            ASN1.Types.Base val = ASN1.Types.Base.NewClass(null, encryptedKey[0]);
                            val.Load(memEncrypted, true, int.MaxValue, int.MaxValue);

                            val.m_aChilds[1].m_aChilds[1].m_aChilds[1].m_aByteValue.RemoveRange(0, 3);
                            byte[] SID = val.m_aChilds[1].m_aChilds[1].m_aChilds[0].m_aChilds[1].m_aRaw.ToArray();
                            byte[] enc = val.m_aChilds[0].m_aChilds[0].m_aByteValue.ToArray();
                            byte[] mac = val.m_aChilds[1].m_aChilds[2].m_aByteValue.ToArray();
                            byte[] ukm = val.m_aChilds[0].m_aChilds[1].m_aByteValue.ToArray();
                            byte[] vko = val.m_aChilds[1].m_aChilds[0].m_aRaw.ToArray();

                            byte[] unwrappedKey = new byte[enc.Length + ukm.Length];
                            Array.Copy(enc, 0, unwrappedKey, 0, enc.Length);
                            Array.Copy(ukm, 0, unwrappedKey, enc.Length, ukm.Length);

                            // Each private key is tried in turn, and the first successful unwrap
                            // returns at once. A failure is recorded with the key's object id and
                            // the next key is tried.
                            foreach (IObjectHandle keyHandle in keyHandles)
                            {
                                try
                                {
                                    List<IObjectAttribute> keyTemplate = new List<IObjectAttribute>();
                                    // The template asks for a session-only secret key that is
                                    // extractable, not sensitive, modifiable and usable to encrypt
                                    // and decrypt, so the caller can both use it and read it back.
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_SECRET_KEY));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOST28147));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_GOST28147_PARAMS, new byte[] { 0x06, 0x07, 42, 0x85, 0x03, 0x02, 0x02, 0x1F, 0x01 }));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, false));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, true));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_EXTRACTABLE, true));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SENSITIVE, false));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ENCRYPT, true));
                                    keyTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_DECRYPT, true));

                                    // The wrap mechanism takes its parameters from the current
                                    // private key's object id. Returning here still runs finally,
                                    // so the message handle is closed.
                                    return session.UnwrapKey(session.Factories.MechanismFactory.Create(CKM.CKM_GOSTR3410_KEY_WRAP, session.Factories.MechanismParamsFactory.CreateCkGostR3410KeyWrapParams(null, null, keyHandle.ObjectId)), keyHandle, encryptedKey, keyTemplate);
                                }
                                catch (Exception e)
                                {
                                    errors += string.Format("Расшифровка ключом #{0}: {1}\n", keyHandle.ObjectId, e.Message);
                                    continue;
                                }
                            }
                            // Reached when no private key unwraps this recipient's key, including
                            // when the token holds no private keys at all.
                            errors += string.Format("Не удалось расшифровать ключ получателя #{0}\n", i);
                        }
                    }
                    // Reached only when no recipient produced a key; the exception carries every
                    // collected error line.
                    throw new CryptoException(errors, new Win32Exception(Marshal.GetLastWin32Error()));
                }
            } finally
            {
                // The message is closed on every path, also when a key is returned.
                if (hMsg != IntPtr.Zero) NativeMethods.CryptMsgClose(hMsg);
                writeStream = null;
                System.Diagnostics.Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Decrypts the message content into plain with CryptoAPI. The content key is imported from
        /// the key blob, which is unwrapped with a key derived from the hash of ExchangePassword.
        /// The CMS decoder reads only the header; the ciphertext is read from the encrypted stream
        /// and decrypted here.
        /// </summary>
        public void DecryptWithKey(Stream encrypted, Stream plain, byte[] key, string ExchangePassword)
        {
            System.Diagnostics.Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
            // Every native handle starts as zero so that finally releases only the handles that
            // were actually created.
            IntPtr hMsg = IntPtr.Zero, hProv = IntPtr.Zero, hHash = IntPtr.Zero, hSessionKey = IntPtr.Zero, hNotProtectedKey = IntPtr.Zero;
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    try
                    {
                        if (plain.CanSeek)
                            plain.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    try
                    {
                        if (encrypted.CanSeek)
                            encrypted.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    // Truncating plain keeps bytes from any earlier, longer content from remaining
                    // after the new output.
                    if (plain.CanSeek) plain.SetLength(0);

                    CMSG_STREAM_INFO streamInfo = new CMSG_STREAM_INFO();
                    // No output callback is registered, because this decoder is used only to parse
                    // the header, never to produce plaintext.
                    streamInfo.pfnStreamOutput = null;
                    streamInfo.cbContent = CMSG_INDEFINITE_LENGTH;
                    IntPtr pvArg = mm.AllocData(streamInfo);

                    hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, pvArg);
                    if (hMsg == IntPtr.Zero)
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    byte[] encryptedKeyAlgorithmParam = null;

                    byte[] messageBuffer = new byte[1]; // Маленький буфер - от нежелательной расшифровки всего потока.
                    IntPtr pInput = mm.Alloc(messageBuffer.Length, false);

                    int readed;
                    // Bytes are fed one at a time until the envelope algorithm parameters can be
                    // read, so the stream stops right after the header. It also stops at end of
                    // input.
                    do
                    {
                        readed = encrypted.Read(messageBuffer, 0, messageBuffer.Length);
                        Marshal.Copy(messageBuffer, 0, pInput, readed);
                        if (!NativeMethods.CryptMsgUpdate(hMsg, pInput, (uint)readed, readed == 0))
                            throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                        uint pcbData = 0;
                        if (NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref pcbData))
                        {
                            // The parameter size from the first query sizes the buffer for the
                            // second query.
                            IntPtr pEnvelopeAlgorithm = mm.Alloc(pcbData, true);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, pEnvelopeAlgorithm, ref pcbData))
                                throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                            CRYPT_ALGORITHM_IDENTIFIER envelopeAlgorithm = (CRYPT_ALGORITHM_IDENTIFIER)Marshal.PtrToStructure(pEnvelopeAlgorithm, typeof(CRYPT_ALGORITHM_IDENTIFIER));
                            byte[] encryptedParam = new byte[envelopeAlgorithm.Parameters.cbData];
                            Marshal.Copy(envelopeAlgorithm.Parameters.pbData, encryptedParam, 0, encryptedParam.Length);
                            using (MemoryStream memEncrypted = new MemoryStream(encryptedParam))
                            {
                                ASN1.Types.Base val = ASN1.Types.Base.NewClass(null, encryptedParam[0]);
                                val.Load(memEncrypted, true, int.MaxValue, int.MaxValue);
                                // The first child of the parsed parameters is kept as the content
                                // IV and is later set as KP_IV on the content key.
                                encryptedKeyAlgorithmParam = val.m_aChilds[0].m_aByteValue.ToArray();
                                // Breaking inside the using block still disposes the memory
                                // stream; the input position stays just past the last byte fed to
                                // the decoder.
                                break;
                            }
                        }
                    } while (readed != 0);

                    uint inputLength = (uint)Marshal.SizeOf(typeof(uint));
                    IntPtr intData = mm.Alloc(inputLength);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_TYPE_PARAM, 0, intData, ref inputLength))
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    if (Marshal.ReadInt32(intData) != CMSG_ENVELOPED)
                        throw new CryptoException("Файл не зашифрован");

                    inputLength = (uint)Marshal.SizeOf(typeof(uint));
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, intData, ref inputLength))
                        throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));

                    if (Marshal.ReadInt32(intData) == 0)
                        throw new CryptoException("Сообщение зашифровано без получателей!");

                    if (!NativeMethods.CryptAcquireContext(out hProv, null, CryptoProviderName, CryptoProviderType, CRYPT_VERIFYCONTEXT))
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));

                    if (!NativeMethods.CryptCreateHash(hProv, HashAlgID, IntPtr.Zero, 0, out hHash))
                        throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                    // The password is hashed as UTF-8 bytes, and the managed copy is then
                    // overwritten with zeros.
                    byte[] pbin = Encoding.UTF8.GetBytes(ExchangePassword);
                    IntPtr pPassword = mm.AllocData(pbin);
                    if (!NativeMethods.CryptHashData(hHash, pPassword, (uint)pbin.Length, 0))
                        throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                    for (int i = 0; i < pbin.Length; i++)
                    {
                        pbin[i] = 0;
                    }

                    // The key derived from the password hash is not used on the content. It only
                    // serves as the decryption key for importing the key blob below.
                    if (!NativeMethods.CryptDeriveKey(hProv, EncryptAlgID, hHash, CRYPT_EXPORTABLE, ref hSessionKey))
                        throw new CryptoException("Не удалось создать сессионный ключ!", new Win32Exception(Marshal.GetLastWin32Error()));

                    // The derived key's algorithm is switched to the export algorithm matching the
                    // provider type; for other provider types it is left as derived.
                    if (CryptoProviderType == PROV_GOST_2001_DH)
                    {
                        IntPtr pbdata = mm.AllocData(CALG_PRO_EXPORT);
                        if (!NativeMethods.CryptSetKeyParam(hSessionKey, KP_ALGID, pbdata, 0))
                            throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                    } else if (CryptoProviderType == PROV_GOST_2012 || CryptoProviderType == PROV_GOST_2012_Strong)
                    {
                        IntPtr pbdata = mm.AllocData(CALG_PRO12_EXPORT);
                        if (!NativeMethods.CryptSetKeyParam(hSessionKey, KP_ALGID, pbdata, 0))
                            throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    // The blob in key is decrypted with hSessionKey during import, which gives the
                    // content key in hNotProtectedKey.
                    if (!NativeMethods.CryptImportKey(hProv, mm.AllocData(key), (uint)key.Length, hSessionKey, 0, out hNotProtectedKey))
                        throw new CryptoException("Не удалось импортировать сессионный ключ!", new Win32Exception(Marshal.GetLastWin32Error()));

                    // KP_IV is set to the IV taken from the envelope algorithm
                    // parameters. Without it, decryption would start from the wrong state.
                    if (!NativeMethods.CryptSetKeyParam(hNotProtectedKey, KP_IV, mm.AllocData(encryptedKeyAlgorithmParam), 0))
                        throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));

                    byte[] encryptedContentBuffer = new byte[1024 * 1024];
                    IntPtr pData = mm.Alloc(encryptedContentBuffer.Length, false);

                    byte test;
                    int totalLen, pos;

                    // Each ParseTypeAndSize and Seek pair moves the stream past one tag-and-length
                    // header by the offset pos it reports; two headers are skipped to reach the
                    // first content bytes. Seek is called without checking CanSeek, so a
                    // non-seekable stream throws here.
                    ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                    encrypted.Seek(pos, SeekOrigin.Current);
                    ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                    encrypted.Seek(pos, SeekOrigin.Current);

                    do
                    {
                        // A negative totalLen makes the loop read full buffers with no length
                        // limit. Otherwise reads are capped at the bytes left in the current
                        // segment. Example: with 2,621,440 bytes left, reads return 1,048,576,
                        // then 1,048,576, then 524,288, leaving 0.
                        if (totalLen < 0)
                        {
                            readed = encrypted.Read(encryptedContentBuffer, 0, encryptedContentBuffer.Length);
                        }
                        else
                        {
                            readed = encrypted.Read(encryptedContentBuffer, 0, Math.Min(totalLen, encryptedContentBuffer.Length));
                            totalLen -= readed;
                        }
                        Marshal.Copy(encryptedContentBuffer, 0, pData, readed);
                        uint cur = (uint)readed;
                        // Each chunk is decrypted in place in the native buffer. The final flag is
                        // set only on the zero-byte read that ends the loop.
                        if (!NativeMethods.CryptDecrypt(hNotProtectedKey, IntPtr.Zero, readed == 0, 0, pData, ref cur))
                            throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));
                        // The decrypted bytes are copied back over the managed buffer and written
                        // to plain in the same order they were read.
                        Marshal.Copy(pData, encryptedContentBuffer, 0, readed);

                        plain.Write(encryptedContentBuffer, 0, readed);

                        // When a length-limited segment is used up, the next header is parsed, so
                        // content split into several segments is read one after another.
                        if (totalLen == 0)
                        {
                            ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                            encrypted.Seek(pos, SeekOrigin.Current);
                        }
                    } while (readed > 0);

                    // Returning here still runs finally, which destroys the keys and hash and
                    // releases the provider and message handles.
                    return;
                }
            } finally
            {
                // Keys and hash go before the provider context they were made in.
                if (hNotProtectedKey != IntPtr.Zero) NativeMethods.CryptDestroyKey(hNotProtectedKey);
                if (hSessionKey != IntPtr.Zero) NativeMethods.CryptDestroyKey(hSessionKey);
                if (hHash != IntPtr.Zero) NativeMethods.CryptDestroyHash(hHash);
                if (hProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hProv, 0);
                if (hMsg != IntPtr.Zero) NativeMethods.CryptMsgClose(hMsg);
                writeStream = null;
                System.Diagnostics.Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Decrypts the message content into plain with a PKCS#11 session key, for example the one
        /// returned by DecryptKey. The header is parsed as in the password overload to get the IV.
        /// The ciphertext is then gathered and decrypted in a single session call.
        /// </summary>
        public void DecryptWithKey(ISession session, Stream encrypted, Stream plain, IObjectHandle sessionKey)
        {
            System.Diagnostics.Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
            IntPtr hMsg = IntPtr.Zero;
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    try
                    {
                        if (plain.CanSeek)
                            plain.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    try
                    {
                        if (encrypted.CanSeek)
                            encrypted.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    if (plain.CanSeek) plain.SetLength(0);
                    CMSG_STREAM_INFO streamInfo = new CMSG_STREAM_INFO();
                    streamInfo.pfnStreamOutput = null;
                    streamInfo.cbContent = CMSG_INDEFINITE_LENGTH;
                    IntPtr pvArg = mm.AllocData(streamInfo);

                    hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, 0, 0, IntPtr.Zero, IntPtr.Zero, pvArg);
                    if (hMsg == IntPtr.Zero)
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    byte[] encryptedKeyAlgorithmParam = null;

                    byte[] messageBuffer = new byte[1]; // Маленький буфер - от нежелательной расшифровки всего потока.
                    IntPtr pInput = mm.Alloc(messageBuffer.Length, false);

                    int readed;
                    do
                    {
                        readed = encrypted.Read(messageBuffer, 0, messageBuffer.Length);
                        Marshal.Copy(messageBuffer, 0, pInput, readed);
                        if (!NativeMethods.CryptMsgUpdate(hMsg, pInput, (uint)readed, readed == 0))
                            throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                        uint pcbData = 0;
                        // As in the password overload, the first child of the envelope algorithm
                        // parameters becomes the IV, here given to the GOST 28147 mechanism.
                        if (NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref pcbData))
                        {
                            IntPtr pEnvelopeAlgorithm = mm.Alloc(pcbData, true);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENVELOPE_ALGORITHM_PARAM, 0, pEnvelopeAlgorithm, ref pcbData))
                                throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                            CRYPT_ALGORITHM_IDENTIFIER envelopeAlgorithm = (CRYPT_ALGORITHM_IDENTIFIER)Marshal.PtrToStructure(pEnvelopeAlgorithm, typeof(CRYPT_ALGORITHM_IDENTIFIER));
                            byte[] encryptedParam = new byte[envelopeAlgorithm.Parameters.cbData];
                            Marshal.Copy(envelopeAlgorithm.Parameters.pbData, encryptedParam, 0, encryptedParam.Length);
                            using (MemoryStream memEncrypted = new MemoryStream(encryptedParam))
                            {
                                ASN1.Types.Base val = ASN1.Types.Base.NewClass(null, encryptedParam[0]);
                                val.Load(memEncrypted, true, int.MaxValue, int.MaxValue);
                                encryptedKeyAlgorithmParam = val.m_aChilds[0].m_aByteValue.ToArray();
                                break;
                            }
                        }
                    } while (readed != 0);


                    uint inputLength = (uint)Marshal.SizeOf(typeof(uint));
                    IntPtr intData = mm.Alloc(inputLength);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_TYPE_PARAM, 0, intData, ref inputLength))
                        throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

                    if (Marshal.ReadInt32(intData) != CMSG_ENVELOPED)
                        throw new CryptoException("Файл не зашифрован");

                    inputLength = (uint)Marshal.SizeOf(typeof(uint));
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_RECIPIENT_COUNT_PARAM, 0, intData, ref inputLength))
                        throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));

                    if (Marshal.ReadInt32(intData) == 0)
                        throw new CryptoException("Сообщение зашифровано без получателей!");

                    // The ciphertext is collected in a temporary file opened with DeleteOnClose,
                    // so the file is removed when the using block disposes it.
                    using (FileStream content = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024, FileOptions.DeleteOnClose))
                    {
                        byte[] encryptedContentBuffer = new byte[1024 * 1024];

                        byte test;
                        int totalLen, pos;

                        // The same header stepping as in the password overload: two headers are
                        // skipped, and segments are read by their declared lengths.
                        ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                        encrypted.Seek(pos, SeekOrigin.Current);
                        ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                        encrypted.Seek(pos, SeekOrigin.Current);

                        do
                        {
                            if (totalLen < 0)
                            {
                                readed = encrypted.Read(encryptedContentBuffer, 0, encryptedContentBuffer.Length);
                            }
                            else
                            {
                                readed = encrypted.Read(encryptedContentBuffer, 0, Math.Min(totalLen, encryptedContentBuffer.Length));
                                totalLen -= readed;
                            }
                            // The ciphertext is stored without being decrypted, because the whole
                            // buffer is decrypted in one call later.
                            content.Write(encryptedContentBuffer, 0, readed);

                            if (totalLen == 0)
                            {
                                ASN1.Types.Base.ParseTypeAndSize(encrypted, out test, out totalLen, out pos);
                                encrypted.Seek(pos, SeekOrigin.Current);
                            }
                        } while (readed > 0);


                        // The whole collected ciphertext is loaded into one array of the file's
                        // length, so memory use grows with the size of the content.
                        encryptedContentBuffer = new byte[content.Length];
                        content.Seek(0, SeekOrigin.Begin);
                        content.Read(encryptedContentBuffer, 0, (int)content.Length);

                        // A single decrypt call over the full ciphertext, using the session key
                        // and the IV as the mechanism parameter, returns the complete plaintext.
                        encryptedContentBuffer = session.Decrypt(session.Factories.MechanismFactory.Create(CKM.CKM_GOST28147, encryptedKeyAlgorithmParam), sessionKey, encryptedContentBuffer);

                        plain.Write(encryptedContentBuffer, 0, encryptedContentBuffer.Length);

                        return;
                    }
                }
            } finally
            {
                // Only the message handle needs releasing here; the session key belongs to the
                // caller and is left as it is.
                if (hMsg != IntPtr.Zero) NativeMethods.CryptMsgClose(hMsg);
                writeStream = null;
                System.Diagnostics.Trace.CorrelationManager.StopLogicalOperation();
            }
        }
    }
}
