/*
 * Has openssl make a detached CMS signature over known bytes, lets Merge fold those bytes into it,
 * and has openssl verify the result and write the content back out; a signature that already
 * carries content must be refused. The OpenSslKeys fixture is created once for the class and its
 * folder is shared, so each test writes its files under its own names.
 */
using System.IO;
using System.Text;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class MergeTests : IClassFixture<OpenSslKeys>
    {
        private readonly OpenSslKeys keys;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own crypto object
        /// while keys stays shared.
        /// </summary>
        private readonly CPCrypto_PInvoke crypto = new CPCrypto_PInvoke();

        public MergeTests(OpenSslKeys keys)
        {
            this.keys = keys;
        }

        [Fact]
        public void MergePutsDataIntoDetachedSignatureAsEContent()
        {
            byte[] data = Encoding.UTF8.GetBytes("Документ для подписи\n");
            File.WriteAllBytes(keys.PathOf("data.bin"), data);
            // -binary keeps the trailing newline as it is, so the signed digest covers exactly the
            // bytes in data.
            keys.Run("cms -sign -binary -outform DER -in data.bin -signer cert.pem -inkey key.pem -out detached.p7s");

            using (var file = new MemoryStream(data))
            using (var sign = new MemoryStream(keys.Read("detached.p7s")))
            using (var merge = new MemoryStream())
            {
                crypto.Merge(file, sign, merge);
                File.WriteAllBytes(keys.PathOf("merged.p7s"), merge.ToArray());
            }

            // openssl checks the signature over the embedded content and writes that content out.
            keys.Run("cms -verify -binary -noverify -inform DER -in merged.p7s -out content.bin");
            Assert.Equal(data, keys.Read("content.bin"));
        }

        [Fact]
        public void MergeRefusesAnAttachedSignature()
        {
            File.WriteAllText(keys.PathOf("data2.bin"), "data");
            keys.Run("cms -sign -binary -nodetach -outform DER -in data2.bin -signer cert.pem -inkey key.pem -out attached.p7s");

            using (var file = new MemoryStream(new byte[] { 1 }))
            using (var sign = new MemoryStream(keys.Read("attached.p7s")))
            using (var merge = new MemoryStream())
            {
                var e = Assert.Throws<CPCrypto_PInvoke.CryptoException>(() => crypto.Merge(file, sign, merge));
                Assert.Equal("Неверный формат файла (9)!", e.Message);
            }
        }
    }
}
