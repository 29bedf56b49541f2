/*
 * Builds and reads RFC 3161 time-stamp structures (request, TSTInfo token and response) as ASN1
 * trees, and adds a time stamp to an existing CMS signature through CryptoAPI. The parse methods
 * load DER through _LoadTimeStampAsn, check fields by position or by tag, fill an info object, and
 * wrap any other exception in a CryptoException whose message carries a numbered reason. The
 * create methods build Sequence trees and save them to bytes; a token is TSTInfo signed by
 * SignATS, and a response embeds a freshly created token. GetTimestampForData sends a request over
 * HTTP and checks the answer against it, and AddTimeStamp stores the result as an unsigned
 * attribute of one signer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ASN1;
using ASN1.Types;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// RFC 3161 TimeStampReq: version, messageImprint, reqPolicy, nonce, certReq, [0] extensions.
        /// </summary>
        public TimeRequestInfo ParseTimeRequest(byte[] Request)
        {
            // Shared message prefix; each failed check appends its own number in parentheses, so
            // the failing check can be identified from the text alone, with "(1)" coming from
            // _LoadTimeStampAsn.
            const string err = "Неверный формат запроса штампа времени";
            var res = new TimeRequestInfo();
            try
            {
                // The whole buffer must be one SEQUENCE; trailing or missing bytes are refused
                // before any field is read.
                Sequence req = _LoadTimeStampAsn(Request, err);
                if (req.m_aChilds.Count < 2) throw new CryptoException(err + " (2)!");
                // The || short-circuits, so the cast to Integer only runs after the tag has been
                // checked; a version other than 1 is refused.
                if (req.m_aChilds[0].m_iType != (byte)ASNType.Integer || ((Integer)req.m_aChilds[0]).iValue != 1)
                    throw new CryptoException(err + " (3)!");
                // messageImprint sits at index 1 and fills HashAlg and HashValue on res.
                _ParseMessageImprint(req.m_aChilds[1], res, err);
                // Optional fields are recognised by tag, not position, so their order is not
                // enforced and a repeated field overwrites the earlier value.
                for (int i = 2; i < req.m_aChilds.Count; i++)
                {
                    Base item = req.m_aChilds[i];
                    switch (item.m_iType)
                    {
                        case (byte)ASNType.ObjectIdentifier:
                            res.Policy = ((ObjectIdentifier)item).sValue;
                            break;
                        case (byte)ASNType.Integer:
                            // The nonce stays as raw INTEGER content bytes rather than a number,
                            // so nonces wider than a long survive intact and can be compared byte
                            // by byte later.
                            res.Nonce = item.m_aByteValue.ToArray();
                            break;
                        case (byte)ASNType.Boolean:
                            res.CertReq = ((ASN1.Types.Boolean)item).bValue;
                            break;
                        // Extensions are accepted but not read.
                        case 0xA0: // extensions
                            break;
                        default:
                            throw new CryptoException(err + " (4)!");
                    }
                }
            }
            catch (Exception ex) when (!(ex is CryptoException))
            {
                // Only exceptions that are not already CryptoException (casts, ASN1 load errors)
                // are wrapped; numbered CryptoExceptions pass through unchanged.
                throw new CryptoException(err + "!", ex);
            }
            // Reached only when every check passed, so Valid is never true on a partly parsed
            // request.
            res.Valid = true;
            return res;
        }

        /// <summary>
        /// Writes fields in TSTReq order: version 1, messageImprint, then policy, nonce and certReq
        /// only when set; no extensions are written.
        /// </summary>
        public byte[] CreateTimeRequest(TimeRequestInfo tsi)
        {
            Sequence req = new Sequence(null);
            Integer version = new Integer(req);
            version.iValue = 1;
            req.m_aChilds.Add(version);
            req.m_aChilds.Add(_CreateMessageImprint(req, tsi.HashAlg, tsi.HashValue));
            if (!string.IsNullOrEmpty(tsi.Policy))
                req.m_aChilds.Add(new ObjectIdentifier(req) { sValue = tsi.Policy });
            // A null or empty nonce omits the field; otherwise the bytes become the INTEGER
            // content as given.
            if (tsi.Nonce != null && tsi.Nonce.Length > 0)
                req.m_aChilds.Add(new Integer(req) { m_aByteValue = new List<byte>(tsi.Nonce) });
            // certReq DEFAULT FALSE: в DER пишется только TRUE
            if (tsi.CertReq)
                req.m_aChilds.Add(new ASN1.Types.Boolean(req) { bValue = true });

            using (MemoryStream ms = new MemoryStream())
            {
                // Save serialises the whole tree, children included, as DER.
                req.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Public entry point; errors always surface as exceptions.
        /// </summary>
        public TimeStampTokenInfo ParseTimeStampToken(byte[] timestamp)
        {
            return ParseTimeStampToken(timestamp, true);
        }

        /// <summary>
        /// With throwOnError false (a timestamp attribute of a checked signature) a token that cannot
        /// be read gives Valid false and the reason in Error instead of an exception.
        /// </summary>
        TimeStampTokenInfo ParseTimeStampToken(byte[] timestamp, bool throwOnError)
        {
            const string err = "Неверный формат штампа времени";
            // RawData keeps the token exactly as received, which AddTimeStamp later embeds
            // unchanged.
            var res = new TimeStampTokenInfo() { RawData = timestamp };
            // Paired with StopLogicalOperation in finally, so the trace scope closes on every
            // path.
            Trace.CorrelationManager.StartLogicalOperation("Разбор штампа времени");
            try
            {
                byte[] content;
                // CheckA checks the CMS signature in Base mode and returns the encapsulated
                // content; only the first signer is kept.
                List<SignInfo> signs = CheckA(timestamp, SignCheckMode.Base, out content);
                res.signInfo = signs.FirstOrDefault();
                // Without content there is no TSTInfo to read; the signer's own error text is
                // preferred when it has one.
                if (content == null || content.Length == 0)
                    throw new CryptoException(res.signInfo != null && !string.IsNullOrEmpty(res.signInfo.Error) ? res.signInfo.Error : err + " (0)!");
                // TSTInfo, вложенный как OCTET STRING
                if (content[0] == (byte)ASNType.OctetString)
                {
                    // Some tokens wrap TSTInfo in an OCTET STRING; it is unwrapped once so content
                    // starts with the TSTInfo SEQUENCE.
                    var os = new OctetString(null);
                    using (MemoryStream ms = new MemoryStream(content))
                        os.Load(ms);
                    content = os.m_aByteValue.ToArray();
                }

                // This inner try only turns parsing failures into CryptoException; the outer catch
                // then decides between throwing and returning Valid false.
                try
                {
                    Sequence tst = _LoadTimeStampAsn(content, err);
                    List<Base> c = tst.m_aChilds;
                    // The first five fields are required: version, policy, messageImprint,
                    // serialNumber and genTime.
                    if (c.Count < 5) throw new CryptoException(err + " (2)!");
                    if (c[0].m_iType != (byte)ASNType.Integer || ((Integer)c[0]).iValue != 1)
                        throw new CryptoException(err + " (3)!");
                    if (c[1].m_iType != (byte)ASNType.ObjectIdentifier) throw new CryptoException(err + " (4)!");
                    res.Policy = ((ObjectIdentifier)c[1]).sValue;
                    _ParseMessageImprint(c[2], res, err);
                    if (c[3].m_iType != (byte)ASNType.Integer) throw new CryptoException(err + " (5)!");
                    // The serial is stored as the upper-cased printable form of the INTEGER, the
                    // same text form CreateTimeStampToken reads back as hex.
                    res.TimeStampTokenSerial = c[3].GetPrintableValue().ToUpper();
                    if (c[4].m_iType != (byte)ASNType.GeneralizedTime) throw new CryptoException(err + " (6)!");
                    // genTime is normalised to UTC before it is stored.
                    res.TimeStampDateUTC = ((GeneralizedTime)c[4]).dtValue.ToUniversalTime();

                    // Remaining optional fields are matched by tag, so order is not checked and a
                    // repeated field overwrites.
                    for (int i = 5; i < c.Count; i++)
                    {
                        switch (c[i].m_iType)
                        {
                            case (byte)ASNType.Sequence: // accuracy
                                res.accuracy = new TimeStampTokenInfo.Accuracy();
                                // Each child of the accuracy SEQUENCE fills one component; a child
                                // with an unknown tag rejects the token.
                                foreach (Base a in c[i].m_aChilds)
                                {
                                    // millis [0] и micros [1] - IMPLICIT INTEGER
                                    int v = 0;
                                    // Content bytes are read big-endian: bytes 0x01 0xF4 give
                                    // 1*256 + 244 = 500.
                                    foreach (byte b in a.m_aByteValue) v = (v << 8) + b;
                                    switch (a.m_iType)
                                    {
                                        // Seconds use the universal INTEGER tag, while millis and
                                        // micros arrive under context tags 0x80 and 0x81.
                                        case (byte)ASNType.Integer: res.accuracy.Seconds = v; break;
                                        case 0x80: res.accuracy.Milliseconds = v; break;
                                        case 0x81: res.accuracy.Microseconds = v; break;
                                        default: throw new CryptoException(err + " (7)!");
                                    }
                                }
                                break;
                            case (byte)ASNType.Boolean:
                                res.Ordering = ((ASN1.Types.Boolean)c[i]).bValue;
                                break;
                            case (byte)ASNType.Integer:
                                res.Nonce = c[i].m_aByteValue.ToArray();
                                break;
                            // The explicit [0] must hold exactly one GeneralName.
                            case 0xA0: // tsa [0] GeneralName
                                if (c[i].m_aChilds.Count != 1) throw new CryptoException(err + " (8)!");
                                Base name = c[i].m_aChilds[0];
                                // directoryName [4] must wrap exactly one Name, whose raw DER is
                                // handed to CryptoAPI for decoding.
                                if (name.m_iType == 0xA4) // directoryName
                                {
                                    if (name.m_aChilds.Count != 1) throw new CryptoException(err + " (9)!");
                                    byte[] raw = name.m_aChilds[0].m_aRaw.ToArray();
                                    using (MemoryManager mm = new MemoryManager())
                                    {
                                        // CERT_NAME_INFO holds pointers into pName, so it is
                                        // turned into a string before the native buffers leave
                                        // scope.
                                        IntPtr pRaw = mm.AllocData(raw);
                                        // Two-call pattern: the first call with a null buffer only
                                        // reports the needed size in cbName, the second fills the
                                        // buffer.
                                        uint cbName = 0;
                                        if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, pRaw, (uint)raw.Length, 0, IntPtr.Zero, ref cbName))
                                            throw new CryptoException("Ошибка при разборе имени TSA", new Win32Exception(Marshal.GetLastWin32Error()));
                                        IntPtr pName = mm.Alloc(cbName, false);
                                        if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, pRaw, (uint)raw.Length, 0, pName, ref cbName))
                                            throw new CryptoException("Ошибка при разборе имени TSA", new Win32Exception(Marshal.GetLastWin32Error()));
                                        CERT_NAME_INFO nameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(pName, typeof(CERT_NAME_INFO));
                                        string oids, errors;
                                        res.TSA = ConvertCertNameInfoToString(nameInfo, DateTime.Now, out oids, out errors);
                                    }
                                }
                                else // rfc822Name, dNSName, URI - IA5String
                                    res.TSA = Encoding.ASCII.GetString(name.m_aByteValue.ToArray());
                                break;
                            // Extensions are accepted but not read.
                            case 0xA1: // extensions
                                break;
                            default:
                                throw new CryptoException(err + " (10)!");
                        }
                    }
                }
                catch (Exception ex) when (!(ex is CryptoException))
                {
                    throw new CryptoException(err + "!", ex);
                }

                // Подпись без сертификата TSA в штампе принимается (см. TimeStampTokenInfo.ToString)
                SignInfo si = res.signInfo;
                // A signer missing entirely always makes the token invalid; with a signer, either
                // it verified fully or the signature was present with error code 0 and no
                // certificate to check.
                res.Valid = si != null && (si.Valid || (si.Present && si.SignErrorCode == 0 && si.cert == null));
                // Error is set only from the signer; parse failures never reach here because they
                // throw.
                if (si == null)
                    res.Error = "Штамп времени не подписан";
                else if (!si.Valid)
                    res.Error = si.Error;
            }
            catch (Exception ex) when (!throwOnError)
            {
                // Only in the non-throwing mode: every exception, CryptoException included,
                // becomes Valid false with its message in Error.
                res.Valid = false;
                res.Error = ex.Message;
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
            return res;
        }

        /// <summary>
        /// The TSTInfo of tsi signed with the selected (timestamp server) certificate. Policy and
        /// serial (hex) are required; time, accuracy, ordering, nonce and TSA (DN) are written as set.
        /// </summary>
        public byte[] CreateTimeStampToken(TimeStampTokenInfo tsi, SignCertIncludeMode mode)
        {
            // Both are required because TSTInfo has no optional policy or serialNumber.
            if (string.IsNullOrEmpty(tsi.Policy) || string.IsNullOrEmpty(tsi.TimeStampTokenSerial))
                throw new CryptoException("Не заданы политика или серийный номер штампа времени!");

            // Fields are added in TSTInfo order: version, policy, messageImprint, serialNumber,
            // genTime, then accuracy, ordering, nonce and tsa when set.
            Sequence tst = new Sequence(null);
            Integer version = new Integer(tst);
            version.iValue = 1;
            tst.m_aChilds.Add(version);
            tst.m_aChilds.Add(new ObjectIdentifier(tst) { sValue = tsi.Policy });
            tst.m_aChilds.Add(_CreateMessageImprint(tst, tsi.HashAlg, tsi.HashValue));

            Integer serial = new Integer(tst);
            // Spaces are dropped and odd lengths get a leading zero: "ABC" becomes "0ABC" and then
            // bytes 0x0A 0xBC; a non-hex character makes Convert.ToByte throw.
            string hex = tsi.TimeStampTokenSerial.Replace(" ", "");
            if (hex.Length % 2 == 1) hex = "0" + hex;
            for (int i = 0; i < hex.Length; i += 2)
                serial.m_aByteValue.Add(Convert.ToByte(hex.Substring(i, 2), 16));
            tst.m_aChilds.Add(serial);

            // SpecifyKind only relabels the value and does not convert it, so TimeStampDateUTC
            // must already hold UTC time.
            tst.m_aChilds.Add(new GeneralizedTime(tst) { dtValue = DateTime.SpecifyKind(tsi.TimeStampDateUTC, DateTimeKind.Utc) });

            if (tsi.accuracy != null)
            {
                Sequence accuracy = new Sequence(tst);
                // Zero components are left out, so an accuracy with all three at zero is written
                // as an empty SEQUENCE.
                if (tsi.accuracy.Seconds > 0)
                {
                    Integer s = new Integer(accuracy);
                    s.iValue = tsi.accuracy.Seconds;
                    accuracy.m_aChilds.Add(s);
                }
                // millis [0] и micros [1] - IMPLICIT INTEGER
                if (tsi.accuracy.Milliseconds > 0)
                {
                    // Retagging the Integer to 0x80 gives the IMPLICIT form that the parser's case
                    // 0x80 reads back.
                    Integer ms = new Integer(accuracy) { m_iType = 0x80 };
                    ms.iValue = tsi.accuracy.Milliseconds;
                    accuracy.m_aChilds.Add(ms);
                }
                if (tsi.accuracy.Microseconds > 0)
                {
                    Integer mcs = new Integer(accuracy) { m_iType = 0x81 };
                    mcs.iValue = tsi.accuracy.Microseconds;
                    accuracy.m_aChilds.Add(mcs);
                }
                tst.m_aChilds.Add(accuracy);
            }
            // ordering DEFAULT FALSE
            if (tsi.Ordering)
                tst.m_aChilds.Add(new ASN1.Types.Boolean(tst) { bValue = true });
            // The nonce is echoed as raw bytes, as the parser keeps it.
            if (tsi.Nonce != null && tsi.Nonce.Length > 0)
                tst.m_aChilds.Add(new Integer(tst) { m_aByteValue = new List<byte>(tsi.Nonce) });
            if (!string.IsNullOrEmpty(tsi.TSA))
            {
                // tsa [0] EXPLICIT GeneralName, directoryName [4] EXPLICIT Name
                CustomC tsa = new CustomC(tst, 0xA0);
                CustomC directoryName = new CustomC(tsa, 0xA4);
                tsa.m_aChilds.Add(directoryName);
                using (MemoryManager mm = new MemoryManager())
                {
                    // _ConvertSubjectToBlob encodes the TSA string as a DER Name; its bytes are
                    // copied out while mm still holds the buffer.
                    CRYPTOAPI_BLOB nameBlob = _ConvertSubjectToBlob(mm, tsi.TSA);
                    byte[] raw = new byte[nameBlob.cbData];
                    Marshal.Copy(nameBlob.pbData, raw, 0, raw.Length);
                    // The encoded Name goes in through m_aRaw on a Locked Sequence, the same way
                    // pre-encoded DER is embedded elsewhere in this file.
                    Sequence name = new Sequence(directoryName) { Locked = true };
                    name.m_aRaw.AddRange(raw);
                    directoryName.m_aChilds.Add(name);
                }
                tst.m_aChilds.Add(tsa);
            }

            byte[] tstInfo;
            using (MemoryStream ms = new MemoryStream())
            {
                tst.Save(ms);
                tstInfo = ms.ToArray();
            }
            // SignATS signs the saved TSTInfo bytes; mode decides how the signer certificate is
            // included.
            return SignATS(tstInfo, mode);
        }

        /// <summary>
        /// TimeStampResp: PKIStatusInfo (status, statusString into Error, failInfo as the number of
        /// its single set bit into StatusSubCode) and the token.
        /// </summary>
        public TimeStampResponseInfo ParseTimeStampResponse(byte[] timestamp)
        {
            const string err = "Неверный формат ответа штампа времени";
            var res = new TimeStampResponseInfo();
            try
            {
                Sequence resp = _LoadTimeStampAsn(timestamp, err);
                // TimeStampResp has a status and at most one token, so only one or two children
                // are accepted.
                if (resp.m_aChilds.Count < 1 || resp.m_aChilds.Count > 2) throw new CryptoException(err + " (2)!");
                Base status = resp.m_aChilds[0];
                if (status.m_iType != (byte)ASNType.Sequence || status.m_aChilds.Count < 1 || status.m_aChilds[0].m_iType != (byte)ASNType.Integer)
                    throw new CryptoException(err + " (3)!");
                // PKIStatus is the first, required child of PKIStatusInfo.
                res.StatusCode = ((Integer)status.m_aChilds[0]).iValue;
                for (int i = 1; i < status.m_aChilds.Count; i++)
                {
                    Base item = status.m_aChilds[i];
                    switch (item.m_iType)
                    {
                        case (byte)ASNType.Sequence: // statusString, SEQUENCE OF UTF8String
                            // Each statusString child is read as UTF-8 and the lines are joined
                            // with "\n".
                            res.Error = string.Join("\n", item.m_aChilds.Select(a => Encoding.UTF8.GetString(a.m_aByteValue.ToArray())));
                            break;
                        case (byte)ASNType.BitString: // failInfo
                            res.StatusSubCode = ((BitString)item).iBitValue;
                            break;
                        default:
                            throw new CryptoException(err + " (4)!");
                    }
                }
                if (resp.m_aChilds.Count == 2)
                {
                    if (resp.m_aChilds[1].m_iType != (byte)ASNType.Sequence) throw new CryptoException(err + " (5)!");
                    // The token's raw bytes are parsed as a full token in throwing mode, so a
                    // broken token fails the whole response.
                    res.TimeStamp = ParseTimeStampToken(resp.m_aChilds[1].m_aRaw.ToArray(), true);
                }
            }
            catch (Exception ex) when (!(ex is CryptoException))
            {
                throw new CryptoException(err + "!", ex);
            }

            // granted (0), grantedWithMods (1)
            res.Valid = (res.StatusCode == 0 || res.StatusCode == 1) && res.TimeStamp != null && res.TimeStamp.Valid;
            // Error is chosen in order: statusString from the server, then the token's error, then
            // a generic message with the status number.
            if (!res.Valid && string.IsNullOrEmpty(res.Error))
                res.Error = res.TimeStamp != null && !string.IsNullOrEmpty(res.TimeStamp.Error) ? res.TimeStamp.Error :
                    string.Format("Штамп времени не выдан (статус {0})", res.StatusCode);
            return res;
        }

        public byte[] CreateTimeStampResponse(TimeStampResponseInfo tsi, SignCertIncludeMode mode)
        {
            Sequence resp = new Sequence(null);
            Sequence status = new Sequence(resp);
            Integer code = new Integer(status);
            code.iValue = tsi.StatusCode;
            status.m_aChilds.Add(code);
            if (!string.IsNullOrEmpty(tsi.Error))
            {
                Sequence text = new Sequence(status);
                // An OctetString node retagged as UTF8String carries the text bytes of
                // statusString.
                text.m_aChilds.Add(new OctetString(text) { m_iType = (byte)ASNType.UTF8String, m_aByteValue = new List<byte>(Encoding.UTF8.GetBytes(tsi.Error)) });
                status.m_aChilds.Add(text);
            }
            if (tsi.StatusSubCode != null)
            {
                // PKIFailureInfo: установлен бит номер StatusSubCode
                int bit = tsi.StatusSubCode.Value;
                BitString failInfo = new BitString(status);
                // The first content byte counts unused trailing bits; for bit 10 that is 7 - 2 =
                // 5, then one zero byte for bits 0-7, then 0x80 >> 2 = 0x20, which sets bit 10.
                failInfo.m_aByteValue.Add((byte)(7 - bit % 8));
                for (int i = 0; i < bit / 8; i++) failInfo.m_aByteValue.Add(0);
                failInfo.m_aByteValue.Add((byte)(0x80 >> (bit % 8)));
                status.m_aChilds.Add(failInfo);
            }
            resp.m_aChilds.Add(status);
            if (tsi.TimeStamp != null)
            {
                // The signed token is created here and embedded as already-encoded DER.
                Sequence token = new Sequence(resp) { Locked = true };
                token.m_aRaw.AddRange(CreateTimeStampToken(tsi.TimeStamp, mode));
                resp.m_aChilds.Add(token);
            }

            using (MemoryStream ms = new MemoryStream())
            {
                resp.Save(ms);
                return ms.ToArray();
            }
        }

        TimeStampResponseInfo GetTimestampForData(string url, int timeout, byte[] data, bool certReq)
        {
            // Same request with no policy.
            return GetTimestampForData(url, timeout, data, certReq, null);
        }

        /// <summary>
        /// Throws when the server gives no token; a token whose nonce or hash differs from the
        /// request leaves the response (and the token) Valid false.
        /// </summary>
        TimeStampResponseInfo GetTimestampForData(string url, int timeout, byte[] data, bool certReq, string policy)
        {
            Trace.CorrelationManager.StartLogicalOperation("Получение штампа времени");
            try
            {
                // The request carries the hash of data under HashAlgOID and an 8-byte nonce that
                // is filled with random bytes next.
                var req = new TimeRequestInfo()
                {
                    Policy = policy,
                    HashAlg = HashAlgOID,
                    HashValue = LowHash(data),
                    Nonce = new byte[8],
                    CertReq = certReq,
                };
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(req.Nonce);
                byte[] query = CreateTimeRequest(req);

                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.ContentType = "application/timestamp-query";
                // timeout is in seconds; both the connection and the read/write timeouts get it in
                // milliseconds.
                http.Timeout = timeout * 1000;
                http.ReadWriteTimeout = timeout * 1000;
                // ContentLength must be set before the request stream is opened and written.
                http.ContentLength = query.Length;
                using (Stream rs = http.GetRequestStream())
                    rs.Write(query, 0, query.Length);
                byte[] answer;
                // The whole response body is read into memory before parsing.
                using (WebResponse wr = http.GetResponse())
                using (Stream ws = wr.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    ws.CopyTo(ms);
                    answer = ms.ToArray();
                }

                // A malformed response throws here rather than returning Valid false.
                TimeStampResponseInfo res = ParseTimeStampResponse(answer);
                if (res.TimeStamp == null)
                    throw new CryptoException("Сервер не выдал штамп времени: " + res.Error);
                // The token must echo the request's nonce, hash algorithm OID and hash value, or
                // it may belong to a different request.
                if (!EqualArrays(res.TimeStamp.Nonce, req.Nonce, true) || res.TimeStamp.HashAlg != req.HashAlg || !EqualArrays(res.TimeStamp.HashValue, req.HashValue, false))
                {
                    // Both the response and its token are marked invalid so neither can be used on
                    // its own.
                    res.Valid = res.TimeStamp.Valid = false;
                    res.Error = res.TimeStamp.Error = "Штамп времени не соответствует запросу!";
                }
                return res;
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        public int AddTimeStamp(Stream sign, int Signer, string TimeStampURL, int Timeout, string Policy)
        {
            Trace.CorrelationManager.StartLogicalOperation("Добавление штампа времени");
            try
            {
                using (MemoryManager mm = new MemoryManager())
                {
                    // The signature is opened detached when the stream does not hold attached
                    // data.
                    IntPtr hMsg = _OpenSignToDecode(mm, sign, !IsAttachedSign(sign));
                    try
                    {
                        // The signer count is an Int32, so a buffer of that size is enough.
                        uint pcbData = (uint)Marshal.SizeOf(typeof(Int32));
                        IntPtr pnumSigners = mm.Alloc(pcbData);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_COUNT_PARAM, 0, pnumSigners, ref pcbData))
                            throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        // Signer is a zero-based index and must be below the signer count.
                        if (Signer < 0 || Signer >= Marshal.ReadInt32(pnumSigners)) throw new CryptoException("Неверный номер подписи!");

                        // штамп ставится на значение подписи
                        pcbData = 0;
                        // Two-call pattern again: size first, then the digest bytes into a buffer
                        // of that size.
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCRYPTED_DIGEST, (uint)Signer, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                        IntPtr pDigest = mm.Alloc(pcbData, false);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, CMSG_ENCRYPTED_DIGEST, (uint)Signer, pDigest, ref pcbData))
                            throw new CryptoException("Файл подписи поврежден", new Win32Exception(Marshal.GetLastWin32Error()));
                        byte[] digest = new byte[pcbData];
                        Marshal.Copy(pDigest, digest, 0, digest.Length);

                        // certReq is true, so the time-stamp server is asked to include its
                        // certificate in the token.
                        TimeStampResponseInfo ts = GetTimestampForData(TimeStampURL, Timeout, digest, true, Policy);
                        // Any mismatch, bad status or invalid token stops here, before the
                        // signature is modified.
                        if (!ts.Valid) throw new CryptoException("Ошибка при получении штампа времени: " + ts.Error);

                        // Attribute ::= SEQUENCE { OID, SET { TimeStampToken } }
                        Sequence attr = new Sequence(null);
                        // id-aa-signatureTimeStampToken, the attribute type for a signature time
                        // stamp.
                        attr.m_aChilds.Add(new ObjectIdentifier(attr) { sValue = "1.2.840.113549.1.9.16.2.14" });
                        Set values = new Set(attr);
                        Sequence token = new Sequence(values) { Locked = true };
                        // The token bytes are stored exactly as received from the server.
                        token.m_aRaw.AddRange(ts.TimeStamp.RawData);
                        values.m_aChilds.Add(token);
                        attr.m_aChilds.Add(values);
                        byte[] encoded;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            attr.Save(ms);
                            encoded = ms.ToArray();
                        }

                        CMSG_CTRL_ADD_SIGNER_UNAUTH_ATTR_PARA para = new CMSG_CTRL_ADD_SIGNER_UNAUTH_ATTR_PARA();
                        // cbSize must hold the real struct size for CryptoAPI to accept the
                        // parameter.
                        para.cbSize = (uint)Marshal.SizeOf(para);
                        para.dwSignerIndex = (uint)Signer;
                        para.Blob.cbData = (uint)encoded.Length;
                        para.Blob.pbData = mm.AllocData(encoded);
                        // Added as an unauthenticated attribute, so the signed attributes and the
                        // signature value stay unchanged.
                        if (!NativeMethods.CryptMsgControl(hMsg, 0, CMSG_CTRL_ADD_SIGNER_UNAUTH_ATTR, mm.AllocData(para)))
                            throw new CryptoException("Ошибка при добавлении штампа времени", new Win32Exception(Marshal.GetLastWin32Error()));

                        // новый атрибут - последний в списке
                        pcbData = 0;
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)Signer, IntPtr.Zero, ref pcbData))
                            throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        IntPtr pAttrs = mm.Alloc(pcbData, false);
                        if (!NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParam.CMSG_SIGNER_UNAUTH_ATTR_PARAM, (uint)Signer, pAttrs, ref pcbData))
                            throw new CryptoException("Ошибка при проверке подписи", new Win32Exception(Marshal.GetLastWin32Error()));
                        CRYPT_ATTRIBUTES unauthAttrs = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(pAttrs, typeof(CRYPT_ATTRIBUTES));
                        // The returned index is the last position: one existing attribute plus the
                        // new one gives cAttr 2 and a result of 1.
                        int result = (int)unauthAttrs.cAttr - 1;

                        // The message is re-encoded with the new attribute included.
                        byte[] outSign = _SignEncodedMessage(mm, hMsg);
                        // The caller's stream is truncated and overwritten, so it must be writable
                        // and support SetLength.
                        sign.SetLength(0);
                        sign.Write(outSign, 0, outSign.Length);
                        return result;
                    }
                    finally
                    {
                        // The message handle is closed on every path, including failures.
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
        /// Loads data as exactly one SEQUENCE; anything else is refused with err.
        /// </summary>
        static Sequence _LoadTimeStampAsn(byte[] data, string err)
        {
            Sequence seq = new Sequence(null);
            using (MemoryStream ms = new MemoryStream(data))
            {
                // Load returns the number of bytes consumed; any count other than the full length,
                // such as trailing data or a short read, is refused.
                if (seq.Load(ms, true, int.MaxValue, int.MaxValue) != data.Length)
                    throw new CryptoException(err + " (1)!");
            }
            return seq;
        }

        /// <summary>
        /// MessageImprint ::= SEQUENCE { AlgorithmIdentifier (parameters NULL), OCTET STRING }.
        /// </summary>
        static Sequence _CreateMessageImprint(Base parent, string hashAlg, byte[] hashValue)
        {
            Sequence imprint = new Sequence(parent);
            Sequence alg = new Sequence(imprint);
            alg.m_aChilds.Add(new ObjectIdentifier(alg) { sValue = hashAlg });
            // Algorithm parameters are always written as NULL.
            alg.m_aChilds.Add(new NULL(alg));
            imprint.m_aChilds.Add(alg);
            imprint.m_aChilds.Add(new OctetString(imprint) { m_aByteValue = new List<byte>(hashValue) });
            return imprint;
        }

        static void _ParseMessageImprint(Base imprint, TimeInfo info, string err)
        {
            // messageImprint must have exactly two children: the algorithm and the hash.
            if (imprint.m_iType != (byte)ASNType.Sequence || imprint.m_aChilds.Count != 2)
                throw new CryptoException(err + " (11)!");
            Base alg = imprint.m_aChilds[0];
            // Only the OID of the algorithm is read; any parameters after it are not checked.
            if (alg.m_iType != (byte)ASNType.Sequence || alg.m_aChilds.Count < 1 || alg.m_aChilds[0].m_iType != (byte)ASNType.ObjectIdentifier)
                throw new CryptoException(err + " (12)!");
            if (imprint.m_aChilds[1].m_iType != (byte)ASNType.OctetString)
                throw new CryptoException(err + " (13)!");
            // Fields are assigned only after every check has passed, so info is left unchanged
            // when the imprint is rejected.
            info.HashAlg = ((ObjectIdentifier)alg.m_aChilds[0]).sValue;
            info.HashValue = imprint.m_aChilds[1].m_aByteValue.ToArray();
        }
    }
}
