/*
 * Runs each demonstration in turn and prints its result. One CPCrypto_PInvoke instance serves the
 * name parsing, the array comparison and the hash, while TOTP and the SRP6 Server and Client are
 * used on their own. The SRP6 part hands keys, salt and proofs between a Server and a Client in
 * the order the exchange needs, then checks that both sides ended with the same session key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrareRia;
using BrareRia.SRP6;
using BrareRia.Utils;

namespace BrareRia.Example
{
    /// <summary>
    /// Runs a few jobs of the library that need no CryptoAPI on input it makes, and shows that a
    /// CryptoAPI job ends in the library's own error when no crypto provider is installed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var crypto = new CPCrypto_PInvoke();
            Console.WriteLine(crypto.Version);
            // CryptoProviderName is read only when CurrentProvider is not null.
            Console.WriteLine("Crypto provider: " + (CPCrypto_PInvoke.CurrentProvider == null ? "none found" : crypto.CryptoProviderName));

            // Distinguished names
            const string dn = "CN=Иванов Иван, O=\"ООО \"\"Рога и копыта\"\"\", СНИЛС=12345678901, C=RU";
            Console.WriteLine();
            Console.WriteLine("ParseSubject(" + dn + "):");
            // The O value is quoted and holds a comma and doubled quotes, so the printed parts
            // show how quoting is handled.
            foreach (KeyValuePair<string, string> part in crypto.ParseSubject(dn))
                Console.WriteLine("  " + crypto.GetDNName(part.Key) + " (" + part.Key + ") = " + part.Value);
            const string reordered = "C=RU, OID.1.2.643.100.3=12345678901, O=\"ООО \"\"Рога и копыта\"\"\", 2.5.4.3=иванов иван";
            Console.WriteLine("CompareSubjects with \"" + reordered + "\":");
            // Each call changes only the last two flags, order and case, as the printed labels
            // tell.
            Console.WriteLine("  ignoring order and case: " + crypto.CompareSubjects(dn, reordered, true, true));
            Console.WriteLine("  ignoring order only:     " + crypto.CompareSubjects(dn, reordered, true, false));
            Console.WriteLine("  keeping order:           " + crypto.CompareSubjects(dn, reordered, false, true));

            // One-time passwords
            byte[] secret = Encoding.ASCII.GetBytes("12345678901234567890");
            Console.WriteLine();
            Console.WriteLine("HOTP, RFC 4226 secret, counter 0: " + TOTP.GenerateH(secret, 0) + " (RFC: 755224)");
            string code = TOTP.GenerateT(secret);
            Console.WriteLine("TOTP now: " + code + ", valid: " + TOTP.ValidateT(secret, code));

            // SRP6 exchange
            var server = new Server();
            // Salt starts as null and is passed by ref; the value it holds after the call goes to
            // the client and to VerifyCreds.
            byte[] salt = null;
            byte[] verifier = server.CreatePasswordVerifier("user", "пароль", ref salt);
            var client = new Client();
            // The server's public key is read only after its Login, and the server's proof only
            // after it has checked the client's proof.
            server.Login(client.PublicKeyBytes, verifier);
            client.Login(server.PublicKeyBytes, salt, "user", "пароль");
            server.Verify("user", salt, client.ProofBytes);
            client.Verify(server.ProofBytes);
            Console.WriteLine();
            Console.WriteLine("SRP6: proofs accepted, session key " + BitConverter.ToString(client.SessionKeyBytes, 0, 8) + "..., same on both sides: "
                + crypto.CompareArrays(client.SessionKeyBytes, server.SessionKeyBytes));
            // The server encrypts and the client decrypts, so readable text shows that the keys of
            // both sides work together.
            string reply = Encoding.UTF8.GetString(client.Decrypt(server.Encrypt(Encoding.UTF8.GetBytes("Привет от сервера"))));
            Console.WriteLine("SRP6: message from server decrypted by client: " + reply);
            Console.WriteLine("SRP6: wrong password accepted: " + Server.VerifyCreds("user", "другой", salt, verifier));

            // A CryptoAPI job
            Console.WriteLine();
            try
            {
                crypto.LowHash(Encoding.UTF8.GetBytes("data"));
            }
            catch (CPCrypto_PInvoke.CryptoException e)
            {
                Console.WriteLine("LowHash: " + e.Message);
            }
        }
    }
}
