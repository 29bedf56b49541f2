/*
 * Checks the library's certificate and key helpers against OpenSSL. The shared OpenSslKeys fixture
 * supplies cert.der, key.der and pub.der and runs openssl commands, and their printed output gives
 * the expected values. Small DER inputs are built with Tlv and Utf8, and key containers with Cpcx,
 * so each case names its exact bytes. Most tests also feed malformed or unmatched input and expect
 * null, false or an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class CertificateUtilsTests : IClassFixture<OpenSslKeys>
    {
        private readonly OpenSslKeys keys;
        private readonly CPCrypto_PInvoke crypto = new CPCrypto_PInvoke();

        public CertificateUtilsTests(OpenSslKeys keys)
        {
            this.keys = keys;
        }

        /// <summary>DER TLV with a short-form length, enough for the small values here.</summary>
        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] value = parts.SelectMany(p => p).ToArray();
            // Tlv(0x02, {1}) gives 02 01 01. The length is one byte, so a value must stay under
            // 128 bytes to be valid DER.
            return new[] { tag, (byte)value.Length }.Concat(value).ToArray();
        }

        private static byte[] Utf8(string s) { return Tlv(0x0C, Encoding.UTF8.GetBytes(s)); }

        private static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }

        /// <summary>The signature bytes as openssl prints them after "Signature Value:".</summary>
        private byte[] OpenSslSignature()
        {
            string text = keys.Run("x509 -in cert.pem -noout -text");
            // 16 is the length of "Signature Value:". Everything after its last occurrence, with
            // every non-hex character removed, is the signature hex.
            string hex = Regex.Replace(text.Substring(text.LastIndexOf("Signature Value:") + 16), "[^0-9a-fA-F]", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void GetCertSignatureGivesSignatureHexInReversedByteOrder()
        {
            var cert = new X509Certificate2(keys.Read("cert.der"));
            // The expected string is the OpenSSL signature bytes reversed and written as lowercase
            // hex.
            string expected = Hex(OpenSslSignature().Reverse().ToArray()).ToLowerInvariant();

            Assert.Equal(expected, crypto.GetCertSignature(cert));
        }

        [Fact]
        public void GetMaskedCertificateOverwritesOnlyTheSignature()
        {
            byte[] der = keys.Read("cert.der");
            int sigLength = OpenSslSignature().Length;

            byte[] masked = crypto.GetMaskedCertificate(der);

            Assert.Equal(der.Length, masked.Length);
            // Everything before the last sigLength bytes stays as it was, and each of those last
            // bytes becomes 0x58.
            Assert.Equal(der.Take(der.Length - sigLength), masked.Take(der.Length - sigLength));
            Assert.All(masked.Skip(der.Length - sigLength), b => Assert.Equal(0x58, b));
            // A SEQUENCE holding just one INTEGER gives null.
            Assert.Null(crypto.GetMaskedCertificate(Tlv(0x30, Tlv(0x02, new byte[] { 1 }))));
        }

        [Fact]
        public void GetKeyDatesReadsBothDatesOfPrivateKeyUsagePeriod()
        {
            // A PrivateKeyUsagePeriod value: context tags [0] (0x80) and [1] (0x81) hold notBefore
            // and notAfter as GeneralizedTime text.
            byte[] both = Tlv(0x30, Tlv(0x80, Encoding.ASCII.GetBytes("20200101000000Z")), Tlv(0x81, Encoding.ASCII.GetBytes("20301231235959Z")));
            DateTime from, to;

            Assert.True(crypto.GetKeyDates(new X509Extension("2.5.29.16", both, false), out from, out to));
            // The dates are compared after ToUniversalTime, so the method may return them in local
            // time.
            Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), from.ToUniversalTime());
            Assert.Equal(new DateTime(2030, 12, 31, 23, 59, 59, DateTimeKind.Utc), to.ToUniversalTime());

            byte[] onlyTo = Tlv(0x30, Tlv(0x81, Encoding.ASCII.GetBytes("20301231235959Z")));
            // Without notBefore the call fails even though notAfter is present, and both outputs
            // are left at MinValue and MaxValue.
            Assert.False(crypto.GetKeyDates(new X509Extension("2.5.29.16", onlyTo, false), out from, out to));
            Assert.Equal(DateTime.MinValue, from);
            Assert.Equal(DateTime.MaxValue, to);
            // The same bytes under another OID are not read.
            Assert.False(crypto.GetKeyDates(new X509Extension("2.5.29.17", both, false), out from, out to));
        }

        [Fact]
        public void GetOIDValueDecodesQualifiedCertificateExtensions()
        {
            Assert.Equal("по сертификату", crypto.GetOIDValue(new X509Extension("1.2.643.100.114", Tlv(0x02, new byte[] { 1 }), false)));
            Assert.Equal("Средство электронной подписи: СКЗИ", crypto.GetOIDValue(new X509Extension("1.2.643.100.111", Utf8("СКЗИ"), false)));
            byte[] tools = Tlv(0x30, Utf8("СКЗИ"), Utf8("УЦ"), Utf8("Сертификат СКЗИ"), Utf8("Сертификат УЦ"));
            // The SEQUENCE order is tool, CA tool, tool certificate, CA certificate. The text
            // lists them as the 1st, 3rd, 2nd and 4th items, joined by newlines.
            Assert.Equal("Средство электронной подписи: СКЗИ\nЗаключение на средство ЭП: Сертификат СКЗИ\nСредство УЦ: УЦ\nЗаключение на средство УЦ: Сертификат УЦ",
                crypto.GetOIDValue(new X509Extension("1.2.643.100.112", tools, false)));
        }

        /// <summary>
        /// Write(string) puts a length byte 4 before "CPCX", followed by the version byte and a
        /// uint provider type, which is written only for version 2. Each of the exchange and
        /// signature certificates then gets either uint 0, or a uint 3 with the bytes 1, 2, 3
        /// followed by the uint length and the DER.
        /// </summary>
        private static byte[] Cpcx(byte version, uint providerType, byte[] exchangeCert, byte[] signatureCert)
        {
            using (var s = new MemoryStream())
            using (var w = new BinaryWriter(s))
            {
                w.Write("CPCX");
                w.Write(version);
                if (version == 2) w.Write(providerType);
                foreach (byte[] cert in new[] { exchangeCert, signatureCert })
                {
                    if (cert == null) { w.Write(0u); continue; }
                    w.Write(3u);
                    w.Write(new byte[] { 1, 2, 3 });
                    w.Write((uint)cert.Length);
                    w.Write(cert);
                }
                w.Flush();
                return s.ToArray();
            }
        }

        [Fact]
        public void ExchangeContainerGivesProviderTypeAndCertificate()
        {
            byte[] der = keys.Read("cert.der");
            var cert = new X509Certificate2(der);

            Assert.Equal(80u, crypto.GetCryptoProviderTypeFromExchangeContainer(Cpcx(2, 80, der, null)));
            Assert.Equal(0u, crypto.GetCryptoProviderTypeFromExchangeContainer(Cpcx(1, 0, der, null)));
            // Version 2 gives the stored type, version 1 stores none and gives 0, and version 3
            // throws.
            Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.GetCryptoProviderTypeFromExchangeContainer(Cpcx(3, 0, der, null)));

            Assert.Equal(cert.Thumbprint, crypto.GetCertificateFromExchangeContainer(Cpcx(2, 80, der, null)).Thumbprint);
            // The certificate is found in either slot; with both slots empty the result is null.
            Assert.Equal(cert.Thumbprint, crypto.GetCertificateFromExchangeContainer(Cpcx(1, 0, null, der)).Thumbprint);
            Assert.Null(crypto.GetCertificateFromExchangeContainer(Cpcx(2, 80, null, null)));
            // The same length-prefixed layout with a magic other than CPCX throws.
            Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.GetCertificateFromExchangeContainer(Encoding.ASCII.GetBytes("\u0004PFX!")));
        }

        [Fact]
        public void DecodeRSAKeysGiveOpenSslKeyValues()
        {
            // asn1parse lists the INTEGERs of the PKCS#1 key: version, n, e, d, p, q, dp, dq, qinv.
            string[] ints = Regex.Matches(keys.Run("asn1parse -inform DER -in key.der"), @"INTEGER\s*:([0-9A-F]+)")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

            RSAParameters priv = CPCrypto_Base.DecodeRSAPrivateKey(keys.Read("key.der"));
            // RSA-1024: D as long as the modulus (128 bytes), the CRT values 64 bytes.
            Assert.Equal(ints.Skip(1).Select((h, i) => i == 1 ? h : h.PadLeft(i == 0 || i == 2 ? 256 : 128, '0')),
                new[] { priv.Modulus, priv.Exponent, priv.D, priv.P, priv.Q, priv.DP, priv.DQ, priv.InverseQ }.Select(Hex));

            RSAParameters pub = CPCrypto_Base.DecodeRSAPublicKey(keys.Read("pub.der"));
            Assert.Equal(ints[1], Hex(pub.Modulus));
            Assert.Equal(ints[2], Hex(pub.Exponent));

            // Assert.Throws matches the exact type, so the decoder must throw a plain Exception
            // for a public key.
            Assert.Throws<Exception>(() => CPCrypto_Base.DecodeRSAPrivateKey(keys.Read("pub.der")));
        }

        [Fact]
        public void DecodeRSAPrivateKeyPadsValuesToTheModulusSizes()
        {
            // openssl genrsa 512: D has a zero top byte, so its DER value is 63 bytes long.
            byte[] key = Enumerable.Range(0, ShortDKey.Length / 2).Select(i => Convert.ToByte(ShortDKey.Substring(i * 2, 2), 16)).ToArray();

            RSAParameters priv = CPCrypto_Base.DecodeRSAPrivateKey(key);

            Assert.Equal(64, priv.Modulus.Length);
            Assert.Equal("00CF83874047CE72", Hex(priv.D).Substring(0, 16));
            // In ShortDKey the modulus is 65 bytes with a leading zero and comes out as 64. P, Q,
            // DQ and InverseQ are 33 bytes and DP is 32, and all five come out as 32.
            Assert.Equal(new[] { 64, 32, 32, 32, 32, 32 }, new[] { priv.D, priv.P, priv.Q, priv.DP, priv.DQ, priv.InverseQ }.Select(b => b.Length));
        }

        private const string ShortDKey =
            "3082013b020100024100ac7b4b70e14b692726c5a1810c281d7964b7b2211660879291f4eda781b4f9abe579631a0a0ed3684ecf115db2994474be8b7d41c699be01ee5276f7a7d0404f" +
            "0203010001024000cf83874047ce72b4a7f11e5e24421f33edf91456ba956886ef13bed9c933f32ce251644ccea00ef5da69dbe4583d20465b0512dfdfad2346d80e9583e5d001" +
            "022100df82f59f065a425e0df5427eaa260677a0572676545ec099db332f23bf33ce4f022100c58d789a6efcfd6fbab8ccf4796165753cb679caa8a136cbd481d57b6781ee01" +
            "022040603bd67dc1e973a5998a79691062b479de2019dcdb1da632d85f2f7096bf49022100a3efb76268b216da4e182734c53976c9683d812a14efdb9a205a31bf3b710e01" +
            "02210097fd5bdb45384df44933b6e99ee09ad2cd5b43c2eb0633230ddb4aa954f719fe";

        [Fact]
        public void GetOIDsFromEncodedStringListsTheSequenceOids()
        {
            // An extended key usage value: SEQUENCE { clientAuth, emailProtection }.
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4" },
                CPCrypto_Base.GetOIDsFromEncodedString("301406082B0601050507030206082B06010505070304"));
            // A truncated string and a lone OID without a SEQUENCE both give null.
            Assert.Null(CPCrypto_Base.GetOIDsFromEncodedString("3014060"));
            Assert.Null(CPCrypto_Base.GetOIDsFromEncodedString("06082B06010505070302"));
        }
    }
}
