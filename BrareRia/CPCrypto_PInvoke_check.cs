/*
 * Verifies detached hashes and raw signature values, and edits CMS signature packages through
 * CryptoAPI message calls: it merges several packages into one, extracts a single signer, and
 * removes a signer or a certificate. Methods that open native handles (message, provider context,
 * key, hash) close them in try/finally blocks in reverse order of opening. Unmanaged buffers come
 * from one MemoryManager per call, so pointers handed to CryptoAPI stay valid until that manager
 * is disposed at the end of the method. MergeSigns and UnmergeSign decode inputs with
 * _OpenSignToDecode, re-encode the changed message with _SignEncodedMessage, and overwrite the
 * output stream from its start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        //Проверка хэша, записанного Hash
        public override bool CheckHash(Stream file, Stream hash)
        {
            // The logical operation labels trace output for this check. It is popped in the outer
            // finally, even when the check throws.
            Trace.CorrelationManager.StartLogicalOperation("Проверка хэша");
            try
            {
                using (var memory = new MemoryManager())
                {
                    // Both streams are rewound so that a stream the caller has already read is
                    // hashed from its start. A stream that cannot seek, or fails to seek, is used
                    // from its current position.
                    try { if (file.CanSeek) file.Seek(0, SeekOrigin.Begin); }
                    catch { }

                    try { if (hash.CanSeek) hash.Seek(0, SeekOrigin.Begin); }
                    catch { }

                    // Hash writes a detached hashed message, so the data follows the message.
                    var hMsg = NativeMethods.CryptMsgOpenToDecode(NativeMethods.MY_ENCODING_TYPE, CMSG_DETACHED_FLAG, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии хэша", new Win32Exception(Marshal.GetLastWin32Error()));

                    try
                    {
                        // The whole hash message is read into one buffer and fed as the final
                        // block (true). The detached file contents are then supplied separately
                        // through _MsgUpdate.
                        var b = new byte[hash.Length];
                        int sz = hash.Read(b, 0, b.Length);
                        if (!NativeMethods.CryptMsgUpdate(hMsg, memory.AllocData(b, 0, sz), (uint)sz, true))
                            throw new CryptoException("Ошибка при проверке хэша", new Win32Exception(Marshal.GetLastWin32Error()));

                        _MsgUpdate(memory, hMsg, file, "Ошибка при вычислении хэша");

                        // The verify control compares the digest computed from the file with the
                        // one stored in the message. It returns false instead of throwing, so
                        // false covers both a mismatch and any other failure of the control.
                        return NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_VERIFY_HASH, IntPtr.Zero);
                    }
                    finally
                    {
                        // The message is closed on every path, including when the update calls
                        // throw.
                        NativeMethods.CryptMsgClose(hMsg);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        //Проверка значения подписи хэша открытым ключом сертификата
        public SignInfo LowCheck(byte[] hash, byte[] value, X509Certificate2 certSign)
        {
            Trace.CorrelationManager.StartLogicalOperation("Проверка подписи");
            try
            {
                using (var memory = new MemoryManager())
                {
                    // A configured provider is required. The context is acquired by
                    // CryptoProviderName and type with CRYPT_VERIFYCONTEXT, which needs no key
                    // container because only a public key is used.
                    if (CurrentProvider == null) throw new CryptoException("Не найден криптопровайдер!", new Win32Exception(Marshal.GetLastWin32Error()));
                    IntPtr prov = IntPtr.Zero;
                    if (!NativeMethods.CryptAcquireContext(out prov, null, CryptoProviderName, CryptoProviderType, CRYPT_VERIFYCONTEXT))
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));

                    try
                    {
                        // Reads the CERT_INFO behind certSign.Handle to reach its
                        // SubjectPublicKeyInfo directly, without parsing the certificate again.
                        CERT_INFO ci = (CERT_INFO)Marshal.PtrToStructure(
                            ((CERT_CONTEXT)Marshal.PtrToStructure(certSign.Handle, typeof(CERT_CONTEXT))).pCertInfo,
                            typeof(CERT_INFO));
                        IntPtr key;
                        // The certificate's public key is imported into the verify context. The
                        // key handle is destroyed in the matching finally.
                        if (!NativeMethods.CryptImportPublicKeyInfo(prov, NativeMethods.MY_ENCODING_TYPE, memory.AllocData(ci.SubjectPublicKeyInfo), out key))
                            throw new CryptoException("Не удалось получить открытый ключ!", new Win32Exception(Marshal.GetLastWin32Error()));

                        try
                        {
                            IntPtr hHash;
                            // A HashAlgID hash object is created only to carry a precomputed
                            // digest. HP_HASHVAL sets its value directly, so hash must already be
                            // the digest of the signed data, with the length the algorithm
                            // expects.
                            if (!NativeMethods.CryptCreateHash(prov, HashAlgID, IntPtr.Zero, 0, out hHash))
                                throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                            try
                            {
                                if (!NativeMethods.CryptSetHashParam(hHash, NativeMethods.HP_HASHVAL, memory.AllocData(hash), 0))
                                    throw new CryptoException("Не удалось установить значение хэша!", new Win32Exception(Marshal.GetLastWin32Error()));

                                // The certificate stays the caller's, so the SignInfo must not reset it.
                                var info = new SignInfo(true) { cert = certSign };
                                // A failed verification does not throw. The returned SignInfo has
                                // Valid false plus the Win32 error code and message, so callers
                                // must inspect Valid rather than rely on exceptions.
                                if (!NativeMethods.CryptVerifySignature(hHash, memory.AllocData(value), (uint)value.Length, key, null, 0))
                                {
                                    info.Valid = false;
                                    var w = new Win32Exception(Marshal.GetLastWin32Error());
                                    info.SignErrorCode = w.NativeErrorCode;
                                    info.Error = w.Message;
                                }
                                else info.Valid = true;
                                return info;
                            }
                            finally
                            {
                                NativeMethods.CryptDestroyHash(hHash);
                            }
                        }
                        finally
                        {
                            NativeMethods.CryptDestroyKey(key);
                        }
                    }
                    finally
                    {
                        // Handles are released innermost first: the hash, then the key, then the
                        // provider context.
                        NativeMethods.CryptReleaseContext(prov, 0);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        //Описание подписантов
        public List<string> GetSignerInfos(Stream sign)
        {
            // Check is called with no data stream and SignCheckMode.Full. One string is produced
            // for each entry it returns, in the order Check yields them.
            var result = new List<string>();
            foreach (var info in Check(null, sign, SignCheckMode.Full))
                result.Add(info.ToString());
            return result;
        }

        //Объединение подписей в один пакет
        public bool MergeSigns(Stream output, bool OnlyUnique, params Stream[] input)
        {
            // With no inputs nothing is written and the result is false. Otherwise the method
            // either throws or returns true.
            if (input.Length == 0) return false;

            using (MemoryManager mm = new MemoryManager())
            {
                UInt32 pcbData = 0;
                // Пакет строится на сообщении первой подписи
                IntPtr hOut = IntPtr.Zero;
                // certs holds thumbprints and crls holds SHA-256 hex digests of entries already in
                // the output package. Both lists are used to skip duplicates.
                List<string> certs = new List<string>();
                List<string> crls = new List<string>();
                // CMSG_CMS_SIGNER_INFO подписантов, которые войдут в пакет
                List<IntPtr> signers = new List<IntPtr>();
                // outSigners keeps the first input's signer count, so those signers can be deleted
                // from hOut when OnlyUnique re-adds them after filtering.
                int outSigners = 0;

                try
                {
                    for (int k = 0; k < input.Length; k++)
                    {
                        Stream sign = input[k];
                        // Each input is decoded as detached or attached according to
                        // IsAttachedSign. The first message handle becomes the output package and
                        // is closed only in the outer finally.
                        IntPtr hMsg = _OpenSignToDecode(mm, sign, !IsAttachedSign(sign));
                        if (k == 0) hOut = hMsg;

                        try
                        {
                            //сертификаты, которых еще нет в пакете
                            foreach (byte[] bcert in GetCertificates(sign))
                            {
                                // Duplicates are found by thumbprint. Certificates of the first
                                // input are only recorded, since hOut already holds them; later
                                // inputs add only unseen ones with CMSG_CTRL_ADD_CERT. Example:
                                // input A with certificates X and Y, then input B with Y and Z,
                                // adds only Z.
                                string thumbprint = new X509Certificate2(bcert).Thumbprint;
                                if (certs.Contains(thumbprint)) continue;
                                if (k > 0)
                                {
                                    CRYPTOAPI_BLOB blb = new CRYPTOAPI_BLOB();
                                    blb.cbData = (uint)bcert.Length;
                                    blb.pbData = mm.AllocData(bcert);
                                    if (!NativeMethods.CryptMsgControl(hOut, 0, (uint)CryptMsgControlType.CMSG_CTRL_ADD_CERT, mm.AllocData(blb)))
                                        throw new CryptoException("Ошибка при добавлении сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                certs.Add(thumbprint);
                            }

                            //CRL, которых еще нет в пакете
                            foreach (byte[] bcrl in GetCRLs(sign))
                            {
                                // A CRL is keyed by the lowercase hex of its SHA-256 digest. The
                                // same first-input rule as for certificates decides whether it is
                                // added.
                                string hashstr = "";
                                using (var alg = new System.Security.Cryptography.SHA256Managed())
                                    foreach (var bt in alg.ComputeHash(bcrl)) hashstr += bt.ToString("x2");
                                if (crls.Contains(hashstr)) continue;
                                if (k > 0)
                                {
                                    CRYPTOAPI_BLOB blb = new CRYPTOAPI_BLOB();
                                    blb.cbData = (uint)bcrl.Length;
                                    blb.pbData = mm.AllocData(bcrl);
                                    if (!NativeMethods.CryptMsgControl(hOut, 0, (uint)CryptMsgControlType.CMSG_CTRL_ADD_CRL, mm.AllocData(blb)))
                                        throw new CryptoException("Ошибка при добавлении CRL", new Win32Exception(Marshal.GetLastWin32Error()));
                                }
                                crls.Add(hashstr);
                            }

                            //подписанты
                            pcbData = (UInt32)(Marshal.SizeOf(typeof(Int32)));
                            // The signer count is a 32-bit integer read back with ReadInt32.
                            // pcbData is reset to its size before each call because
                            // CryptMsgGetParam overwrites it.
                            IntPtr pnumSigners = mm.Alloc(pcbData);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, 0, pnumSigners, ref pcbData))
                                throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            int numSigners = Marshal.ReadInt32(pnumSigners);
                            if (k == 0) outSigners = numSigners;

                            // Signers of the first input stay in place unless they are to be
                            // filtered too.
                            if (k > 0 || OnlyUnique)
                            {
                                // Each CMS signer info is fetched in two calls: the first gets the
                                // size, the second fills a buffer owned by mm. The pointers kept
                                // in signers therefore stay valid until the package is encoded.
                                for (int i = 0; i < numSigners; i++)
                                {
                                    pcbData = 0;
                                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_SIGNER_INFO_PARAM, (uint)i, IntPtr.Zero, ref pcbData))
                                        throw new CryptoException("Ошибка при получении информации о подписантах", new Win32Exception(Marshal.GetLastWin32Error()));
                                    IntPtr psigner = mm.Alloc(pcbData);
                                    if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CMS_SIGNER_INFO_PARAM, (uint)i, psigner, ref pcbData))
                                        throw new CryptoException("Ошибка при получении информации о подписантах", new Win32Exception(Marshal.GetLastWin32Error()));
                                    signers.Add(psigner);
                                }
                            }
                        }
                        finally
                        {
                            // Later input messages are closed once their data has been copied. The
                            // first one is the output and stays open.
                            if (k > 0) NativeMethods.CryptMsgClose(hMsg);
                        }
                    }

                    if (OnlyUnique)
                    {
                        //подписанты первой подписи добавляются заново после отбора
                        IntPtr pfirst = mm.AllocData(0);
                        for (int i = 0; i < outSigners; i++)
                        {
                            if (!NativeMethods.CryptMsgControl(hOut, 0, CMSG_CTRL_DEL_SIGNER, pfirst))
                                throw new CryptoException("Ошибка при удалении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                    }

                    // Signers and countersigners already in the package, by certificate id
                    List<string> ids = new List<string>();
                    // certId builds a text key from the id choice and the hex of either the issuer
                    // and serial number or the key id. Signers and countersigners are then
                    // compared by the certificate they name, as in "choice:issuerhex:serialhex".
                    string certId(CERT_ID id)
                    {
                        string s = id.dwIdChoice.ToString();
                        CRYPTOAPI_BLOB[] blobs = id.dwIdChoice == CERT_ID_ISSUER_SERIAL_NUMBER
                            ? new CRYPTOAPI_BLOB[] { id.Value.IssuerSerialNumber.Issuer, id.Value.IssuerSerialNumber.SerialNumber }
                            : new CRYPTOAPI_BLOB[] { id.Value.KeyId };
                        foreach (var blob in blobs)
                        {
                            s += ":";
                            for (int i = 0; i < blob.cbData; i++) s += Marshal.ReadByte(blob.pbData, i).ToString("x2");
                        }
                        return s;
                    }

                    // Signers are added in the order they were collected: the first input's (only
                    // with OnlyUnique), then those of each later input.
                    foreach (IntPtr psigner in signers)
                    {
                        IntPtr padd = psigner;
                        if (OnlyUnique)
                        {
                            CMSG_CMS_SIGNER_INFO signer = (CMSG_CMS_SIGNER_INFO)Marshal.PtrToStructure(psigner, typeof(CMSG_CMS_SIGNER_INFO));
                            // With OnlyUnique, a signer whose certificate id was already seen,
                            // whether as a signer or a countersigner, is skipped together with all
                            // its countersignatures.
                            string sid = certId(signer.SignerId);
                            if (ids.Contains(sid)) continue;
                            ids.Add(sid);

                            //заверяющие подписи с сертификатом, который уже есть в пакете, отбрасываются
                            List<CRYPT_ATTRIBUTE> attrs = new List<CRYPT_ATTRIBUTE>();
                            int attrOffset = 0;
                            // Unauthenticated attributes are copied one by one. Only
                            // countersignature attributes are filtered; all others pass through
                            // unchanged.
                            for (int j = 0; j < signer.UnauthAttrs.cAttr; j++)
                            {
                                CRYPT_ATTRIBUTE attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(signer.UnauthAttrs.rgAttr.ToInt64() + attrOffset), typeof(CRYPT_ATTRIBUTE));
                                attrOffset += Marshal.SizeOf(attr);
                                if (attr.pszObjId == szOID_RSA_counterSign)
                                {
                                    List<CRYPTOAPI_BLOB> values = new List<CRYPTOAPI_BLOB>();
                                    for (int v = 0; v < attr.cValue; v++)
                                    {
                                        CRYPTOAPI_BLOB value = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(attr.rgValue.ToInt64() + v * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));
                                        uint cbCounterSigner = 0;
                                        // Each countersignature value is decoded as CMS signer
                                        // info in two calls (size, then data) to read its signer
                                        // id. A decoding failure is reported as a damaged
                                        // signature file.
                                        if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, CMS_SIGNER_INFO, value.pbData, value.cbData, 0, IntPtr.Zero, ref cbCounterSigner))
                                            throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                                        IntPtr pCounterSigner = mm.Alloc(cbCounterSigner, false);
                                        if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, CMS_SIGNER_INFO, value.pbData, value.cbData, 0, pCounterSigner, ref cbCounterSigner))
                                            throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                                        CMSG_CMS_SIGNER_INFO counterSigner = (CMSG_CMS_SIGNER_INFO)Marshal.PtrToStructure(pCounterSigner, typeof(CMSG_CMS_SIGNER_INFO));
                                        string csid = certId(counterSigner.SignerId);
                                        // Countersigners are checked against the same ids list.
                                        // One whose certificate already signed or countersigned
                                        // earlier in the package, including its own parent signer,
                                        // is dropped.
                                        if (ids.Contains(csid)) continue;
                                        ids.Add(csid);
                                        values.Add(value);
                                    }
                                    // A countersignature attribute left with no values is omitted
                                    // entirely rather than written empty.
                                    if (values.Count == 0) continue;
                                    attr.cValue = (uint)values.Count;
                                    // The kept values go into a new array from mm, so the buffer
                                    // decoded from the input message is left unchanged.
                                    attr.rgValue = mm.Alloc(values.Count * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB)));
                                    for (int v = 0; v < values.Count; v++)
                                        Marshal.StructureToPtr(values[v], new IntPtr(attr.rgValue.ToInt64() + v * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), false);
                                }
                                attrs.Add(attr);
                            }
                            // The signer's attribute array is replaced by the filtered copy. The
                            // whole structure is then marshalled into new memory, and that pointer
                            // is what gets added to the package.
                            signer.UnauthAttrs.cAttr = (uint)attrs.Count;
                            signer.UnauthAttrs.rgAttr = mm.Alloc(attrs.Count * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE)));
                            for (int j = 0; j < attrs.Count; j++)
                                Marshal.StructureToPtr(attrs[j], new IntPtr(signer.UnauthAttrs.rgAttr.ToInt64() + j * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE))), false);
                            padd = mm.AllocData(signer);
                        }

                        // Without OnlyUnique, the signer info buffer fetched from the input is
                        // added unchanged.
                        if (!NativeMethods.CryptMsgControl(hOut, 0, CMSG_CTRL_ADD_CMS_SIGNER_INFO, padd))
                            throw new CryptoException("Ошибка при добавлении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    //формируем пакет
                    byte[] encoded = _SignEncodedMessage(mm, hOut);
                    // The output is truncated before writing, so it must be a stream that supports
                    // both seeking and writing.
                    output.SetLength(0);
                    output.Write(encoded, 0, encoded.Length);
                }
                finally
                {
                    //закрываем объект
                    if (hOut != IntPtr.Zero) NativeMethods.CryptMsgClose(hOut);
                }
            }

            return true;
        }

        //Выделение одной подписи из пакета
        public bool UnmergeSign(Stream input, int signNum, Stream output)
        {
            using (MemoryManager mm = new MemoryManager())
            {
                UInt32 pcbData = 0;
                IntPtr hMsg = _OpenSignToDecode(mm, input, !IsAttachedSign(input));

                try
                {
                    // The signer count is read as a 32-bit integer, and pcbData is set to its size
                    // first.
                    pcbData = (UInt32)(Marshal.SizeOf(typeof(Int32)));
                    IntPtr pnumSigners = mm.Alloc(pcbData);
                    if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, 0, pnumSigners, ref pcbData))
                        throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    int numSigners = Marshal.ReadInt32(pnumSigners);

                    // Nothing is written when signNum is not a signer of the package.
                    if (signNum < 0 || signNum >= numSigners) return false;

                    // Deleting from the end keeps the indices of the signers still to delete.
                    for (int i = numSigners - 1; i >= 0; i--)
                    {
                        // Example: with 3 signers and signNum 1, index 2 is deleted, 1 is skipped,
                        // then 0 is deleted. The chosen signer is left alone at index 0.
                        if (i == signNum) continue;
                        IntPtr ptr = mm.AllocData(i);
                        if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_DEL_SIGNER, ptr))
                            throw new CryptoException("Ошибка при удалении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    }

                    //формируем сообщение с одной подписью
                    byte[] encoded = _SignEncodedMessage(mm, hMsg);
                    // The output is truncated and rewritten, so it must support seeking and
                    // writing.
                    output.SetLength(0);
                    output.Write(encoded, 0, encoded.Length);
                }
                finally
                {
                    //закрываем объект
                    NativeMethods.CryptMsgClose(hMsg);
                }
            }

            return true;
        }

        //Удаление подписи
        public void RemoveSignature(Stream sign, int SignNumber)
        {
            // Delegates to _RemoveFromSign with the signer count parameter and the signer delete
            // control, plus the messages for a wrong number and for a failed deletion.
            _RemoveFromSign(sign, SignNumber, (uint)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, CMSG_CTRL_DEL_SIGNER,
                "Неправильный номер подписи", "Ошибка при удалении подписи");
        }

        //Удаление сертификата
        public void RemoveCertificate(Stream sign, int CertificateNumber)
        {
            // Uses the same helper, but counts and deletes certificates instead of signers.
            _RemoveFromSign(sign, CertificateNumber, (uint)CryptMsgParam.CMSG_CERT_COUNT_PARAM, CMSG_CTRL_DEL_CERT,
                "Неправильный номер сертификата", "Ошибка при удалении сертификата");
        }
    }
}
