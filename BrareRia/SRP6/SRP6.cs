/*
 * Implements both sides of an SRP-6 password check on BigInteger values, using Generator, Modulus
 * and the GetByHash helpers. CreatePasswordVerifier registers a user. At login, the server's Login
 * picks b and derives B from the stored verifier and A, and the client's Login derives the session
 * key and its proof M. Server.Verify then checks M and produces its own proof, which Client.Verify
 * checks. VerifyCreds runs this exchange in memory.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;

namespace BrareRia.SRP6
{
    #region Client
    public class Client : BrareRia.SRP6.Base
    {
        public Client()
            : this(new RijndaelManaged(), new SHA1Managed(), 1024)
        {
        }

        public Client(SymmetricAlgorithm Encryptor, System.Security.Cryptography.HashAlgorithm hash, int keySize)
            : base(Encryptor, hash, keySize)
        {
            // The private value a has KeySize/8 random bytes, which is 128 for the default of
            // 1024. A = g^a mod N is fixed for the object's life, so one Client serves one login.
            PrivateKey = GetRnd(KeySize / 8);
            PublicKey = BigInteger.ModPow(Generator, PrivateKey, Modulus);
        }

        public void Login(byte[] ServerPublicKeyBytes, byte[] salt, string Login, string Password)
        {
            //Получаем ключ сервера
            PartnerPublicKey = BigIntegerFromBytes(ServerPublicKeyBytes);

            // Both SRP-6 checks, on B here and on u below, throw ArgumentException before x or the
            // session key is derived.
            if (PartnerPublicKey % Modulus == 0) throw new ArgumentException("B % N == 0", "B");

            BigInteger u = GetByHash(PublicKey, PartnerPublicKey);

            if (u == 0) throw new ArgumentException("U == 0");

            BigInteger x = GetByHash(salt, GetByHash(Login + ":" + Password));

            //Вычисляем на Client(а) сессионный ключ
            SessionKey = ClientGetS(PrivateKey, PartnerPublicKey, x, u);
            Proof = CalcClientM(Login, SessionKey, PublicKey, PartnerPublicKey, salt);
        }

        public void Verify(byte[] ServerM)
        {
            Hash.Initialize();
            var sessionKeyHash = Hash.ComputeHash(SessionKeyBytes);

            // The expected server proof is H(A, M, H(K)), built in the same argument order that
            // Server.Verify uses with A as its partner key, so a mismatch in any input throws.
            if (!Base.ArraysEqual(BigIntegerToBytes(GetByHash(PublicKey, Proof, sessionKeyHash)), ServerM))
                throw new ArgumentException("Неверное значение М!", "ServerM");
        }
    }
    #endregion Client

    #region Server
    public class Server : BrareRia.SRP6.Base
    {
        public Server()
            : this(new RijndaelManaged(), new SHA1Managed(), 1024)
        {
        }

        public Server(System.Security.Cryptography.SymmetricAlgorithm Encryptor, System.Security.Cryptography.HashAlgorithm hash, int keySize)
            : base(Encryptor, hash, keySize)
        {
        }

        /// <summary>
        /// Serializes b, B, K and A as four base64 lines so a server can carry a login across
        /// separate requests. The setter ignores null or empty text and restores the same four
        /// fields in that order.
        /// </summary>
        public string State
        {
            get
            {
                return string.Join("\n", new string[]{
                    Convert.ToBase64String(BigIntegerToBytes(PrivateKey), System.Base64FormattingOptions.None),
                    Convert.ToBase64String(BigIntegerToBytes(PublicKey), System.Base64FormattingOptions.None),
                    Convert.ToBase64String(BigIntegerToBytes(SessionKey), System.Base64FormattingOptions.None),
                    Convert.ToBase64String(BigIntegerToBytes(PartnerPublicKey), System.Base64FormattingOptions.None)
                });
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    var keys = value.Split('\n');

                    PrivateKey = BigIntegerFromBytes(Convert.FromBase64String(keys[0]));
                    PublicKey = BigIntegerFromBytes(Convert.FromBase64String(keys[1]));
                    SessionKey = BigIntegerFromBytes(Convert.FromBase64String(keys[2]));
                    PartnerPublicKey = BigIntegerFromBytes(Convert.FromBase64String(keys[3]));
                }
            }
        }

        public byte[] CreatePasswordVerifier(string login, string password, ref byte[] salt)
        {
            if (password == null)
                throw new ArgumentNullException("password");
            if (salt == null)
            {
                salt = new byte[8];
                rnd.GetBytes(salt);
            }

            var bSalt = BigIntegerFromBytes(salt);

            // The salt is handed back in the BigIntegerToBytes form of its number, so what the
            // caller stores matches the value the verifier was computed from.
            salt = BigIntegerToBytes(bSalt);

            BigInteger x = GetByHash(bSalt, GetByHash(login + ":" + password));

            // Returns v = g^x mod N, where x = H(salt, H(login:password)).
            return BigIntegerToBytes(BigInteger.ModPow(Generator, x, Modulus));               
        }
        
        public void Login(byte[] ClientPublicKeyBytes, byte[] VerifierBytes)
        {
            //Получаем ключ Клиента
            PartnerPublicKey = BigIntegerFromBytes(ClientPublicKeyBytes);

            if (PartnerPublicKey % Modulus == 0) throw new ArgumentException("A % N == 0", "A");

            BigInteger v = BigIntegerFromBytes(VerifierBytes);

            PrivateKey = GetRnd(KeySize / 8);
            PublicKey = GetB(PrivateKey, v);
 

            // u is hashed with A first and B second, matching the client's GetByHash(PublicKey,
            // PartnerPublicKey), so both sides get the same u.
            BigInteger u = GetByHash(PartnerPublicKey, PublicKey);

            SessionKey = ServerGetS(PartnerPublicKey, PrivateKey, v, u);
        }


        public void Verify(string login, byte[] salt, byte[] clientM)
        {
            // A and B are passed in the client's order, since for the server A is
            // PartnerPublicKey, so this recomputes the M that the client sent.
            var trueProof = BigIntegerToBytes(CalcClientM(login, SessionKey, PartnerPublicKey, PublicKey, salt));

            if (!Base.ArraysEqual(clientM, trueProof))
                throw new ArgumentException("Неверное значение М!", "clientM");

            Hash.Initialize();
            var sessionKeyHash = Hash.ComputeHash(SessionKeyBytes);
            Proof = GetByHash(PartnerPublicKey, clientM, sessionKeyHash);
        }

        /// <summary>
        /// Any exception, including a proof mismatch, gives false.
        /// </summary>
        public static bool VerifyCreds(string Login, string Password, byte[] Salt, byte[] Verifier)
        {
            var client = new SRP6.Client();
            var server = new SRP6.Server();

            try
            {
                server.Login(client.PublicKeyBytes, Verifier);
                client.Login(server.PublicKeyBytes, Salt, Login, Password);

                server.Verify(Login, Salt, client.ProofBytes);

                client.Verify(server.ProofBytes);

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    #endregion Server
}
