using System.Linq;
using System.Text;
using BrareRia.Utils;
using Xunit;

namespace BrareRia.Tests
{
    public class TotpTests
    {
        // The secret of the RFC 4226 and RFC 6238 (SHA-1) test vectors, and its Base32 form.
        private static readonly byte[] Secret = Encoding.ASCII.GetBytes("12345678901234567890");
        private const string SecretBase32 = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

        [Fact]
        public void GenerateHGivesRfc4226AndRfc6238Values()
        {
            string[] sixDigits = { "755224", "287082", "359152", "969429", "338314", "254676", "287922", "162583", "399871", "520489" };
            Assert.Equal(sixDigits, Enumerable.Range(0, 10).Select(c => TOTP.GenerateH(Secret, c)));

            // RFC 6238 appendix B (SHA-1, eight digits): the counter is the Unix time over 30 s.
            Assert.Equal("94287082", TOTP.GenerateH(Secret, 59 / 30, 8));
            Assert.Equal("65353130", TOTP.GenerateH(Secret, 20000000000 / 30, 8));

            // Ten digits keep the whole truncated value of RFC 4226 (1726969429 for counter 3).
            Assert.Equal("1726969429", TOTP.GenerateH(Secret, 3, 10));
            Assert.Equal("0137359152", TOTP.GenerateH(Secret, 2, 10));
        }

        [Fact]
        public void ValidateTAcceptsCurrentCodeAndRefusesWrongOne()
        {
            string code = TOTP.GenerateT(Secret);

            Assert.Equal(6, code.Length);
            Assert.True(TOTP.ValidateT(SecretBase32, code));
            Assert.True(TOTP.ValidateT(Secret, TOTP.GenerateT(SecretBase32, 30, 8)));
            // An unpadded Base32 secret (16 bytes, 26 characters) decodes like its padded form.
            Assert.True(TOTP.ValidateT("GEZDGNBVGY3TQOJQGEZDGNBVGY", TOTP.GenerateT(Encoding.ASCII.GetBytes("1234567890123456"))));
            string wrong = ((int.Parse(code) + 1) % 1000000).ToString("D6");
            Assert.False(TOTP.ValidateT(Secret, wrong));
            Assert.False(TOTP.ValidateT(Secret, "12345"));
        }

        [Fact]
        public void ValidateHMovesCounterToTheMatchAndRefusesWrongCode()
        {
            long counter = 2;
            Assert.True(TOTP.ValidateH(Secret, ref counter, "969429"));
            Assert.Equal(3, counter);

            counter = 0;
            Assert.False(TOTP.ValidateH(Secret, ref counter, "338314"));
            Assert.False(TOTP.ValidateH(Secret, ref counter, "755225"));
            Assert.Equal(0, counter);
        }
    }
}
