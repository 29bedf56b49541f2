/*
 * Encrypt with no crypto provider must throw the provider error and leave the logical operation
 * stack exactly as deep as before.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class EncryptTests
    {
        [Fact]
        public void EncryptWithoutProviderFails()
        {
            var crypto = new CPCrypto_PInvoke();
            // Depth before the call; any operation Encrypt pushes must be popped again even when
            // it throws.
            int operations = Trace.CorrelationManager.LogicalOperationStack.Count;

            var ex = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.Encrypt(new byte[] { 1, 2, 3 }, new X509Certificate2[0]));

            Assert.Equal("Не найден криптопровайдер!", ex.Message);
            Assert.Equal(operations, Trace.CorrelationManager.LogicalOperationStack.Count);
        }
    }
}
