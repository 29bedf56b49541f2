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
            Assert.Contains("BrareRia v. ", crypto.Version);
        }
    }
}
