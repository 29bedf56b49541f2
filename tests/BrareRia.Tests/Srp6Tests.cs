/*
 * Runs a full SRP-6 exchange between Server and Client: the server derives a salt and verifier
 * from user and password, each side logs in with the other's public key, and each checks the
 * other's proof. The calls go in this order because server.Verify needs the client's proof and
 * client.Verify needs the server's. A wrong password, and client keys that are multiples of the
 * modulus, must be refused.
 */
using System;
using System.Text;
using BrareRia.SRP6;
using Xunit;

namespace BrareRia.Tests
{
    public class Srp6Tests
    {
        [Fact]
        public void ClientAndServerAgreeOnSessionKeyAndAcceptEachOthersProof()
        {
            var server = new Server();
            // Starts null and is read back after the call through ref, then handed to the client
            // and to VerifyCreds.
            byte[] salt = null;
            byte[] verifier = server.CreatePasswordVerifier("user", "пароль", ref salt);
            var client = new Client();

            server.Login(client.PublicKeyBytes, verifier);
            client.Login(server.PublicKeyBytes, salt, "user", "пароль");
            server.Verify("user", salt, client.ProofBytes);
            client.Verify(server.ProofBytes);

            Assert.Equal(server.SessionKeyBytes, client.SessionKeyBytes);
            byte[] message = Encoding.UTF8.GetBytes("сообщение");
            Assert.Equal(message, server.Decrypt(client.Encrypt(message)));
            Assert.True(Server.VerifyCreds("user", "пароль", salt, verifier));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var server = new Server();
            byte[] salt = null;
            byte[] verifier = server.CreatePasswordVerifier("user", "пароль", ref salt);
            var client = new Client();

            server.Login(client.PublicKeyBytes, verifier);
            client.Login(server.PublicKeyBytes, salt, "user", "другой");

            Assert.NotEqual(server.SessionKeyBytes, client.SessionKeyBytes);
            Assert.Throws<ArgumentException>(() => server.Verify("user", salt, client.ProofBytes));
            Assert.False(Server.VerifyCreds("user", "другой", salt, verifier));
        }

        /// <summary>
        /// Derived so that Modulus and BigIntegerToBytes can be reached from inside a Server
        /// subclass.
        /// </summary>
        private class ModulusServer : Server
        {
            /// <summary>
            /// k = 1 gives N and k = 2 gives 2N; both are 0 mod N, which SRP-6 requires the server
            /// to refuse as a client public key.
            /// </summary>
            public byte[] TimesN(int k) { return BigIntegerToBytes(Modulus * k); }
        }

        [Fact]
        public void ServerRefusesClientKeyThatIsAMultipleOfN()
        {
            var server = new ModulusServer();
            byte[] salt = null;
            byte[] verifier = server.CreatePasswordVerifier("user", "пароль", ref salt);

            Assert.Throws<ArgumentException>(() => server.Login(server.TimesN(1), verifier));
            Assert.Throws<ArgumentException>(() => server.Login(server.TimesN(2), verifier));
        }
    }
}
