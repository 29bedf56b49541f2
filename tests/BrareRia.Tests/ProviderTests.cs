/*
 * With no CryptoAPI provider installed, a new CPCrypto_PInvoke reports no current and no installed
 * providers but still a version string, and LowHash fails with the provider error.
 */
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void CreatesWithNoProviderFound()
        {
            var crypto = new CPCrypto_PInvoke();
            Assert.Null(CPCrypto_PInvoke.CurrentProvider);
            Assert.Empty(crypto.InstalledProviders);
            // Only the prefix is checked; the number after it is not pinned.
            Assert.Contains("BrareRia v. ", crypto.Version);
        }

        [Fact]
        public void LowHashWithoutProviderEndsInLibraryError()
        {
            var crypto = new CPCrypto_PInvoke();
            var e = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.LowHash(new byte[] { 1, 2, 3 }));
            Assert.Equal("Не найден криптопровайдер!", e.Message);
        }
    }
}
