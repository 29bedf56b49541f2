/*
 * Reads a CMS/PKCS #7 signature from a stream through the CryptoAPI message functions. It can list
 * or edit the unsigned signer attributes, embedded CRLs and certificates, and after an edit it
 * writes the re-encoded message back into the same stream. Every public method follows one
 * sequence: rewind the stream, open a decode handle (detached unless IsAttachedSign says
 * otherwise), and feed the whole stream in one final CryptMsgUpdate. It then reads counts and
 * items with the size-then-data CryptMsgGetParam pattern, applies CryptMsgControl edits, and
 * finally fetches CMSG_ENCODED_MESSAGE to overwrite the stream. Native buffers come from a
 * MemoryManager scoped to the call, and the message handle is closed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;

namespace BrareRia
{
    //Реализация интерфейса для P/Invoke
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {


        #region IPCrypto Members

        //Удаление неавторизованных атрибутов подписи
        public int RemoveUnauthAttr(Stream sign, int Signer, int Attribute)
        {
            // Result counts the attributes actually deleted. It stays 0 when every selected signer
            // is skipped because its unsigned attributes cannot be read.
            int Result = 0;
            // Every buffer taken from mm stays valid until this using block ends, which covers all
            // the native calls below.
            using (MemoryManager mm = new MemoryManager())
            {

                // Seek failures are swallowed, so a stream that cannot seek is read from its
                // current position.
                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                // Without the detached flag the decoder expects the content inside the message.
                // With it, only the signature structure is decoded, so attributes can be edited
                // without the signed data.
                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    // The whole stream is read in one call. Only the sz bytes actually returned
                    // are copied and passed on, so a short read hands a shorter message to the
                    // decoder.
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    // fFinal is true because the complete encoded message is supplied in this
                    // single update.
                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    //пробуем узнать информацию о подписях
                    pcbData = (UInt32)(Marshal.SizeOf(typeof(Int32)));
                    // The signer count is a 32-bit value, so a 4-byte buffer with pcbData preset
                    // to 4 is filled directly and no size query is needed.
                    IntPtr pnumSigners = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, 0, pnumSigners, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int numSigners = Marshal.ReadInt32(pnumSigners);

                    // Signer is zero-based, and a negative value selects all signers. Example:
                    // with 3 signers, Signer = -1 gives sig 0..2, Signer = 1 gives only sig 1, and
                    // Signer = 3 throws.
                    if (numSigners <= 0 || Signer >= numSigners) throw new CryptoException("Неверный номер подписи!");
                    int j; int jend;
                    if (Signer < 0) { j = 0; jend = numSigners; }
                    else { j = Signer; jend = Signer + 1; }

                    for (int sig = j; sig < jend; sig++)
                    {
                        // pcbData is reset to 0 so the call with a null buffer only reports the
                        // required size. If this query fails, the signer is skipped without an
                        // error.
                        pcbData = 0;
                        if (NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)sig, IntPtr.Zero, ref pcbData))
                        {
                            IntPtr psignerAttr = mm.Alloc((int)pcbData);
                            if (NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)sig, psignerAttr, ref pcbData))
                            {
                                // The returned buffer holds the CRYPT_ATTRIBUTES header together
                                // with the data it points into, so psignerAttr must outlive every
                                // use of unauthAttr.
                                CRYPT_ATTRIBUTES unauthAttr = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(psignerAttr, typeof(CRYPT_ATTRIBUTES));
                                // Attribute follows the same rule as Signer: negative means all,
                                // otherwise it is a zero-based index. Each signer whose attributes
                                // are read must have cAttr above 0 and above a non-negative
                                // Attribute, or the whole call throws before anything is
                                // re-encoded.
                                if (unauthAttr.cAttr <= 0 || Attribute >= unauthAttr.cAttr) throw new CryptoException("Неверный номер атрибута!");
                                int i; int iend;
                                if (Attribute < 0) { i = 0; iend = (int)unauthAttr.cAttr; }
                                else { i = Attribute; iend = Attribute + 1; }
                                // The loop runs iend - i times but always deletes at index i.
                                // Example: with 3 attributes, Attribute = -1 deletes index 0 three
                                // times, while Attribute = 2 deletes index 2 once.
                                for (int attr = i; attr < iend; attr++)
                                {
                                    CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR_PARA para = new CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR_PARA();
                                    // cbSize is set to the marshalled size of the structure, as
                                    // CryptoAPI parameter blocks with a cbSize field require.
                                    para.cbSize = (uint)Marshal.SizeOf(para);
                                    para.dwSignerIndex = (uint)sig;
                                    //после удаления индексы оставшихся атрибутов сдвигаются
                                    para.dwUnauthAttrIndex = (uint)i;
                                    // The structure is copied into native memory owned by mm, so
                                    // each deletion gets its own block that lives until the method
                                    // returns.
                                    IntPtr ppara = mm.AllocData(para);
                                    if (!NativeMethods.CryptMsgControl(hMsg, 0, (uint)CryptMsgControlType.CMSG_CTRL_DEL_SIGNER_UNAUTH_ATTR, ppara))
                                        throw new CryptoException("Ошибка при удалении атрибута", new Win32Exception(Marshal.GetLastWin32Error()));
                                    Result++;
                                }
                            }
                        }

                    }

                    //формируем с новыми аттрибутами
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref pcbData))
                        throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    // The null-buffer CMSG_ENCODED_MESSAGE query above reported the size of the
                    // message re-encoded with the deletions. This buffer receives those bytes.
                    IntPtr poutSign = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, poutSign, ref pcbData))
                        throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    // Truncating before writing leaves only the new encoding in the stream, so the
                    // stream must be writable and support SetLength. The original bytes are gone
                    // even if the write loop then fails.
                    sign.SetLength(0);
                    for (int i = 0; i < pcbData; i++) sign.WriteByte(Marshal.ReadByte(poutSign, i));
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }

            // This is reached only when no exception was thrown, so the stream has been rewritten
            // whenever the method returns, even with 0 deletions.
            return Result;
        }

        //Добавление CRL
        public bool AddCRL(Stream sign, byte[] CRLData)
        {
            // result becomes true only when at least one CRL is added, and the stream is rewritten
            // only in that case.
            bool result = false;
            using (MemoryManager mm = new MemoryManager())
            {

                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    // needToAdd maps a key to encoded CRL bytes. alreadyAdded holds the lowercase
                    // hex SHA-256 digests of CRLs already in the message, and an entry is added
                    // only when its key is not among them.
                    Dictionary<string, byte[]> needToAdd = new Dictionary<string, byte[]>();
                    List<string> alreadyAdded = new List<string>();

                    // With no CRLData, candidates come from UpdateCRLForCert for every certificate
                    // embedded in the message. Otherwise only the supplied CRL is considered.
                    if (CRLData == null)
                    {
                        //Собираем CRL для сертификатов подписи
                        pcbData = (UInt32)(Marshal.SizeOf(typeof(Int32)));
                        IntPtr pnumCerts = mm.Alloc((int)pcbData);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (UInt32)CryptMsgParam.CMSG_CERT_COUNT_PARAM, 0, pnumCerts, ref pcbData))
                            throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        int numCerts = Marshal.ReadInt32(pnumCerts);

                        // pcbData is not reset before the size query here; the null-buffer call
                        // replaces whatever it holds with the required size.
                        for (int i = 0; i < numCerts; i++)
                        {
                            //сертификат
                            if (!NativeMethods.CryptMsgGetParam(hMsg, (UInt32)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                                throw new CryptoException("Ошибка при получении сертификата из подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            IntPtr pcert = mm.Alloc((int)pcbData);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, (UInt32)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, pcert, ref pcbData))
                                throw new CryptoException("Ошибка при получении сертификата из подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            byte[] bcert = new byte[(int)pcbData]; Marshal.Copy(pcert, bcert, 0, bcert.Length);
                            // The certificate is parsed from its encoded bytes so it can be passed
                            // to UpdateCRLForCert.
                            X509Certificate2 cert = new X509Certificate2(bcert);

                            CRLUpdateResult crlres = UpdateCRLForCert(cert, null);
                            // Results are used only when CRLValid is set and CRLs is non-null. The
                            // first CRL seen for a key wins, so a CRL shared by several
                            // certificates is queued once.
                            if (crlres.CRLValid && crlres.CRLs != null)
                            {
                                foreach (var item in crlres.CRLs)
                                {
                                    if (!needToAdd.ContainsKey(item.Key))
                                        needToAdd[item.Key] = item.Value;
                                }
                            }

                        }
                    }
                    else
                    {
                        // Hex-encoding the 32-byte SHA-256 digest gives a 64-character key in the
                        // same form as the digests computed for embedded CRLs below. That lets a
                        // CRL already present be recognised.
                        string hashstr = "";
                        using (var alg = new System.Security.Cryptography.SHA256Managed())
                            foreach (var bt in alg.ComputeHash(CRLData)) hashstr += bt.ToString("x2");
                        needToAdd[hashstr] = CRLData;
                    }

                    //Собираем также уже проставленные CRL
                    pcbData = (UInt32)Marshal.SizeOf(typeof(Int32));
                    // The CRL count is a 32-bit value read into a 4-byte buffer, as with the other
                    // counts.
                    IntPtr pcrlcnt = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_COUNT_PARAM, 0, pcrlcnt, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int ncrl = Marshal.ReadInt32(pcrlcnt);

                    // Each embedded CRL is fetched with the size-then-data pattern and reduced to
                    // its SHA-256 hex digest for the duplicate check.
                    for (int i = 0; i < ncrl; i++)
                    {
                        //получаем размер
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        //выделяем память
                        IntPtr pcrl = mm.Alloc((int)pcbData);
                        //пробуем получить данные
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_PARAM, (uint)i, pcrl, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        byte[] bcrl = new byte[(int)pcbData]; Marshal.Copy(pcrl, bcrl, 0, bcrl.Length);
                        string hashstr = "";
                        using (var alg = new System.Security.Cryptography.SHA256Managed())
                            foreach (var bt in alg.ComputeHash(bcrl)) hashstr += bt.ToString("x2");
                        if (!alreadyAdded.Contains(hashstr)) alreadyAdded.Add(hashstr);

                    }

                    //добавляем нехватающие CRLs
                    foreach (var kv in needToAdd)
                    {
                        // Keys from UpdateCRLForCert are compared with these digests as plain
                        // strings; only an exact match suppresses an addition.
                        if (!alreadyAdded.Contains(kv.Key))
                        {
                            //вычисляем длину
                            CRYPTOAPI_BLOB blb = new CRYPTOAPI_BLOB();
                            // The blob points at a native copy of the CRL bytes. Both the data and
                            // the blob stay in mm until the method returns, which covers the
                            // CryptMsgControl call.
                            blb.cbData = (uint)kv.Value.Length;
                            //выделяем память под данные
                            blb.pbData = mm.AllocData(kv.Value);
                            IntPtr ptr = mm.AllocData(blb);

                            // CMSG_CTRL_ADD_CRL takes a pointer to a blob holding one encoded CRL.
                            if (!NativeMethods.CryptMsgControl(hMsg, 0, (uint)CryptMsgControlType.CMSG_CTRL_ADD_CRL, ptr))
                                throw new CryptoException("Ошибка при добавлении CRL", new Win32Exception(Marshal.GetLastWin32Error()));
                            result = true;
                        }
                    }

                    // When nothing was added, the handle is closed without re-encoding and the
                    // stream keeps its original bytes.
                    if (result)
                    {
                        //Вычисляем сообщение
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        IntPtr poutSign = mm.Alloc((int)pcbData);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, poutSign, ref pcbData))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                        // The stream is emptied and the new encoding written byte by byte, so it
                        // must be writable and support SetLength.
                        sign.SetLength(0);
                        for (int i = 0; i < pcbData; i++) sign.WriteByte(Marshal.ReadByte(poutSign, i));
                    }
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }

            return result;
        }

        //Получение CRL
        public byte[][] GetCRLs(Stream sign)
        {

            // GetCRLs only reads: the stream is decoded but never written. The encoded CRLs are
            // returned in message order, or as an empty array when there are none.
            List<byte[]> result = new List<byte[]>();
            using (MemoryManager mm = new MemoryManager())
            {

                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));


                    pcbData = (UInt32)Marshal.SizeOf(typeof(Int32));
                    IntPtr pcrlcnt = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_COUNT_PARAM, 0, pcrlcnt, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int ncrl = Marshal.ReadInt32(pcrlcnt);

                    // pcbData is reset before each size query so the null-buffer call reports just
                    // this CRL's size; the second call then fills a buffer of exactly that size.
                    for (int i = 0; i < ncrl; i++)
                    {
                        //получаем размер
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        //выделяем память
                        IntPtr pcrl = mm.Alloc((int)pcbData);
                        //пробуем получить данные
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CRL_PARAM, (uint)i, pcrl, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        byte[] bcrl = new byte[(int)pcbData];
                        Marshal.Copy(pcrl, bcrl, 0, bcrl.Length);
                        // Each entry is a managed copy, so it stays valid after mm frees the
                        // native buffer.
                        result.Add(bcrl);

                    }
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }

            return result.ToArray();
        }

        //Удаление CRL
        public void RemoveCRL(Stream sign, int CRLNumber)
        {
            // CRLNumber is the position of the CRL as returned by GetCRLs. The helper checks it
            // against CMSG_CRL_COUNT_PARAM before deleting.
            _RemoveFromSign(sign, CRLNumber, (uint)CryptMsgParam.CMSG_CRL_COUNT_PARAM, (uint)CryptMsgControlType.CMSG_CTRL_DEL_CRL,
                "Неправильный номер сертификата", "Ошибка при удалении сертификата");
        }

        // Удаление элемента number (CRL, подписи, сертификата) и запись перекодированного сообщения в sign
        void _RemoveFromSign(Stream sign, int number, uint countParam, uint delControl, string wrongNumberText, string deleteErrorText)
        {
            // countParam selects which list is counted and delControl the matching delete code.
            // Callers must pass a pair that refer to the same list, because the range check uses
            // one and the deletion the other.
            using (MemoryManager mm = new MemoryManager())
            {

                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));


                    // The count is a 32-bit value, so pcbData is preset to 4 and the buffer is
                    // filled directly.
                    pcbData = (UInt32)Marshal.SizeOf(typeof(Int32));
                    IntPtr pcount = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, countParam, 0, pcount, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int count = Marshal.ReadInt32(pcount);
                    // number is a zero-based index into the container's list (GetCRLs, GetCertificates,
                    // signers). Anything outside [0, count) is rejected before the container is touched.
                    if (number < 0 || number >= count) throw new CryptoException(wrongNumberText);

                    // The delete controls take a pointer to the index, so number is copied into
                    // native memory and its address is passed.
                    IntPtr ptr = mm.AllocData(number);
                    if (!NativeMethods.CryptMsgControl(hMsg, 0, delControl, ptr))
                        throw new CryptoException(deleteErrorText, new Win32Exception(Marshal.GetLastWin32Error()));

                    //формируем сообщение без удаленного элемента
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref pcbData))
                        throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    // pcbData now holds the size of the message re-encoded without the deleted
                    // item.
                    IntPtr poutSign = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, poutSign, ref pcbData))
                        throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    // Unlike AddCRL and AddCertificate, the stream is always rewritten here,
                    // because reaching this point means one item was removed.
                    sign.SetLength(0);
                    for (int i = 0; i < pcbData; i++) sign.WriteByte(Marshal.ReadByte(poutSign, i));
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }
        }

        //Добавление сертификата
        public bool AddCertificate(Stream sign, byte[] Certificate)
        {
            // Returns true only when at least one certificate was added, and the stream is
            // rewritten only then.
            using (MemoryManager mm = new MemoryManager())
            {

                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    // addCerts collects candidates to embed, and sigCerts holds the certificates
                    // already in the message. sigCerts is extended after each addition, so the
                    // thumbprint check never embeds the same certificate twice.
                    List<X509Certificate2> addCerts = new List<X509Certificate2>();
                    List<X509Certificate2> sigCerts = new List<X509Certificate2>();

                    // A supplied certificate becomes the only candidate. The chain search below
                    // runs only when none is given.
                    if (Certificate != null)
                        addCerts.Add(new X509Certificate2(Certificate));

                    //собираем сертификаты в поставщиках подписи
                    pcbData = (UInt32)Marshal.SizeOf(typeof(Int32));
                    IntPtr pnumcert = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_COUNT_PARAM, 0, pnumcert, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int numCerts = Marshal.ReadInt32(pnumcert);

                    // Each embedded certificate is fetched with the size-then-data pattern and
                    // parsed so thumbprints can be compared.
                    for (int i = 0; i < numCerts; i++)
                    {
                        //получаем размер
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        //выделяем память
                        IntPtr pcert = mm.Alloc((int)pcbData);
                        //пробуем получить данные
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, pcert, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        byte[] bcert = new byte[(int)pcbData];
                        Marshal.Copy(pcert, bcert, 0, bcert.Length);

                        sigCerts.Add(new X509Certificate2(bcert));

                    }


                    // если нет сертификата - подбираем к подписи
                    if (Certificate == null)
                    {
                        //сертификаты, для которых строятся цепочки
                        List<X509Certificate2> chainCerts = new List<X509Certificate2>(sigCerts);

                        //собираем сертификаты из атрибутов с tsa
                        pcbData = (UInt32)(Marshal.SizeOf(typeof(Int32)));
                        // Every signer's unsigned attributes are searched for time-stamp
                        // attributes, so the time-stamping certificate also gets its chain
                        // embedded.
                        IntPtr pnumSigners = mm.Alloc((int)pcbData);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (UInt32)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, 0, pnumSigners, ref pcbData))
                            throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        int numSigners = Marshal.ReadInt32(pnumSigners);

                        for (int i = 0; i < numSigners; i++)
                        {
                            //неавторизованные атрибуты подписчика
                            pcbData = 0;
                            // If the size query fails, the signer's unsigned attributes cannot be
                            // read and that signer is skipped.
                            if (NativeMethods.CryptMsgGetParam(hMsg, (UInt32)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                            {
                                IntPtr psignerAttr = mm.Alloc((int)pcbData);
                                if (NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)i, psignerAttr, ref pcbData))
                                {
                                    CRYPT_ATTRIBUTES signerAttr = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(psignerAttr, typeof(CRYPT_ATTRIBUTES));
                                    // rgAttr is a native array, so attributes are read by stepping
                                    // attrOffset by the marshalled structure size. Example: with
                                    // size s and three attributes, the reads start at offsets 0, s
                                    // and 2s.
                                    int attrOffset = 0;
                                    for (int j = 0; j < signerAttr.cAttr; j++)
                                    {
                                        CRYPT_ATTRIBUTE currentAttr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(signerAttr.rgAttr.ToInt64() + attrOffset), typeof(CRYPT_ATTRIBUTE));
                                        attrOffset += Marshal.SizeOf(currentAttr);
                                        // Only the attribute with this OID is decoded, and only
                                        // its first value (rgValue[0]) is passed to
                                        // SignTimestampAttribute.
                                        if (currentAttr.pszObjId == "1.2.840.113549.1.9.16.2.14")
                                        {
                                            CRYPTOAPI_BLOB sidBlob = 
                                                (CRYPTOAPI_BLOB)Marshal.PtrToStructure(
                                                    currentAttr.rgValue, typeof(CRYPTOAPI_BLOB));
                                            SignTimestampAttribute ts = 
                                                new SignTimestampAttribute(this, currentAttr.pszObjId, sidBlob, null);

                                            // The time-stamp signer certificate is added only when
                                            // every level down to it is non-null and its
                                            // thumbprint is not already in chainCerts.
                                            if (ts.TimeStamp != null && ts.TimeStamp.signInfo != null && ts.TimeStamp.signInfo.cert != null &&
                                                !chainCerts.Any((a) => { return a.Thumbprint == ts.TimeStamp.signInfo.cert.Thumbprint; }))
                                                chainCerts.Add(ts.TimeStamp.signInfo.cert);
                                        }

                                    }
                                }
                            }
                        }

                        //Добавляем сертификаты построения цепочек
                        X509Chain chain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
                        // Revocation is not checked, so building chains needs no CRL or OCSP
                        // lookups. The machine-context flag follows storeLocation.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        foreach (var ct in chainCerts)
                        {
                            // The Build result is ignored, so the elements are taken whether or
                            // not the chain is complete. Each Build replaces the elements read
                            // below.
                            chain.Build(ct);
                            foreach (var el in chain.ChainElements)
                            {
                                // Each chain element, including the starting certificate, is
                                // queued once by thumbprint. Certificates already in the message
                                // are filtered out in the next loop.
                                if (el.Certificate != null && !addCerts.Any((a) => { return a.Thumbprint == el.Certificate.Thumbprint; }))
                                    addCerts.Add(el.Certificate);
                            }
                        }
                    }

                    bool result = false;
                    foreach (var newCert in addCerts)
                    {
                        if (!sigCerts.Any((a) => { return a.Thumbprint == newCert.Thumbprint; }))
                        {
                            //вычисляем длину
                            CRYPTOAPI_BLOB blb = new CRYPTOAPI_BLOB();
                            blb.cbData = (uint)newCert.RawData.Length;
                            //выделяем память под данные
                            blb.pbData = mm.AllocData(newCert.RawData);
                            IntPtr ptr = mm.AllocData(blb);

                            // CMSG_CTRL_ADD_CERT takes a pointer to a blob holding one encoded
                            // certificate, and RawData supplies that encoding.
                            if (!NativeMethods.CryptMsgControl(hMsg, 0, (uint)CryptMsgControlType.CMSG_CTRL_ADD_CERT, ptr))
                                throw new CryptoException("Ошибка при добавлении сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
                            // Recording the addition stops a later candidate with the same
                            // thumbprint from being embedded again.
                            sigCerts.Add(newCert);

                            result = true;
                        }
                    }

                    // When nothing was added, the stream is left untouched and false is returned.
                    if (result)
                    {
                        //формируем сообщение с добавленным сертификатом
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        IntPtr poutSign = mm.Alloc((int)pcbData);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, poutSign, ref pcbData))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));


                        sign.SetLength(0);
                        for (int i = 0; i < pcbData; i++) sign.WriteByte(Marshal.ReadByte(poutSign, i));
                    }

                    // The return runs before finally, so the message handle is closed on this path
                    // as well as on exceptions.
                    return result;
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }
        }

        //Получение сертификатов
        public byte[][] GetCertificates(Stream sign)
        {
            // GetCertificates only reads. It returns the encoded certificates in message order, or
            // an empty array when the message carries none.
            List<byte[]> result = new List<byte[]>();
            using (MemoryManager mm = new MemoryManager())
            {

                try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                catch { }

                UInt32 pcbData = 0;

                IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, IsAttachedSign(sign) ? 0u : CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                try
                {
                    byte[] b = new byte[sign.Length];
                    IntPtr sb = mm.Alloc(b.Length);
                    int sz = sign.Read(b, 0, b.Length);
                    Marshal.Copy(b, 0, sb, sz);

                    if (!NativeMethods.CryptMsgUpdate(hMsg, sb, (uint)sz, true))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    //собираем сертификаты
                    pcbData = (UInt32)Marshal.SizeOf(typeof(Int32));
                    IntPtr pnumcert = mm.Alloc((int)pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_COUNT_PARAM, 0, pnumcert, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int numCerts = Marshal.ReadInt32(pnumcert);

                    for (int i = 0; i < numCerts; i++)
                    {
                        //получаем размер
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        //выделяем память
                        IntPtr pcert = mm.Alloc((int)pcbData);
                        //пробуем получить данные
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_CERT_PARAM, (uint)i, pcert, ref pcbData))
                            throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        // The bytes are copied to managed memory so they remain valid after mm
                        // releases the native buffer.
                        byte[] bcert = new byte[(int)pcbData];
                        Marshal.Copy(pcert, bcert, 0, bcert.Length);
                        result.Add(bcert);

                    }
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }

            return result.ToArray();
        }
        #endregion
    }
}
