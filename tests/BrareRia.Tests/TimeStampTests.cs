/*
 * Checks that CPCrypto_PInvoke encodes and decodes RFC 3161 time-stamp requests and responses byte
 * for byte as openssl does. The expected DER is openssl output kept as hex and turned into bytes
 * by Hex, and the request hash is recomputed by DataHash from the same text openssl hashed.
 * Requests are tested both ways, malformed requests must be refused, and a rejection response is
 * both built and parsed.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class TimeStampTests
    {
        // openssl ts -query -data FILE -sha256 -cert -tspolicy 1.2.643.2.2.38.4, FILE = "hello timestamp"
        const string QueryFull = "304d0201013031300d0609608648016503040201050004205264131d31510d763bf6a68e593af96a6b60e233ca52352600d5ebaba41174dd06072a850302022604020900a16d5b05c2ca272c0101ff";
        // openssl ts -query -data FILE -sha256 -no_nonce
        const string QueryBare = "30360201013031300d0609608648016503040201050004205264131d31510d763bf6a68e593af96a6b60e233ca52352600d5ebaba41174dd";
        // openssl ts -reply to QueryFull from a TSA without that policy: rejection, unacceptedPolicy (15)
        const string Rejection = "3030302e02010230240c2252657175657374656420706f6c696379206973206e6f7420737570706f727465642e0303000001";
        /// <summary>
        /// The status text inside Rejection; CreateTimeStampResponse must write it and
        /// ParseTimeStampResponse must return it as Error.
        /// </summary>
        const string RejectionText = "Requested policy is not supported.";
        const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        /// <summary>
        /// Hex of the nonce given to CreateTimeRequest and expected back from ParseTimeRequest.
        /// </summary>
        const string Nonce = "a16d5b05c2ca272c";

        /// <summary>
        /// Turns each pair of hex digits into one byte; an odd trailing digit is dropped, so "0a1"
        /// gives the single byte 0x0A.
        /// </summary>
        static byte[] Hex(string hex)
        {
            var res = new byte[hex.Length / 2];
            for (int i = 0; i < res.Length; i++)
                res[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return res;
        }

        /// <summary>
        /// SHA-256 of the ASCII text, computed anew on each call for use as HashValue and for
        /// comparison.
        /// </summary>
        static byte[] DataHash()
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.ASCII.GetBytes("hello timestamp"));
        }

        [Fact]
        public void CreateTimeRequestEncodesAsOpenSsl()
        {
            var crypto = new CPCrypto_PInvoke();

            var full = crypto.CreateTimeRequest(new TimeRequestInfo
            {
                HashAlg = Sha256Oid,
                HashValue = DataHash(),
                Policy = "1.2.643.2.2.38.4",
                Nonce = Hex(Nonce),
                CertReq = true,
            });
            // Equality with openssl's own query means field order, optional fields and DER lengths
            // all agree.
            Assert.Equal(Hex(QueryFull), full);

            // certReq FALSE (DEFAULT) and absent policy/nonce are not written
            var bare = crypto.CreateTimeRequest(new TimeRequestInfo { HashAlg = Sha256Oid, HashValue = DataHash() });
            Assert.Equal(Hex(QueryBare), bare);
        }

        [Fact]
        public void ParseTimeRequestReadsOpenSslQuery()
        {
            var info = new CPCrypto_PInvoke().ParseTimeRequest(Hex(QueryFull));

            Assert.Equal(Sha256Oid, info.HashAlg);
            Assert.Equal(DataHash(), info.HashValue);
            Assert.Equal("1.2.643.2.2.38.4", info.Policy);
            Assert.Equal(Hex(Nonce), info.Nonce);
            Assert.True(info.CertReq);
        }

        [Fact]
        public void ParseTimeRequestRefusesMalformed()
        {
            var crypto = new CPCrypto_PInvoke();
            var query = Hex(QueryFull);

            // Dropping the last byte leaves DER lengths that claim more data than there is.
            var truncated = new byte[query.Length - 1];
            Array.Copy(query, truncated, truncated.Length);
            Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.ParseTimeRequest(truncated));

            // hashedMessage as UTF8String instead of OCTET STRING
            var retyped = (byte[])query.Clone();
            retyped[22] = 0x0C;
            Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.ParseTimeRequest(retyped));
        }

        [Fact]
        public void CreateTimeStampResponseEncodesRejectionAsOpenSsl()
        {
            // Status 2 is rejection in the RFC 3161 PKIStatus values.
            var resp = new CPCrypto_PInvoke().CreateTimeStampResponse(new TimeStampResponseInfo
            {
                StatusCode = 2,
                StatusSubCode = 15,
                Error = RejectionText,
            }, SignCertIncludeMode.ExcludeRoot);
            Assert.Equal(Hex(Rejection), resp);
        }

        [Fact]
        public void ParseTimeStampResponseReadsRejection()
        {
            var info = new CPCrypto_PInvoke().ParseTimeStampResponse(Hex(Rejection));

            Assert.Equal(2, info.StatusCode);
            Assert.Equal(15, info.StatusSubCode);
            Assert.Equal(RejectionText, info.Error);
            // A rejection carries no token, so TimeStamp stays empty and the response does not
            // count as valid.
            Assert.Null(info.TimeStamp);
            Assert.False(info.Valid);
        }
    }
}
