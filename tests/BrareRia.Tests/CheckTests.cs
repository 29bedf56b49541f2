/*
 * Checks three CPCrypto_PInvoke behaviours that need no installed crypto provider: MergeSigns with
 * nothing to merge, LowCheck refusing for lack of a provider, and the text SignInfo gives for a
 * valid, an unchecked and a failed signature.
 */
using System.IO;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class CheckTests
    {
        [Fact]
        public void MergeSignsWithNoInputLeavesOutputAlone()
        {
            var crypto = new CPCrypto_PInvoke();
            using (var output = new MemoryStream(new byte[] { 1, 2, 3 }))
            {
                // The stream's three bytes must come through unchanged, not just the false result.
                Assert.False(crypto.MergeSigns(output, true));
                Assert.Equal(new byte[] { 1, 2, 3 }, output.ToArray());
            }
        }

        [Fact]
        public void LowCheckWithoutProviderThrows()
        {
            var crypto = new CPCrypto_PInvoke();
            var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.LowCheck(new byte[32], new byte[64], null));
            Assert.Equal("Не найден криптопровайдер!", ex.Message);
        }

        [Fact]
        public void SignerIsDescribedAsVerifiedOnlyWhenChecked()
        {
            Assert.Equal("Подпись верна.", new SignInfo { Valid = true }.ToString());
            Assert.Equal("", new SignInfo { Valid = false }.ToString());
            // The HRESULT is above int.MaxValue, so it needs an unchecked cast to a negative int,
            // yet the text must still show it in hex.
            Assert.StartsWith("Ошибка 0x80091007", new SignInfo { SignErrorCode = unchecked((int)0x80091007) }.ToString());
        }
    }
}
