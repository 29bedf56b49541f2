/*
 * Calls each signing entry point of a fresh CPCrypto_PInvoke with no certificate chosen and
 * expects the same refusal text. Sign and CounterSign get a stream that already holds a few bytes,
 * and after the refusal the stream's whole content must still be those bytes.
 */
using System.IO;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    // No certificate is selected, so every signing job must refuse before it calls CryptoAPI
    // or touches the signature it was given.
    public class SignTests
    {
        /// <summary>
        /// The refusal text; each test compares the exception message with it exactly.
        /// </summary>
        const string NoCertificate = "Не выбран сертификат ключа подписи!";

        [Fact]
        public void SignWithoutCertificateLeavesExistingSignature()
        {
            var crypto = new CPCrypto_PInvoke();
            // Any bytes would do here; they are only compared before and after the call.
            var existing = new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 };
            using (var data = new MemoryStream(new byte[] { 1, 2, 3 }))
            using (var sign = new MemoryStream())
            {
                sign.Write(existing, 0, existing.Length);
                // Rewound so the callee sees the bytes as an existing signature, not a stream
                // already at its end.
                sign.Position = 0;
                var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.Sign(data, sign, SignCertIncludeMode.ExcludeRoot, null, "a.txt", null, true));
                Assert.Equal(NoCertificate, ex.Message);
                // ToArray returns the whole buffer whatever the position, so both overwriting and
                // appending would show up here.
                Assert.Equal(existing, sign.ToArray());
            }
        }

        [Fact]
        public void DigestSignWithoutCertificateIsRefused()
        {
            var crypto = new CPCrypto_PInvoke();
            var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.DigestSign(new byte[32], null, SignCertIncludeMode.OnlyLast, null, null, null));
            Assert.Equal(NoCertificate, ex.Message);
        }

        [Fact]
        public void LowSignWithoutCertificateIsRefused()
        {
            var crypto = new CPCrypto_PInvoke();
            var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.LowSign(new byte[32]));
            Assert.Equal(NoCertificate, ex.Message);
        }

        [Fact]
        public void CounterSignWithoutCertificateLeavesSignature()
        {
            var crypto = new CPCrypto_PInvoke();
            // The same five bytes as in the Sign test, checked the same way after the refusal.
            var existing = new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 };
            using (var sign = new MemoryStream())
            {
                sign.Write(existing, 0, existing.Length);
                sign.Position = 0;
                var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.CounterSign(sign, SignCertIncludeMode.ExcludeRoot, -1));
                Assert.Equal(NoCertificate, ex.Message);
                Assert.Equal(existing, sign.ToArray());
            }
        }
    }
}
