/*
 * Computes digests and builds or inspects CMS messages through CryptoAPI P/Invoke calls for one
 * part of CPCrypto_PInvoke. LowHash feeds a stream in 1 MiB chunks into a provider hash object,
 * and Hash produces a detached CMS hashed message of a stream. Sign and SignA only gather optional
 * file-name and comment attributes and forward to _Sign. _GetSignDate and _GetAttributes walk a
 * signer's native attribute array, and some attribute kinds pull extra data from the open message
 * handle. IsAttachedSign and Merge work on the ASN.1 tree of a signature file instead of
 * CryptoAPI. Native buffers come from MemoryManager instances that are disposed at the end of each
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using ASN1.Types;
using System.Numerics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Security.Cryptography.Pkcs;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Returns the raw hash bytes of the whole stream. When hashOID is given, it must match an
        /// algorithm in the switched provider's HashAlgs, or First throws
        /// InvalidOperationException.
        /// </summary>
        public override byte[] LowHash(Stream data, string hashOID = null)
        {
            // Every exit path reaches the outer finally, which stops this logical operation, so
            // the trace operation stack stays balanced even when a step throws.
            Trace.CorrelationManager.StartLogicalOperation("Хэширование");
            // Saved before any switch so the outer finally can restore it. The restore happens
            // only when hashOID was given, because only then was the provider changed.
            var prevProvider = CurrentProvider;
            try
            {
                // The switch must happen before CryptAcquireContext, because the provider name and
                // type read below come from the current provider; the hash is made with hashOID's
                // algorithm of that provider, or with HashAlgID when no OID is given.
                if (hashOID != null) SwitchProvider(hashOID, SwitchProviderAlg.Hash);

                using (var memory = new MemoryManager())
                {
                    // Rewinding makes the digest cover the whole stream whatever its current
                    // position. A non-seekable stream is read from where it stands, and any error
                    // from Seek is ignored.
                    try { if (data.CanSeek) data.Seek(0, SeekOrigin.Begin); }
                    catch { }

                    // This check runs after the optional switch, so it covers a switch that left
                    // no provider selected.
                    if (CurrentProvider == null) throw new CryptoException("Не найден криптопровайдер!", new Win32Exception(Marshal.GetLastWin32Error()));
                    IntPtr prov = IntPtr.Zero;
                    // CRYPT_VERIFYCONTEXT gets a context without a key container, which is enough
                    // for hashing. The handle is released in the innermost outer finally only if
                    // it was set.
                    if (!NativeMethods.CryptAcquireContext(out prov, null, CryptoProviderName, CryptoProviderType, CRYPT_VERIFYCONTEXT))
                        throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));

                    try
                    {
                        IntPtr hash = IntPtr.Zero;
                        // With no OID, the configured HashAlgID is used. Otherwise the algorithm
                        // id is the first HashAlgs entry whose pszOID equals hashOID.
                        uint algId = hashOID == null ? HashAlgID : CurrentProvider.HashAlgs.First(a => a.pszOID == hashOID).Algid;
                        if (!NativeMethods.CryptCreateHash(prov, algId, IntPtr.Zero, 0, out hash))
                            throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                        try
                        {
                            // Example for a 2.5 MiB stream: Read returns 1048576, 1048576 and
                            // 524288 bytes, then 0, which ends the loop. An empty stream breaks at
                            // once and yields the digest of zero bytes.
                            byte[] buffer = new byte[1024 * 1024];
                            for (; ; )
                            {
                                int toRead = data.Read(buffer, 0, buffer.Length);

                                if (toRead == 0) break;
                                // Each chunk is handed over as a pointer from memory.AllocData,
                                // and only toRead bytes are hashed, so the unfilled tail of a
                                // short last read is not included.
                                if (!NativeMethods.CryptHashData(hash, memory.AllocData(buffer, 0, toRead), (uint)toRead, 0))
                                    throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
                            }

                            // This is the two-call size pattern. The first call, with a null
                            // buffer, only writes the digest length into dataSize (for example 32
                            // for a 256-bit hash). The second call fills a buffer of that length.
                            UInt32 dataSize = 0;
                            if (!NativeMethods.CryptGetHashParam(hash, NativeMethods.HP_HASHVAL, IntPtr.Zero, ref dataSize, 0))
                                throw new CryptoException("Не удалось получить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                            var pbData = memory.Alloc(dataSize, false);
                            if (!NativeMethods.CryptGetHashParam(hash, NativeMethods.HP_HASHVAL, pbData, ref dataSize, 0))
                                throw new CryptoException("Не удалось получить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));

                            var res = new byte[dataSize];
                            Marshal.Copy(pbData, res, 0, res.Length);
                            return res;
                        }
                        finally
                        {
                            // The hash object is destroyed before the context is released, because
                            // this finally runs before the one around it.
                            NativeMethods.CryptDestroyHash(hash);
                        }
                    }
                    finally
                    {
                        if (prov != IntPtr.Zero)
                            NativeMethods.CryptReleaseContext(prov, 0);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
                // Restoring the provider here undoes the switch even when hashing threw.
                if (hashOID != null) CurrentProvider = prevProvider;
            }
        }

        /// <summary>
        /// Writes into the hash stream a detached CMS hashed message, that is, a digest of file
        /// using HashAlgOID, replacing anything the stream held before.
        /// </summary>
        public override void Hash(Stream file, Stream hash)
        {
            Trace.CorrelationManager.StartLogicalOperation("Хэширование");
            try
            {
                using (var memory = new MemoryManager())
                {
                    try { if (file.CanSeek) file.Seek(0, SeekOrigin.Begin); }
                    catch { }

                    try { if (hash.CanSeek) hash.Seek(0, SeekOrigin.Begin); }
                    catch { }
                    // The output is truncated so that a shorter result never leaves old trailing
                    // bytes.
                    hash.SetLength(0);

                    // No provider handle is given, and HashAlgOID alone selects the digest
                    // algorithm.
                    var hashInfo = new CMSG_HASHED_ENCODE_INFO()
                    {
                        cbSize = (uint)Marshal.SizeOf(typeof(CMSG_HASHED_ENCODE_INFO)),
                        HashAlgorithm = { pszObjId = HashAlgOID },
                        hCryptProv = IntPtr.Zero,
                        pvHashAuxInfo = IntPtr.Zero,
                    };
                    var hashInfoPtr = memory.AllocData(hashInfo);

                    var buf = new byte[1024 * 1024];
                    var bufPtr = memory.Alloc(buf.Length, false);

                    // The output stream is stored in the shared writeStream field, so concurrent
                    // Hash calls on one instance would share it.
                    writeStream = hash;
                    var streamInfo = new CMSG_STREAM_INFO()
                    {
                        pfnStreamOutput = WriteStream,
                        cbContent = CMSG_INDEFINITE_LENGTH,
                    };
                    memory.AllocData(streamInfo);

                    // CMSG_DETACHED_FLAG leaves the hashed data itself out of the message. hMsg is
                    // closed in the finally below.
                    var hMsg = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MY_ENCODING_TYPE, CMSG_DETACHED_FLAG, NativeMethods.CMSG_HASHED, hashInfoPtr, null, IntPtr.Zero);
                    if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                    try
                    {
                        //scan file
                        int toRead;
                        // The loop runs one more time after the data ends. That last pass has
                        // toRead == 0, which copies nothing and passes fFinal = true. Example: a
                        // 1.5 MiB file gives updates of 1048576 and 524288 bytes, then one final
                        // empty update. bufPtr is reused for every chunk.
                        do
                        {
                            toRead = file.Read(buf, 0, buf.Length);
                            Marshal.Copy(buf, 0, bufPtr, toRead);

                            if (!NativeMethods.CryptMsgUpdate(hMsg, bufPtr, (uint)toRead, toRead == 0))
                                throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        while (toRead > 0);

                        // Two-call pattern again. The first call gets the encoded message size,
                        // and the second copies the message into a native buffer of that size.
                        uint datasize = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, 0, IntPtr.Zero, ref datasize))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        var dataptr = memory.Alloc(datasize, false);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, 0, dataptr, ref datasize))
                            throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));

                        // The stream is truncated a second time so that it holds exactly the
                        // encoded message that is written next.
                        hash.SetLength(0);
                        // The message is copied one byte at a time straight from native memory,
                        // with datasize writes of a single byte each.
                        for (var i = 0; i < datasize; i++)
                        {
                            hash.WriteByte(Marshal.ReadByte(dataptr, i));
                        }
                    }
                    finally
                    {
                        NativeMethods.CryptMsgClose(hMsg);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// The append flag comes from the stream: if sign has bytes after its current position, for
        /// example Position 0 and Length 4000, then an existing signature is extended. An empty
        /// stream (0 &lt; 0 is false) starts a new one. It differs from SignA only in this flag and
        /// in passing false as the fifth argument.
        /// </summary>
        public override void Sign(Stream file, Stream sign, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            var attrs = new Dictionary<string, object>();
            // The file name is stored with a "file:" prefix under one OID, and the comment is
            // stored as-is under another. Null or empty values add no attribute.
            if (!string.IsNullOrEmpty(FileName)) attrs["1.2.643.2.45.1.1.2"] = "file:" + FileName;
            if (!string.IsNullOrEmpty(SignComment)) attrs["1.2.643.2.45.1.1.1"] = SignComment;
            _Sign(file, sign, null, mode, false, sign.Position < sign.Length, TimeStampURL, null, attrs, null, AllowDuplicateSign);
        }

        /// <summary>
        /// Same attribute building as Sign, but the caller decides Append and true is passed as the
        /// fifth argument.
        /// </summary>
        public override void SignA(Stream file, Stream sign, bool Append, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment, bool AllowDuplicateSign)
        {
            var attrs = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(FileName)) attrs["1.2.643.2.45.1.1.2"] = "file:" + FileName;
            if (!string.IsNullOrEmpty(SignComment)) attrs["1.2.643.2.45.1.1.1"] = SignComment;
            _Sign(file, sign, null, mode, true, Append, TimeStampURL, null, attrs, null, AllowDuplicateSign);
        }

        /// <summary>
        /// Returns the first signingTime attribute as local time, or null when there is none or
        /// when decoding fails.
        /// </summary>
        private DateTime? _GetSignDate(CRYPT_ATTRIBUTES authAttrs)
        {
            var offset = 0;
            for (int i = 0; i < authAttrs.cAttr; i++)
            {
                // rgAttr is a packed native array, so attribute i is read at rgAttr plus i times
                // the struct size. Only the first value blob of an attribute, through rgValue, is
                // read.
                var attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(authAttrs.rgAttr.ToInt64() + offset), typeof(CRYPT_ATTRIBUTE));
                offset += Marshal.SizeOf(attr);

                if (attr.pszObjId == szOID_RSA_signingTime)
                {
                    var attrblob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attr.rgValue, typeof(CRYPTOAPI_BLOB));

                    uint cbData = 0;
                    // Only X509_ASN_ENCODING is passed here, while other calls use
                    // MY_ENCODING_TYPE.
                    if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, attrblob.pbData, attrblob.cbData, 0, IntPtr.Zero, ref cbData))
                    {
                        using (var memory = new MemoryManager())
                        {
                            var data = memory.Alloc(cbData, false);

                            if (NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, szOID_RSA_signingTime, attrblob.pbData, attrblob.cbData, 0, data, ref cbData))
                            {
                                // The decoded value is read as a 64-bit FILETIME, meaning 100 ns
                                // ticks since 1601 UTC, and converted to local time.
                                var res = DateTime.FromFileTimeUtc(Marshal.ReadInt64(data));
                                return res.ToLocalTime();
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns each authenticated attribute of signer dwSigner into an ISignAttribute. Attributes
        /// with an empty OID are skipped. Unlisted OIDs become a generic SignAttribute, and some
        /// listed OIDs read extra data from hMsg first.
        /// </summary>
        private ISignAttribute[] _GetAttributes(IntPtr hMsg, Stream file, CRYPTOAPI_BLOB caBlobSign, uint dwSigner, CRYPT_ATTRIBUTES authAttrs)
        {
            var res = new List<ISignAttribute>();
            //parsing attributes
            var offset = 0;
            for (int i = 0; i < authAttrs.cAttr; i++)
            {
                var attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(authAttrs.rgAttr.ToInt64() + offset), typeof(CRYPT_ATTRIBUTE));
                offset += Marshal.SizeOf(attr);

                var oid = attr.pszObjId;
                var attrblob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attr.rgValue, typeof(CRYPTOAPI_BLOB));
                switch (oid)
                {
                    case "":
                        break;
                    default:
                        res.Add(new SignAttribute(this, oid, attrblob));
                        break;
                    // If the signer info cannot be read, this attribute is left out of the result
                    // without an error.
                    case szOID_RSA_messageDigest:
                        using (var memory = new MemoryManager())
                        {
                            //read signer info
                            uint siginfoSize = 0;
                            if (NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_SIGNER_INFO_PARAM, dwSigner, IntPtr.Zero, ref siginfoSize))
                            {
                                var siginfoBytes = memory.Alloc(siginfoSize, true);
                                if (NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_SIGNER_INFO_PARAM, dwSigner, siginfoBytes, ref siginfoSize))
                                {
                                    // siginfo's pointer fields refer into siginfoBytes, which
                                    // belongs to memory and is disposed at the end of this block.
                                    var siginfo = (CMSG_SIGNER_INFO)Marshal.PtrToStructure(siginfoBytes, typeof(CMSG_SIGNER_INFO));
                                    res.Add(new SignMessageDigestAttribute(this, siginfo, attrblob));
                                }
                            }
                        }
                        break;
                    case szOID_RSA_signingTime:
                        res.Add(new SignDateAttribute(this, oid, attrblob));
                        break;
                    case "1.2.840.113549.1.9.16.2.47":
                        res.Add(new SignSignerCertificate2Attribute(this, oid, attrblob));
                        break;
                    case "1.2.840.113549.1.9.16.2.12":
                        res.Add(new SignSignerCertificateAttribute(this, oid, attrblob));
                        break;
                    // caBlobSign.pbData is passed as the structure to encode as CMS_SIGNER_INFO.
                    // Size and data calls follow the two-call pattern, and a failure is reported
                    // as a damaged signature file.
                    case szOID_RSA_counterSign:
                        using (var memory = new MemoryManager())
                        {
                            //convert sign to blob;
                            var signBlob = caBlobSign.pbData;

                            var CountersignBlob = new CRYPTOAPI_BLOB() { cbData = 0 };
                            if (!NativeMethods.CryptEncodeObject(NativeMethods.MY_ENCODING_TYPE, CMS_SIGNER_INFO, signBlob, IntPtr.Zero, ref CountersignBlob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                            CountersignBlob.pbData = memory.Alloc(CountersignBlob.cbData, false);
                            if (!NativeMethods.CryptEncodeObject(NativeMethods.MY_ENCODING_TYPE, CMS_SIGNER_INFO, signBlob, CountersignBlob.pbData, ref CountersignBlob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));

                            res.Add(new SignCountersignAttribute(this, oid, CountersignBlob, attrblob, hMsg));
                        }
                        break;
                    // The signer's encrypted digest is read in two calls and passed along with the
                    // attribute value.
                    case "1.2.840.113549.1.9.16.2.14":
                        using (var memory = new MemoryManager())
                        {
                            CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB();
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCRYPTED_DIGEST, dwSigner, IntPtr.Zero, ref blob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                            blob.pbData = memory.Alloc(blob.cbData, false);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCRYPTED_DIGEST, dwSigner, blob.pbData, ref blob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));

                            res.Add(new SignTimestampAttribute(this, oid, attrblob, blob));
                        }
                        break;
                    // The message content is read for index dwSigner. When it is empty, as with a
                    // detached signature, the file stream is passed instead of a blob.
                    case "1.2.840.113549.1.9.16.2.20":
                        using (var memory = new MemoryManager())
                        {
                            CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB();
                            if (!NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, dwSigner, IntPtr.Zero, ref blob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                            blob.pbData = memory.Alloc(blob.cbData, false);
                            if (!NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, dwSigner, blob.pbData, ref blob.cbData))
                                throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));

                            if (blob.cbData == 0)
                            {
                                res.Add(new SignTimestampAttribute(this, oid, attrblob, file));
                            }
                            else
                            {
                                res.Add(new SignTimestampAttribute(this, oid, attrblob, blob));
                            }
                        }
                        break;
                    // These two reference attributes need no data beyond their value blob.
                    case "1.2.840.113549.1.9.16.2.21":
                        res.Add(new SignCompleteCertificateRefsAttribute(this, oid, attrblob));
                        break;
                    case "1.2.840.113549.1.9.16.2.22":
                        res.Add(new SignCompleteRevocationRefsAttribute(this, oid, attrblob));
                        break;
                }
            }
            return res.ToArray();
        }

        //проверка является ли подпись прикрепленной
        private bool IsAttachedSign(Stream sign)
        {
            // Any parse or format failure is caught, so this method only returns a flag and never
            // throws.
            var res = false;
            try
            {
                // The expected path is ContentInfo: an OID equal to signedData, then a context
                // wrapper, then the SignedData sequence. Its third child is the encapsulated
                // content, with an OID and, when attached, a second child holding the data.
                Sequence seq = new Sequence(null);

                sign.Seek(0, SeekOrigin.Begin);
                seq.Load(sign, true, 5, Int32.MaxValue);
                // The stream is rewound after a successful load. On an exception it stays where
                // the loader left it.
                sign.Seek(0, SeekOrigin.Begin);

                if (seq.m_aChilds.Count < 2) throw new CryptoException("Неверный формат файла (1)!");

                ObjectIdentifier objType = seq.m_aChilds[0] as ObjectIdentifier;
                if (objType == null) throw new CryptoException("Неверный формат файла (2)!");

                if (objType.sValue != szOID_RSA_signedData) throw new CryptoException("Неверный формат файла (3)!");

                CustomC objCustom1 = seq.m_aChilds[1] as CustomC;
                if (objCustom1 == null) throw new CryptoException("Неверный формат файла (4)!");

                if (objCustom1.m_aChilds.Count == 0) throw new CryptoException("Неверный формат файла (5)!");

                Sequence seqCustom = objCustom1.m_aChilds[0] as Sequence;
                if (seqCustom == null) throw new CryptoException("Неверный формат файла (6)!");

                if (seqCustom.m_aChilds.Count < 3) throw new CryptoException("Неверный формат файла (7)!");

                Sequence content = seqCustom.m_aChilds[2] as Sequence;
                if (content == null) throw new CryptoException("Неверный формат файла (8)!");

                // The result is set before the OID checks, but a failing check throws into the
                // catch, which resets it to false.
                if (content.m_aChilds.Count == 2) res = true;

                ObjectIdentifier objOID = content.m_aChilds[0] as ObjectIdentifier;
                if (objOID == null) throw new CryptoException("Неверный формат файла (10)!");

                if (objOID.sValue != szOID_RSA_data) throw new CryptoException("Неверный формат файла (11)!");


            }
            catch
            {
                res = false;
            }
            return res;
        }

        /// <summary>
        /// Turns a detached signature into one carrying the document. It checks the same structure
        /// as IsAttachedSign, requires the encapsulated content to hold only its OID, then appends
        /// the file bytes and saves the whole tree to merge.
        /// </summary>
        public void Merge(Stream file, Stream sign, Stream merge)
        {
            Sequence seq = new Sequence(null);

            //parse sign file
            sign.Seek(0, SeekOrigin.Begin);
            seq.Load(sign, true, Int32.MaxValue, Int32.MaxValue);
            if (seq.m_aChilds.Count < 2) throw new CryptoException("Неверный формат файла (1)!");

            ObjectIdentifier objType = seq.m_aChilds[0] as ObjectIdentifier;
            if (objType == null) throw new CryptoException("Неверный формат файла (2)!");
            if (objType.sValue != szOID_RSA_signedData) throw new CryptoException("Неверный формат файла (3)!");

            CustomC objCustom1 = seq.m_aChilds[1] as CustomC;
            if (objCustom1 == null) throw new CryptoException("Неверный формат файла (4)!");

            if (objCustom1.m_aChilds.Count == 0) throw new CryptoException("Неверный формат файла (5)!");

            Sequence seqCustom = objCustom1.m_aChilds[0] as Sequence;
            if (seqCustom == null) throw new CryptoException("Неверный формат файла (6)!");

            if (seqCustom.m_aChilds.Count < 3) throw new CryptoException("Неверный формат файла (7)!");

            Sequence content = seqCustom.m_aChilds[2] as Sequence;
            if (content == null) throw new CryptoException("Неверный формат файла (8)!");

            // перетираем данные в подписи (хак)
            content.m_iTag = 0x00;

            // Exactly one child means the content is detached; a signature that already carries
            // data is rejected.
            if (content.m_aChilds.Count != 1) throw new CryptoException("Неверный формат файла (9)!");

            ObjectIdentifier objOID = content.m_aChilds[0] as ObjectIdentifier;
            if (objOID == null) throw new CryptoException("Неверный формат файла (10)!");

            if (objOID.sValue != szOID_RSA_data) throw new CryptoException("Неверный формат файла (11)!");

            // add data refs in sign

            CustomC objCustom2 = new CustomC(content, 0xa0);
            objCustom2.m_iTag = 0x00;
            content.m_aChilds.Add(objCustom2);

            CustomC objCustom3 = new CustomC(objCustom2, 0x24);
            objCustom3.m_iTag = 0x00;
            objCustom2.m_aChilds.Add(objCustom3);

            OctetString objData = new OctetString(objCustom3);
            objCustom3.m_aChilds.Add(objData);

            // The whole file is buffered in memory. file.Length requires a stream that supports
            // seeking.
            var doc = new byte[file.Length];
            file.Seek(0, SeekOrigin.Begin);
            file.Read(doc, 0, doc.Length);
            objData.m_aByteValue.AddRange(doc);

            // merge is truncated so that no old bytes remain after the saved tree.
            merge.SetLength(0);
            seq.Save(merge);
        }

        /// <summary>
        /// Returns the SHA-256 of the message content, or null when the content is empty or cannot
        /// be read.
        /// </summary>
        private byte[] GetContentHash(IntPtr hMsg)
        {
            byte[] res = null;

            uint len = 0;
            if (NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, 0, IntPtr.Zero, ref len) && len > 0)
            {
                using (MemoryManager memory = new MemoryManager())
                {
                    IntPtr content = memory.Alloc(len, false);
                    if (NativeMethods.CryptMsgGetParam(hMsg, NativeMethods.CMSG_CONTENT_PARAM, 0, content, ref len))
                    {
                        var buff = new byte[1024 * 1024];
                        using (var sha256 = new SHA256Managed())
                        {
                            long offset = 0;
                            // Example for a content length of 2.5 MiB: the blocks are 1048576,
                            // 1048576 and 524288 bytes. The cast is safe because a block is never
                            // larger than buff.Length.
                            while (offset < len)
                            {
                                int block = (int)Math.Min(buff.Length, len - offset);
                                Marshal.Copy(new IntPtr(content.ToInt64() + offset), buff, 0, block);
                                offset += block;
                                sha256.TransformBlock(buff, 0, block, null, 0);
                            }

                            // An empty final block completes the hash after all data has gone
                            // through TransformBlock, and the result is taken only after this
                            // call.
                            sha256.TransformFinalBlock(buff, 0, 0);
                            res = sha256.Hash;
                        }
                    }
                }
            }

            return res;
        }
    }
}
