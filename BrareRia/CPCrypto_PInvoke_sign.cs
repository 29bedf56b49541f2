/*
 * Creates, extends and countersigns CMS SignedData signatures through CryptoAPI P/Invoke, using
 * the certificate held in cert. _Sign either streams a new message through CryptMsgOpenToEncode
 * and the WriteStream callback, or decodes an existing signature, adds a signer and writes the
 * whole message back. DigestSign builds the signer info itself over a digest the caller supplies,
 * and LowSign produces the raw signature value. CounterSign adds countersignatures to one signer
 * or to all of them. The private key comes from _SignAcquireKey, either directly or through
 * LowSign, and each job's native memory lives in a MemoryManager that is disposed when the job
 * ends. The field writeStream is shared with the streaming callback and is cleared when _Sign
 * returns.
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
        /// <summary>
        /// Таймаут (в секундах) запроса штампа времени для подписи.
        /// </summary>
        const int SignTimeStampTimeout = 30;

        /// <summary>
        /// Signs data with the selected certificate into a CMS SignedData in sign. A new message is
        /// streamed into sign through WriteStream; with append and a non-empty sign the message in
        /// it is decoded, the signer is added to it and the whole message is written back.
        /// </summary>
        void _Sign(Stream data, Stream sign, string requiredEKU, SignCertIncludeMode mode, bool attached, bool append, string timeStampURL, string contentOID, Dictionary<string, object> signedAttrs, Dictionary<string, object> unsignedAttrs, bool allowDuplicate)
        {
            // Paired with StopLogicalOperation in the outer finally, so the trace correlation
            // stack stays balanced even when signing throws.
            Trace.CorrelationManager.StartLogicalOperation("Подпись");
            try
            {
                // Owns every native allocation of the job, such as the signer info, the attribute
                // arrays and the certificate blobs. They stay valid until the using block ends,
                // which comes after every CryptMsgClose below.
                using (MemoryManager mm = new MemoryManager())
                {
                    uint keySpec;
                    bool callerFree;
                    // The key is acquired before any other step. The inner finally releases it
                    // only when callerFree says this code owns the handle.
                    IntPtr hProv = _SignAcquireKey(mm, out keySpec, out callerFree);
                    try
                    {
                        // The EKU check runs only when a requiredEKU is given. Otherwise any
                        // selected certificate may sign.
                        if (!string.IsNullOrEmpty(requiredEKU))
                        {
                            // Only the EKU flags are looked at; the chain is built without
                            // revocation checks.
                            X509Chain ekuChain = new X509Chain(storeLocation == StoreLocation.LocalMachine);
                            ekuChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            // Only these two status flags reject the certificate. Other chain
                            // status flags returned by _ValidateCertificate do not stop signing.
                            if ((_ValidateCertificate(cert, requiredEKU, ref ekuChain) & (X509ChainStatusFlags.InvalidExtension | X509ChainStatusFlags.InvalidPolicyConstraints)) != 0)
                                throw new CryptoException("Сертификат не предназначен для этой подписи (" + requiredEKU + ")!");
                        }

                        // Both streams are rewound where possible. A failed seek is ignored, so a
                        // stream that can't seek is used from its current position.
                        try { if (data.CanSeek) data.Seek(0, SeekOrigin.Begin); }
                        catch { }
                        try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
                        catch { }

                        var authAttrs = new Dictionary<string, object>();
                        // Signing time is put in first, so an entry with the same OID in
                        // signedAttrs replaces it. OverrideSigningTime fixes the time; otherwise
                        // the local current time is used.
                        authAttrs[szOID_RSA_signingTime] = OverrideSigningTime ?? DateTime.Now;
                        if (signedAttrs != null)
                            foreach (var kv in signedAttrs) authAttrs[kv.Key] = kv.Value;
                        // When unsignedAttrs is null, _SignAttributes returns an empty list, which
                        // gives a zero count and a null array in the signer info.
                        IntPtr pSigner = _SignerEncodeInfo(mm, hProv, keySpec, _SignAttributes(mm, authAttrs), _SignAttributes(mm, unsignedAttrs));

                        // A new message is built when append is off or sign holds nothing. Reading
                        // sign.Length requires a stream that supports seeking.
                        if (!append || sign.Length == 0)
                        {
                            // Truncated first so that bytes of an older, longer signature don't
                            // trail the newly streamed message.
                            sign.SetLength(0);

                            var certs = _SignCerts(mode);
                            // One CRYPTOAPI_BLOB per certificate, placed contiguously, each
                            // pointing at a copy of the raw DER in mm. For example, with two
                            // certificates the array is 2 * SizeOf(CRYPTOAPI_BLOB) bytes.
                            IntPtr rgCerts = mm.Alloc(certs.Count * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB)));
                            for (int i = 0; i < certs.Count; i++)
                            {
                                var blob = new CRYPTOAPI_BLOB { cbData = (uint)certs[i].RawData.Length, pbData = mm.AllocData(certs[i].RawData) };
                                // Element i goes at base + i * blob size. fDeleteOld is false
                                // because the memory is fresh and holds no earlier structure.
                                Marshal.StructureToPtr(blob, new IntPtr(rgCerts.ToInt64() + i * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), false);
                            }
                            var signedInfo = new CMSG_SIGNED_ENCODE_INFO
                            {
                                cbSize = (uint)Marshal.SizeOf(typeof(CMSG_SIGNED_ENCODE_INFO)),
                                cSigners = 1,
                                rgSigners = pSigner,
                                cCertEncoded = (uint)certs.Count,
                                rgCertEncoded = rgCerts,
                            };

                            // With CMSG_DETACHED_FLAG the content is hashed but not embedded, so
                            // only the signature goes into sign.
                            uint flags = attached ? 0 : CMSG_DETACHED_FLAG;
                            // A content type other than data is carried as an OCTET STRING (CMS).
                            if (!string.IsNullOrEmpty(contentOID)) flags |= CMSG_CMS_ENCAPSULATED_CONTENT_FLAG;

                            // WriteStream writes the encoded output into writeStream. The outer
                            // finally resets it to null.
                            writeStream = sign;
                            // The delegate is kept in a local and protected by GC.KeepAlive after
                            // CryptMsgClose, because native code holds only a function pointer and
                            // output can still arrive until the message is closed.
                            PFN_CMSG_STREAM_OUTPUT output = WriteStream;
                            // Indefinite length lets the content be streamed in chunks without
                            // knowing its total size in advance.
                            var streamInfo = new CMSG_STREAM_INFO
                            {
                                cbContent = CMSG_INDEFINITE_LENGTH,
                                pfnStreamOutput = output,
                            };
                            // A null content OID leaves the default data content type.
                            IntPtr hMsg = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MY_ENCODING_TYPE, flags, CMSG_SIGNED, mm.AllocData(signedInfo), string.IsNullOrEmpty(contentOID) ? null : contentOID, mm.AllocData(streamInfo));
                            if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            try
                            {
                                // The final zero-length update completes the message. All encoded
                                // bytes reach sign through the WriteStream callback.
                                _MsgUpdate(mm, hMsg, data, "Ошибка при вычислении подписи");
                            }
                            finally
                            {
                                // The message is closed before any timestamp is added, so that
                                // sign then holds the complete encoding.
                                NativeMethods.CryptMsgClose(hMsg);
                                GC.KeepAlive(output);
                            }

                            // The timestamp covers the signature value, so it is added to the
                            // finished message.
                            if (!string.IsNullOrEmpty(timeStampURL))
                                AddTimeStamp(sign, 0, timeStampURL, SignTimeStampTimeout, null);
                        }
                        else
                        {
                            // IsAttachedSign inspects the existing signature. When it carries no
                            // content, the message is decoded as detached.
                            bool detached = !IsAttachedSign(sign);
                            IntPtr hMsg = _OpenSignToDecode(mm, sign, detached);
                            try
                            {
                                // The detached content is fed after the signature, so the new
                                // signer's digest can be computed.
                                if (detached)
                                    _MsgUpdate(mm, hMsg, data, "Ошибка при вычислении подписи");

                                // Counted before the new signer is added, so the count equals the
                                // index the new signer gets. For example, two existing signers
                                // give index 2.
                                uint signers = _SignSignerCount(mm, hMsg);
                                if (!allowDuplicate)
                                {
                                    // The issuer and serial number of the selected certificate are
                                    // read from its CERT_INFO through the context handle.
                                    CERT_INFO own = (CERT_INFO)Marshal.PtrToStructure(((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo, typeof(CERT_INFO));
                                    for (uint i = 0; i < signers; i++)
                                    {
                                        // Two calls: the first asks for the size, the second fills
                                        // a buffer of that size.
                                        uint cb = 0;
                                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_SIGNER_CERT_INFO_PARAM, i, IntPtr.Zero, ref cb))
                                            throw new CryptoException("Ошибка при получении информации о подписантах", new Win32Exception(Marshal.GetLastWin32Error()));
                                        IntPtr pInfo = mm.Alloc(cb);
                                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_SIGNER_CERT_INFO_PARAM, i, pInfo, ref cb))
                                            throw new CryptoException("Ошибка при получении информации о подписантах", new Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_INFO other = (CERT_INFO)Marshal.PtrToStructure(pInfo, typeof(CERT_INFO));
                                        // A signer counts as a duplicate when both its encoded
                                        // issuer and its serial number match byte for byte.
                                        if (EqualArrays(_SignBlobBytes(own.Issuer), _SignBlobBytes(other.Issuer)) && EqualArrays(_SignBlobBytes(own.SerialNumber), _SignBlobBytes(other.SerialNumber)))
                                            throw new CryptoException("Файл уже подписан этим сертификатом!");
                                    }
                                }

                                // CryptoAPI computes the new signature from the content digest the
                                // decoded message already holds. For a detached message, that
                                // digest comes from the data fed above.
                                if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_ADD_SIGNER, pSigner))
                                    throw new CryptoException("Ошибка при добавлении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                                // Certificates are added after the signer. _SignAddCerts skips any
                                // certificate whose thumbprint is already in the message.
                                _SignAddCerts(mm, hMsg, mode);

                                byte[] encoded = _SignEncodedMessage(mm, hMsg);
                                // The whole re-encoded message replaces the old contents of sign.
                                sign.SetLength(0);
                                sign.Write(encoded, 0, encoded.Length);
                                // The new signer is the last one.
                                if (!string.IsNullOrEmpty(timeStampURL))
                                    AddTimeStamp(sign, (int)signers, timeStampURL, SignTimeStampTimeout, null);
                            }
                            finally
                            {
                                NativeMethods.CryptMsgClose(hMsg);
                            }
                        }
                    }
                    finally
                    {
                        // When callerFree is false, the provider handle is not owned by this code
                        // and is left open.
                        if (callerFree) NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
            finally
            {
                // Runs after every path, including failures, so the callback target never outlives
                // this call.
                writeStream = null;
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Builds the signer info by hand: the signed attributes (content type data, signing time,
        /// message digest = digest, file name, comment) are encoded, hashed and signed with LowSign,
        /// and the signer is added to existingSign or to a new empty detached SignedData.
        /// </summary>
        public byte[] DigestSign(byte[] digest, byte[] existingSign, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment)
        {
            Trace.CorrelationManager.StartLogicalOperation("Подпись");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // Checked here because cert.Handle is read below, before LowSign acquires the
                    // key and performs its own check.
                    if (cert == null) throw new CryptoException("Не выбран сертификат ключа подписи!");

                    var attrs = new List<CRYPT_ATTRIBUTE>();
                    // Content type (data) is always the first signed attribute. A null result
                    // throws with the last Win32 error.
                    var contentType = _CreateUserOidAttribute(mm, szOID_RSA_contentType, szOID_RSA_data);
                    if (contentType == null) throw new CryptoException("Ошибка при создании атрибута подписи " + szOID_RSA_contentType, new Win32Exception(Marshal.GetLastWin32Error()));
                    attrs.Add(contentType.Value);
                    var userAttrs = new Dictionary<string, object>();
                    // The digest is stored as the messageDigest attribute without change. It must
                    // be the content digest under HashAlgOID, because the signer info names that
                    // algorithm.
                    userAttrs[szOID_RSA_signingTime] = OverrideSigningTime ?? DateTime.Now;
                    userAttrs[szOID_RSA_messageDigest] = digest;
                    // The file name is stored with the prefix "file:". Both optional attributes
                    // are left out when their text is null or empty.
                    if (!string.IsNullOrEmpty(FileName)) userAttrs["1.2.643.2.45.1.1.2"] = "file:" + FileName;
                    if (!string.IsNullOrEmpty(SignComment)) userAttrs["1.2.643.2.45.1.1.1"] = SignComment;
                    attrs.AddRange(_SignAttributes(mm, userAttrs));
                    // The same CRYPT_ATTRIBUTES structure is encoded for signing and placed in the
                    // signer info, so the signed bytes match the attributes carried in the
                    // message.
                    var authAttrs = new CRYPT_ATTRIBUTES { cAttr = (uint)attrs.Count, rgAttr = _SignAllocAttributes(mm, attrs) };

                    // The signature is made over the DER SET OF the signed attributes.
                    IntPtr pAuthAttrs = mm.AllocData(authAttrs);
                    uint cbAttrs = 0;
                    // Two calls: the size first, then the encoding into a buffer of that size.
                    if (!NativeMethods.CryptEncodeObject(NativeMethods.MY_ENCODING_TYPE, PKCS_ATTRIBUTES, pAuthAttrs, IntPtr.Zero, ref cbAttrs))
                        throw new CryptoException("Ошибка при кодировании атрибутов подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    IntPtr pEncAttrs = mm.Alloc(cbAttrs);
                    if (!NativeMethods.CryptEncodeObject(NativeMethods.MY_ENCODING_TYPE, PKCS_ATTRIBUTES, pAuthAttrs, pEncAttrs, ref cbAttrs))
                        throw new CryptoException("Ошибка при кодировании атрибутов подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                    byte[] encAttrs = new byte[cbAttrs];
                    Marshal.Copy(pEncAttrs, encAttrs, 0, encAttrs.Length);

                    // LowHash hashes the encoded attribute set, and LowSign signs that hash value
                    // with the certificate's key.
                    byte[] signature = LowSign(LowHash(encAttrs));
                    // CryptSignHash gives the value in reverse order to the one in the message.
                    Array.Reverse(signature);

                    // The issuer and serial blobs point into the certificate context's native
                    // memory, so cert must stay alive until the message is encoded.
                    CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo, typeof(CERT_INFO));
                    // Version 1 goes with a signer identified by issuer and serial number.
                    var signerInfo = new CMSG_CMS_SIGNER_INFO
                    {
                        dwVersion = 1,
                        SignerId = new CERT_ID
                        {
                            dwIdChoice = CERT_ID_ISSUER_SERIAL_NUMBER,
                            Value = new CERT_ID_UNION { IssuerSerialNumber = new CERT_ISSUER_SERIAL_NUMBER { Issuer = certInfo.Issuer, SerialNumber = certInfo.SerialNumber } },
                        },
                        HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = HashAlgOID },
                        HashEncryptionAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = certInfo.SubjectPublicKeyInfo.Algorithm.pszObjId },
                        EncryptedHash = new CRYPTOAPI_BLOB { cbData = (uint)signature.Length, pbData = mm.AllocData(signature) },
                        AuthAttrs = authAttrs,
                    };

                    // When no existing signature is given, an empty one is built to carry the new
                    // signer.
                    byte[] message = existingSign;
                    if (message == null)
                    {
                        // An empty detached SignedData (no signers) to add the signer to.
                        var signedInfo = new CMSG_SIGNED_ENCODE_INFO { cbSize = (uint)Marshal.SizeOf(typeof(CMSG_SIGNED_ENCODE_INFO)) };
                        // Opened with no stream info, so the encoding is not streamed and is read
                        // back through CMSG_CONTENT_PARAM after the final update.
                        IntPtr hEmpty = NativeMethods.CryptMsgOpenToEncode(NativeMethods.MY_ENCODING_TYPE, CMSG_DETACHED_FLAG, CMSG_SIGNED, mm.AllocData(signedInfo), null, IntPtr.Zero);
                        if (hEmpty == IntPtr.Zero) throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        try
                        {
                            // A single final update with no data completes the empty message.
                            if (!NativeMethods.CryptMsgUpdate(hEmpty, IntPtr.Zero, 0, true))
                                throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            uint cb = 0;
                            // Two calls: the size first, then the bytes, which are decoded again
                            // below.
                            if (!NativeMethods.CryptMsgGetParam(hEmpty, CMSG_CONTENT_PARAM, 0, IntPtr.Zero, ref cb))
                                throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            IntPtr p = mm.Alloc(cb);
                            if (!NativeMethods.CryptMsgGetParam(hEmpty, CMSG_CONTENT_PARAM, 0, p, ref cb))
                                throw new CryptoException("Ошибка при создании подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            message = new byte[cb];
                            Marshal.Copy(p, message, 0, message.Length);
                        }
                        finally
                        {
                            NativeMethods.CryptMsgClose(hEmpty);
                        }
                    }

                    // The message is decoded from memory. Whether it is detached is decided by
                    // IsAttachedSign.
                    using (MemoryStream ms = new MemoryStream(message))
                    {
                        IntPtr hMsg = _OpenSignToDecode(mm, ms, !IsAttachedSign(ms));
                        try
                        {
                            // Counted before adding, so the value equals the index of the new
                            // signer, which AddTimeStamp uses.
                            uint signers = _SignSignerCount(mm, hMsg);
                            // The signer info is added ready-made, so no content and no content
                            // hashing are needed here, even for a detached message.
                            if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_ADD_CMS_SIGNER_INFO, mm.AllocData(signerInfo)))
                                throw new CryptoException("Ошибка при добавлении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            _SignAddCerts(mm, hMsg, mode);
                            byte[] encoded = _SignEncodedMessage(mm, hMsg);
                            if (string.IsNullOrEmpty(TimeStampURL)) return encoded;
                            // The encoded bytes are copied into a stream that can grow, which ms
                            // cannot do because it wraps a fixed array.
                            using (MemoryStream ts = new MemoryStream())
                            {
                                ts.Write(encoded, 0, encoded.Length);
                                AddTimeStamp(ts, (int)signers, TimeStampURL, SignTimeStampTimeout, null);
                                return ts.ToArray();
                            }
                        }
                        finally
                        {
                            NativeMethods.CryptMsgClose(hMsg);
                        }
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Signs the hash value with the certificate's key and returns the value as CryptSignHash
        /// gives it (byte order reversed against CMS and OCSP).
        /// </summary>
        public byte[] LowSign(byte[] hash)
        {
            Trace.CorrelationManager.StartLogicalOperation("Подпись");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    uint keySpec;
                    bool callerFree;
                    IntPtr hProv = _SignAcquireKey(mm, out keySpec, out callerFree);
                    try
                    {
                        IntPtr hHash;
                        // The hash object is created on the signing key's provider with HashAlgID.
                        if (!NativeMethods.CryptCreateHash(hProv, HashAlgID, IntPtr.Zero, 0, out hHash))
                            throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
                        try
                        {
                            // HP_HASHVAL sets the hash value directly, so no data is hashed. The
                            // given hash must have the length HashAlgID produces.
                            if (!NativeMethods.CryptSetHashParam(hHash, HP_HASHVAL, mm.AllocData(hash), 0))
                                throw new CryptoException("Не удалось установить значение хэша!", new Win32Exception(Marshal.GetLastWin32Error()));
                            uint len = 0;
                            // Two calls: the signature size first, then the signature itself.
                            if (!NativeMethods.CryptSignHash(hHash, keySpec, IntPtr.Zero, 0, IntPtr.Zero, ref len))
                                throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            IntPtr pSign = mm.Alloc(len);
                            if (!NativeMethods.CryptSignHash(hHash, keySpec, IntPtr.Zero, 0, pSign, ref len))
                                throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            byte[] res = new byte[len];
                            Marshal.Copy(pSign, res, 0, res.Length);
                            return res;
                        }
                        finally
                        {
                            // The finally blocks destroy the hash before the provider context is
                            // released.
                            NativeMethods.CryptDestroyHash(hHash);
                        }
                    }
                    finally
                    {
                        if (callerFree) NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        /// <summary>
        /// Countersigns signer number Signer (a negative number: every signer) of the signature in
        /// sign, adds the certificates of mode and writes the re-encoded message back to sign.
        /// </summary>
        public override void CounterSign(Stream sign, SignCertIncludeMode mode, int Signer)
        {
            Trace.CorrelationManager.StartLogicalOperation("Контрподпись");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    uint keySpec;
                    bool callerFree;
                    IntPtr hProv = _SignAcquireKey(mm, out keySpec, out callerFree);
                    try
                    {
                        // Decoded as detached when there is no content. Countersigning signs only
                        // an existing signature value, so no content is fed.
                        IntPtr hMsg = _OpenSignToDecode(mm, sign, !IsAttachedSign(sign));
                        try
                        {
                            int numSigners = (int)_SignSignerCount(mm, hMsg);
                            // There must be at least one signer, and Signer must be below the
                            // count. A negative Signer covers all of them. For example, with three
                            // signers, Signer = -1 gives indexes 0 to 2, and Signer = 1 gives only
                            // 1.
                            if (numSigners <= 0 || Signer >= numSigners) throw new CryptoException("Неверный номер подписи!");
                            int j, jend;
                            if (Signer < 0) { j = 0; jend = numSigners; }
                            else { j = Signer; jend = Signer + 1; }

                            // A countersignature carries signing time as its only signed attribute
                            // and has no unsigned attributes.
                            var authAttrs = new Dictionary<string, object>();
                            authAttrs[szOID_RSA_signingTime] = OverrideSigningTime ?? DateTime.Now;
                            IntPtr pSigner = _SignerEncodeInfo(mm, hProv, keySpec, _SignAttributes(mm, authAttrs), null);
                            for (int sig = j; sig < jend; sig++)
                            {
                                // One countersigner is added per call, and the same signer info is
                                // reused for each selected signer.
                                if (!NativeMethods.CryptMsgCountersign(hMsg, (uint)sig, 1, pSigner))
                                    throw new CryptoException("Ошибка при создании контрподписи", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            _SignAddCerts(mm, hMsg, mode);

                            // The re-encoded message, including the countersignatures and added
                            // certificates, replaces the contents of sign.
                            byte[] encoded = _SignEncodedMessage(mm, hMsg);
                            sign.SetLength(0);
                            sign.Write(encoded, 0, encoded.Length);
                        }
                        finally
                        {
                            NativeMethods.CryptMsgClose(hMsg);
                        }
                    }
                    finally
                    {
                        if (callerFree) NativeMethods.CryptReleaseContext(hProv, 0);
                    }
                }
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        #region helpers of the signing jobs

        /// <summary>
        /// Acquires the private key of the selected certificate and sets the container password
        /// when there is one. The context is to be released only when callerFree comes back true.
        /// </summary>
        IntPtr _SignAcquireKey(MemoryManager mm, out uint keySpec, out bool callerFree)
        {
            if (cert == null) throw new CryptoException("Не выбран сертификат ключа подписи!");
            IntPtr hProv = IntPtr.Zero;
            keySpec = 0;
            // Defaults to true, and the acquire call overwrites it.
            callerFree = true;
            // The cache flag keeps the handle with the certificate. The compare flag makes
            // acquisition check that the key matches the certificate's public key.
            uint flags = CRYPT_ACQUIRE_CACHE_FLAG | CRYPT_ACQUIRE_COMPARE_KEY_FLAG;
            // In silent mode, acquisition fails rather than showing any provider UI.
            if (Silent) flags |= CRYPT_ACQUIRE_SILENT_FLAG;
            if (!NativeMethods.CryptAcquireCertificatePrivateKey(cert.Handle, flags, IntPtr.Zero, ref hProv, ref keySpec, ref callerFree))
                throw new CryptoException("Не удалось получить закрытый ключ сертификата подписи!", new Win32Exception(Marshal.GetLastWin32Error()));
            // The same container password is applied to both the key exchange PIN and the
            // signature PIN.
            if (_ContPass != null)
            {
                IntPtr pass = mm.AllocData(_ContPass);
                try
                {
                    if (!NativeMethods.CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, pass, 0))
                        throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                    if (!NativeMethods.CryptSetProvParam(hProv, PP_SIGNATURE_PIN, pass, 0))
                        throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                finally
                {
                    // The password copy is freed right after use, instead of staying in mm until
                    // the job ends.
                    mm.Free(pass);
                }
            }
            return hProv;
        }

        /// <summary>
        /// Certificates that go into a signature: the signer's certificate alone for OnlyLast, the
        /// chain without its self-signed root for ExcludeRoot. The signer's certificate is first.
        /// </summary>
        List<X509Certificate2> _SignCerts(SignCertIncludeMode mode)
        {
            // The signer's certificate is always first. For every mode other than ExcludeRoot, it
            // is the only one.
            var certs = new List<X509Certificate2> { cert };
            // With no chain, ExcludeRoot also gives only the signer's certificate.
            if (mode == SignCertIncludeMode.ExcludeRoot && chain != null)
            {
                foreach (X509ChainElement el in chain.ChainElements)
                {
                    // The signer's own chain element is skipped because it is already in the list.
                    if (el.Certificate.Thumbprint == cert.Thumbprint) continue;
                    // An element whose subject and issuer names match byte for byte is treated as
                    // a self-signed root and left out.
                    if (EqualArrays(el.Certificate.SubjectName.RawData, el.Certificate.IssuerName.RawData)) continue;
                    certs.Add(el.Certificate);
                }
            }
            return certs;
        }

        /// <summary>
        /// Adds to a decoded message those certificates of mode that it does not hold yet.
        /// </summary>
        void _SignAddCerts(MemoryManager mm, IntPtr hMsg, SignCertIncludeMode mode)
        {
            // The certificate count is read as a 32-bit value into a buffer of that size.
            uint cb = (uint)Marshal.SizeOf(typeof(Int32));
            IntPtr pCount = mm.Alloc(cb);
            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CERT_COUNT_PARAM, 0, pCount, ref cb))
                throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
            int count = Marshal.ReadInt32(pCount);
            var present = new List<string>();
            for (int i = 0; i < count; i++)
            {
                cb = 0;
                if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CERT_PARAM, (uint)i, IntPtr.Zero, ref cb))
                    throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                IntPtr pCert = mm.Alloc(cb);
                if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_CERT_PARAM, (uint)i, pCert, ref cb))
                    throw new CryptoException("Ошибка при разборе подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                byte[] raw = new byte[cb];
                Marshal.Copy(pCert, raw, 0, raw.Length);
                // Certificates already in the message are recorded by thumbprint, which is the
                // only thing compared.
                present.Add(new X509Certificate2(raw).Thumbprint);
            }
            foreach (var c in _SignCerts(mode))
            {
                if (present.Contains(c.Thumbprint)) continue;
                var blob = new CRYPTOAPI_BLOB { cbData = (uint)c.RawData.Length, pbData = mm.AllocData(c.RawData) };
                if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_ADD_CERT, mm.AllocData(blob)))
                    throw new CryptoException("Ошибка при добавлении сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
                // Recorded after adding, so a certificate listed twice by _SignCerts is added only
                // once.
                present.Add(c.Thumbprint);
            }
        }

        /// <summary>
        /// One attribute per entry, through _CreateUserAttribute; null gives an empty list.
        /// </summary>
        List<CRYPT_ATTRIBUTE> _SignAttributes(MemoryManager mm, Dictionary<string, object> attrs)
        {
            var res = new List<CRYPT_ATTRIBUTE>();
            if (attrs == null) return res;
            foreach (var kv in attrs)
            {
                // A null result from _CreateUserAttribute throws with the last Win32 error and
                // names the OID.
                var attr = _CreateUserAttribute(mm, kv.Key, kv.Value);
                if (attr == null) throw new CryptoException("Ошибка при создании атрибута подписи " + kv.Key, new Win32Exception(Marshal.GetLastWin32Error()));
                res.Add(attr.Value);
            }
            return res;
        }

        /// <summary>
        /// Copies the attributes into one native array owned by mm; an empty list gives IntPtr.Zero.
        /// </summary>
        IntPtr _SignAllocAttributes(MemoryManager mm, List<CRYPT_ATTRIBUTE> attrs)
        {
            if (attrs == null || attrs.Count == 0) return IntPtr.Zero;
            int size = Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE));
            // A contiguous array in which element i sits at rg + i * size. For example, three
            // attributes take 3 * SizeOf(CRYPT_ATTRIBUTE) bytes.
            IntPtr rg = mm.Alloc(attrs.Count * size);
            for (int i = 0; i < attrs.Count; i++)
                Marshal.StructureToPtr(attrs[i], new IntPtr(rg.ToInt64() + i * size), false);
            return rg;
        }

        /// <summary>
        /// The selected certificate as a signer with the given key and attributes, in memory owned
        /// by mm. The signer is left for CryptoAPI to identify by issuer and serial number.
        /// </summary>
        IntPtr _SignerEncodeInfo(MemoryManager mm, IntPtr hProv, uint keySpec, List<CRYPT_ATTRIBUTE> authAttrs, List<CRYPT_ATTRIBUTE> unauthAttrs)
        {
            var signer = new CMSG_SIGNER_ENCODE_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(CMSG_SIGNER_ENCODE_INFO)),
                pCertInfo = ((CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT))).pCertInfo,
                hCryptProv = hProv,
                dwKeySpec = keySpec,
                HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = HashAlgOID },
                cAuthAttr = (uint)(authAttrs == null ? 0 : authAttrs.Count),
                rgAuthAttr = _SignAllocAttributes(mm, authAttrs),
                cUnauthAttr = (uint)(unauthAttrs == null ? 0 : unauthAttrs.Count),
                rgUnauthAttr = _SignAllocAttributes(mm, unauthAttrs),
            };
            return mm.AllocData(signer);
        }

        /// <summary>
        /// Reads the whole signature stream from its start and decodes it; the handle is to be
        /// closed with CryptMsgClose.
        /// </summary>
        IntPtr _OpenSignToDecode(MemoryManager mm, Stream sign, bool detached)
        {
            // A failed seek is ignored, so a stream that can't seek is read from its current
            // position.
            try { if (sign.CanSeek) sign.Seek(0, SeekOrigin.Begin); }
            catch { }
            byte[] b = new byte[sign.Length];
            // A single Read call is made. Only the sz bytes it returns are copied and decoded,
            // even if that is fewer than Length.
            int sz = sign.Read(b, 0, b.Length);
            IntPtr pb = mm.Alloc(b.Length);
            Marshal.Copy(b, 0, pb, sz);

            // Message type 0 lets CryptoAPI take the type from the data. The detached flag is set
            // when the content is not inside the signature.
            IntPtr hMsg = NativeMethods.CryptMsgOpenToDecode(NativeMethods.MY_ENCODING_TYPE, detached ? CMSG_DETACHED_FLAG : 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (hMsg == IntPtr.Zero) throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));
            if (!NativeMethods.CryptMsgUpdate(hMsg, pb, (uint)sz, true))
            {
                // The error code is taken before CryptMsgClose, so the close call cannot overwrite
                // it.
                int err = Marshal.GetLastWin32Error();
                NativeMethods.CryptMsgClose(hMsg);
                throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(err));
            }
            return hMsg;
        }

        /// <summary>
        /// Feeds data into the message in BufferSize chunks; the last update passes zero bytes
        /// with fFinal set. A failed update throws with the caller's error text.
        /// </summary>
        void _MsgUpdate(MemoryManager mm, IntPtr hMsg, Stream data, string error)
        {
            byte[] buf = new byte[BufferSize];
            IntPtr bufPtr = mm.Alloc(buf.Length);
            int read;
            do
            {
                // Reading continues until the stream returns 0, and that empty update is the final
                // one. For example, 100 bytes with a BufferSize of 64 give updates of 64, 36 and
                // then 0. An empty stream gives only the final update.
                read = data.Read(buf, 0, buf.Length);
                Marshal.Copy(buf, 0, bufPtr, read);
                if (!NativeMethods.CryptMsgUpdate(hMsg, bufPtr, (uint)read, read == 0))
                    throw new CryptoException(error, new Win32Exception(Marshal.GetLastWin32Error()));
            }
            while (read > 0);
        }

        /// <summary>
        /// Reads CMSG_SIGNER_COUNT_PARAM as a 32-bit value into a buffer of that size and returns
        /// it as unsigned.
        /// </summary>
        uint _SignSignerCount(MemoryManager mm, IntPtr hMsg)
        {
            uint cb = (uint)Marshal.SizeOf(typeof(Int32));
            IntPtr pCount = mm.Alloc(cb);
            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_SIGNER_COUNT_PARAM, 0, pCount, ref cb))
                throw new CryptoException("Ошибка при получении информации о подписантах", new Win32Exception(Marshal.GetLastWin32Error()));
            return (uint)Marshal.ReadInt32(pCount);
        }

        /// <summary>
        /// Returns the whole current encoding of the message, including any signers,
        /// countersignatures and certificates added since it was decoded. Two calls are made: the
        /// size first, then the bytes.
        /// </summary>
        byte[] _SignEncodedMessage(MemoryManager mm, IntPtr hMsg)
        {
            uint cb = 0;
            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, IntPtr.Zero, ref cb))
                throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
            IntPtr p = mm.Alloc(cb);
            if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCODED_MESSAGE, 0, p, ref cb))
                throw new CryptoException("Ошибка при вычислении подписи", new Win32Exception(Marshal.GetLastWin32Error()));
            byte[] res = new byte[cb];
            Marshal.Copy(p, res, 0, res.Length);
            return res;
        }

        /// <summary>
        /// Copies a blob into a managed array. A zero length skips the copy, so pbData is not read.
        /// </summary>
        static byte[] _SignBlobBytes(CRYPTOAPI_BLOB blob)
        {
            byte[] res = new byte[blob.cbData];
            if (res.Length > 0) Marshal.Copy(blob.pbData, res, 0, res.Length);
            return res;
        }

        #endregion
    }
}
