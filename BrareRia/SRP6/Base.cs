/*
 * Holds the shared arithmetic for an SRP-6 style password exchange over a fixed prime group, plus
 * symmetric encryption keyed from the agreed session value. The constructor picks the modulus and
 * generator by bit size and derives the multiplier from them. Subclasses then combine GetRnd,
 * GetB, ServerGetS or ClientGetS, GetByHash and CalcClientM to produce keys, the shared secret and
 * the proof. Big numbers always cross into and out of byte arrays as unsigned big-endian values,
 * through BigIntegerFromBytes and BigIntegerToBytes. Assigning SessionKey re-keys the cipher, so
 * Encrypt and Decrypt work only after that assignment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrareRia.SRP6
{
    /// <summary>
    /// Abstract, so it is used through a subclass, which fills the mutable key fields below.
    /// </summary>
    public abstract class Base
    {
        #region << Prime numbers >>

        // Source: RFC 5054

        // Big-endian (you may see A0)
        private static readonly string prime1024Bit =
            "7q8Kua2zjdacM/gK+o/F6GByYYd1/zwLnqIxTJwlZXbWdN90luqB0zg7SBPWksbg4NXY4lC5i+SOSVwdYIna0V3H17"+
            "RhVNa2zo70rWmxXUmCVZspe88YhcUp9WZmDlfsaO28PAVybMAv1Mv0l26qmv1ROP6DdkNbn8YdL8DrBuM=";

        // Big-endian (you may see A1)
        private static readonly string prime1536Bit =
            "ne88r7k5J3qx8SqGF6R7u9ulHfSZrEyAvu6pYUsZzE1fT19VbifL3lHGqUvkYHopFViQO6DQ+EOAtlW7miLo3N8Cin"+
            "zsZ/DQgTSxyLl5iRSbYJ4L47q2PUdUg4HbxbH8dk4/S1PdnaEVi/0+K5yM9W7fAZU5NJYn2y/VPSS3xIZldy5DfWx/"+
            "jORCc0r3zLeug3wmSuOpvrh/ii/puLUpLloCH/9ekUeejOeijCRCxvMVGA+TSZojTc924/7RNfm7";

        // Big-endian (you may see A2)
        private static readonly string prime2048Bit =
            "rGvbQTJKmpvxZt5eE4lYL69ytmUZh+4H/DGSlD21YFCjcynLtKCZ7YGT4HV3Z6E91SMSq0sDMQ3Nf0ip2gT9UOgIOW"+
            "ntt2ewz2CVF5oWOrNmGgX71fqq6CkYqZYvC5O4Vfl5k+yXXuqoDXQK2/T/dHNZ0EHVwz6nHSgeRGsUdzvKl7Q6I/uA"+
            "Fna9IHpDbGSB8dK5B4cXRhpbnTLmiPh3SFRFI7UksNV9Xqd6J3XS7PoDLPvb9S+zeGFgJ5AE5Xrmr4dOcwPOUymczA"+
            "Qce8MI2CpWmPOo0MOCca41+Onb+7aUtcgD2J965DXeI21SX1R1m2XjcvzWjvIPpxEfnkr/cw==";

        // Big-endian (you may see A5)
        private static readonly string prime3072Bit =
            "///////////JD9qiIWjCNMTGYouA3BzRKQJOCIpnzHQCC76mOxObIlFKCHmONATd75UZs806QxswKwpt8l8UN0/hNW1tUcJF5IW1dmJefsb0TELppjftawv/XLb0Brft7jhr+1qJn6WunyQRfEsf5kkoZlHs5Fs9wgB8uKFjvwWY2kg2HFXTmmkWP6j9JM9fg2VdI9yjrZYcYvNWIIVSu57VKQdwlpZtZww1Tkq8mATxdGwIyhghfDKQXkYuNs474553LBgOhgObJ4Oi7Aeij7XFXfBvTFLJ3ivL9pVYFxg5lUl86pVq5RXSJhiY+gUQFXKOWoqqxC2tMxcNBFB6M6hVIavfHLpk7PuFBFjb7wqK6nFXXQYMfbOXD4Wm4eTHq/WujNsJM9cejJTgSiVhnc7j0iYa0u5r8S/6BtmKCGTYdgJzPshqZFIfKxgXeyAMu+EXV3phXWx3CYjAutlG4gjiT6B05asxQ9tb/OD9EI5LgtEgqTrSyv//////////";

        // Big-endian (you may see A6)
        private static readonly string prime4096Bit =
            "///////////JD9qiIWjCNMTGYouA3BzRKQJOCIpnzHQCC76mOxObIlFKCHmONATd75UZs806QxswKwpt8l8UN0/hNW1tUcJF5IW1dmJefsb0TELppjftawv/XLb0Brft7jhr+1qJn6WunyQRfEsf5kkoZlHs5Fs9wgB8uKFjvwWY2kg2HFXTmmkWP6j9JM9fg2VdI9yjrZYcYvNWIIVSu57VKQdwlpZtZww1Tkq8mATxdGwIyhghfDKQXkYuNs474553LBgOhgObJ4Oi7Aeij7XFXfBvTFLJ3ivL9pVYFxg5lUl86pVq5RXSJhiY+gUQFXKOWoqqxC2tMxcNBFB6M6hVIavfHLpk7PuFBFjb7wqK6nFXXQYMfbOXD4Wm4eTHq/WujNsJM9cejJTgSiVhnc7j0iYa0u5r8S/6BtmKCGTYdgJzPshqZFIfKxgXeyAMu+EXV3phXWx3CYjAutlG4gjiT6B05asxQ9tb/OD9EI5LgtEgqSEIARpyPBKnh+bXiHGaEL26WyaZwycYavTiPBqUaDS2FQvaJYPpyirUTOjbu8LbBN6O+S6O/BQfvsqmKHxZR05rwF2ZspZPoJDDoiM7oYZRW+ftH2EpcM7i16+4G912IXBIHNAGkSc=";

        // Big-endian (you may see A7) - may be slow !
        private static readonly string prime6144Bit =
            "///////////JD9qiIWjCNMTGYouA3BzRKQJOCIpnzHQCC76mOxObIlFKCHmONATd75UZs806QxswKwpt8l8UN0/hNW1tUcJF5IW1dmJefsb0TELppjftawv/XLb0Brft7jhr+1qJn6WunyQRfEsf5kkoZlHs5Fs9wgB8uKFjvwWY2kg2HFXTmmkWP6j9JM9fg2VdI9yjrZYcYvNWIIVSu57VKQdwlpZtZww1Tkq8mATxdGwIyhghfDKQXkYuNs474553LBgOhgObJ4Oi7Aeij7XFXfBvTFLJ3ivL9pVYFxg5lUl86pVq5RXSJhiY+gUQFXKOWoqqxC2tMxcNBFB6M6hVIavfHLpk7PuFBFjb7wqK6nFXXQYMfbOXD4Wm4eTHq/WujNsJM9cejJTgSiVhnc7j0iYa0u5r8S/6BtmKCGTYdgJzPshqZFIfKxgXeyAMu+EXV3phXWx3CYjAutlG4gjiT6B05asxQ9tb/OD9EI5LgtEgqSEIARpyPBKnh+bXiHGaEL26WyaZwycYavTiPBqUaDS2FQvaJYPpyirUTOjbu8LbBN6O+S6O/BQfvsqmKHxZR05rwF2ZspZPoJDDoiM7oYZRW+ftH2EpcM7i16+4G912IXBIHNAGkSfVsFqpk7TqmI2P3cGG/7fckKbAj030Nck0AoSSNsP6tNJ8cCbB1NyyYCZG3sl1HnY9uje9+P+UBq2eUw7l2zgvQTABrrBqU+2QJ9gxF5cnsIZaiRjaPtvrz5sU7UTObLrO1Lsb238UR+bMJUszIFFRK9evQm+49AE3jNK/WYPKAcZLkuzwMuoV0XIdA/SC185udP721V5wL0aYDIK1qEAxkAscnlnnyX++x+jzI6l6fjbMiL4PHUW3/1haxUvUB7IrQVSqzI9tfr9I4dgUzF7SD4A34KeXFe7ym+MoBqHVi7fF2nb1UKo9ih+/8OsZzLGjE9Vc2lbJ7C7yljI4f+jXbjwEaAQ+j2Y/SGDuEr8tWwt0dNbmlPkebcxAJP//////////";

        // Big-endian (you may see A8) - may be inoperably slow !
        private static readonly string prime8192Bit =
            "///////////JD9qiIWjCNMTGYouA3BzRKQJOCIpnzHQCC76mOxObIlFKCHmONATd75UZs806QxswKwpt8l8UN0/hNW1tUcJF5IW1dmJefsb0TELppjftawv/XLb0Brft7jhr+1qJn6WunyQRfEsf5kkoZlHs5Fs9wgB8uKFjvwWY2kg2HFXTmmkWP6j9JM9fg2VdI9yjrZYcYvNWIIVSu57VKQdwlpZtZww1Tkq8mATxdGwIyhghfDKQXkYuNs474553LBgOhgObJ4Oi7Aeij7XFXfBvTFLJ3ivL9pVYFxg5lUl86pVq5RXSJhiY+gUQFXKOWoqqxC2tMxcNBFB6M6hVIavfHLpk7PuFBFjb7wqK6nFXXQYMfbOXD4Wm4eTHq/WujNsJM9cejJTgSiVhnc7j0iYa0u5r8S/6BtmKCGTYdgJzPshqZFIfKxgXeyAMu+EXV3phXWx3CYjAutlG4gjiT6B05asxQ9tb/OD9EI5LgtEgqSEIARpyPBKnh+bXiHGaEL26WyaZwycYavTiPBqUaDS2FQvaJYPpyirUTOjbu8LbBN6O+S6O/BQfvsqmKHxZR05rwF2ZspZPoJDDoiM7oYZRW+ftH2EpcM7i16+4G912IXBIHNAGkSfVsFqpk7TqmI2P3cGG/7fckKbAj030Nck0AoSSNsP6tNJ8cCbB1NyyYCZG3sl1HnY9uje9+P+UBq2eUw7l2zgvQTABrrBqU+2QJ9gxF5cnsIZaiRjaPtvrz5sU7UTObLrO1Lsb238UR+bMJUszIFFRK9evQm+49AE3jNK/WYPKAcZLkuzwMuoV0XIdA/SC185udP721V5wL0aYDIK1qEAxkAscnlnnyX++x+jzI6l6fjbMiL4PHUW3/1haxUvUB7IrQVSqzI9tfr9I4dgUzF7SD4A34KeXFe7ym+MoBqHVi7fF2nb1UKo9ih+/8OsZzLGjE9Vc2lbJ7C7yljI4f+jXbjwEaAQ+j2Y/SGDuEr8tWwt0dNbmlPkebb4RWXSjkm8S/uXkOHd8tqky34zYvsTQc7kxujvIMraNndMAdB+nv4r8R+0ldvaTa6QkZjqrY5xa5PVoNCO0dCvxyXgjjxbL451lLeP9uL78hIrZIiIuBKQDfAcT61eoGiPwxzRz/GRs6jBrS8vIhi+Dhd36nUt/osCH6HloMwPtW906Bis89bOieKZtKhP4P0T4Ld8xDuB0q2o2RZfomaAlXcFk8xzFCEaFHfmrSBld7X6hsdUQvX7nTXP682vDHs+iaDWQRvTrh5+SQAlDi0gcbNeImgAu1e44K8kZDab8Am5HlVjkR1Z36aqeMFDidlaU38gfVuiAuW5xYMmA3Zjt09///////////w==";

        #endregion

        /// <summary>
        /// Cipher whose Key and IV are overwritten by the SessionKey setter, so it must accept a
        /// 16-byte IV and a 32-byte key.
        /// </summary>
        protected readonly SymmetricAlgorithm Encryptor;
        /// <summary>
        /// One shared hash instance is reused by GetByHash and CalcClientM, so calls on the same
        /// object must not overlap.
        /// </summary>
        protected readonly HashAlgorithm Hash;

        /// <summary>
        /// N, g and k of the exchange, each set once in the constructor.
        /// </summary>
        protected readonly BigInteger Modulus;
        protected readonly BigInteger Generator;
        protected readonly BigInteger Multiplier;
        /// <summary>
        /// Bit size that chose the prime; it also fixes the width that Pad extends values to.
        /// </summary>
        protected readonly int KeySize;

        /// <summary>
        /// Per-session values for subclasses to fill; they start at zero.
        /// </summary>
        protected BigInteger PrivateKey;
        protected BigInteger PublicKey;
        protected BigInteger PartnerPublicKey;
        protected BigInteger Proof;
        /// <summary>
        /// Source of the random bytes drawn by GetRnd.
        /// </summary>
        protected RandomNumberGenerator rnd=RandomNumberGenerator.Create();

        /// <summary>
        /// Backing value; writing this field directly skips the cipher re-keying done in the setter
        /// below.
        /// </summary>
        protected BigInteger _SessionKey;
        protected BigInteger SessionKey
        {
            get { return _SessionKey; }
            set
            {
                // Stored first because SessionKeyBytes reads back through the getter; hashing
                // before this line would key the cipher from the previous value.
                _SessionKey = value;
                using (var hash = new SHA384Managed())
                {
                    // SHA-384 gives 48 bytes whatever the Hash field holds: bytes 0-15 become the
                    // IV and bytes 16-47 the 256-bit key, so the two never overlap.
                    hash.ComputeHash(SessionKeyBytes);
                    byte[] iv = new byte[128 / 8];
                    byte[] key = new byte[256 / 8];
                    for (int i = 0; i < 128 / 8; i++)
                    {
                        iv[i] = hash.Hash[i];
                    }
                    for (int i = 128 / 8; i < 48; i++)
                    {
                        key[i - 128 / 8] = hash.Hash[i];
                    }
                    Encryptor.IV = iv;
                    Encryptor.Key = key;
                }
                // Both transforms are built once per key and reused by every Encrypt and Decrypt
                // call until the next assignment.
                encryptor = Encryptor.CreateEncryptor();
                decryptor = Encryptor.CreateDecryptor();
            }
        }

        public Base(System.Security.Cryptography.SymmetricAlgorithm Encryptor,
            System.Security.Cryptography.HashAlgorithm hash, int keySize)
        {
            this.Encryptor = Encryptor;
            this.Hash = hash;
            // Only these seven sizes are accepted. Sizes 1024-2048 use generator 2, sizes
            // 3072-6144 use 5, and 8192 uses 19. Any other value throws before the modulus is set.
            switch (keySize)
            {
                case 1024:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime1024Bit));
                    Generator = new BigInteger(2);
                    break;
                case 1536:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime1536Bit));
                    Generator = new BigInteger(2);
                    break;
                case 2048:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime2048Bit));
                    Generator = new BigInteger(2);
                    break;
                case 3072:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime3072Bit));
                    Generator = new BigInteger(5);
                    break;
                case 4096:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime4096Bit));
                    Generator = new BigInteger(5);
                    break;
                case 6144:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime6144Bit));
                    Generator = new BigInteger(5);
                    break;
                case 8192:
                    Modulus = BigIntegerFromBytes(Convert.FromBase64String(prime8192Bit));
                    Generator = new BigInteger(19);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Invalid key size.");
            }
            // This must be set before the next line, because Pad reads it.
            this.KeySize = keySize;
            // k = H(N, PAD(g)). The generator is left-padded to the modulus width: for 1024 bits,
            // g = 2 becomes 127 zero bytes followed by 0x02. N is hashed in its minimal big-endian
            // form.
            Multiplier = GetByHash(Modulus, Pad(BigIntegerToBytes(Generator)));
        }

        /// <summary>
        /// These are minimal unsigned big-endian forms, so a value of zero yields an empty array.
        /// </summary>
        public byte[] PublicKeyBytes { get { return BigIntegerToBytes(PublicKey); } }
        public byte[] SessionKeyBytes { get { return BigIntegerToBytes(SessionKey); } }
        public byte[] ProofBytes { get { return BigIntegerToBytes(Proof); } }

        /// <summary>
        /// Null until SessionKey is first assigned.
        /// </summary>
        private ICryptoTransform encryptor;
        private ICryptoTransform decryptor;
        /// <summary>
        /// FlushFinalBlock writes the padded last block. ToArray is read inside the using blocks,
        /// so the result includes that block.
        /// </summary>
        public byte[] Encrypt(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (CryptoStream cstream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                {
                    cstream.Write(data, 0, data.Length);
                    cstream.FlushFinalBlock();
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the plaintext one byte at a time until the stream reports -1, so the output length
        /// is only known at the end.
        /// </summary>
        public byte[] Decrypt(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (CryptoStream cstream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                {
                    List<byte> list = new List<byte>();
                    int c = cstream.ReadByte();
                    while (c != -1)
                    {
                        list.Add((byte)c);
                        c = cstream.ReadByte();
                    }
                    return list.ToArray();
                }
            }
        }

        /// <summary>
        /// Left-pads with zeros to KeySize/8 bytes, which keeps the big-endian value unchanged.
        /// Input that is already that long or longer is returned as the same array, not a copy.
        /// </summary>
        private byte[] Pad(byte[] data)
        {
            byte[] rtn;
            if (data.Length < KeySize / 8)
            {
                rtn = new byte[KeySize / 8];
                for (int i = 0; i < rtn.Length; i++)
                    rtn[i] = 0;
                Array.Copy(data, 0, rtn, rtn.Length - data.Length, data.Length);
            }
            else
            {
                rtn = data;
            }
            return rtn;
        }

        /// <summary>
        /// B = (k*v + g^b) mod N. The final % keeps the sum below N.
        /// </summary>
        protected BigInteger GetB(BigInteger b, BigInteger v)
        {
            return ((v * Multiplier) + BigInteger.ModPow(Generator, b, Modulus)) % Modulus;
        }

        /// <summary>
        /// The random bytes are read as an unsigned big-endian number, so the result is
        /// non-negative and below 256^bytes.
        /// </summary>
        protected BigInteger GetRnd(int bytes)
        {
            byte[] rtn = new byte[bytes];
            rnd.GetBytes(rtn);
            return BigIntegerFromBytes(rtn);
        }

        /// <summary>
        /// Hashes the concatenation of all values in order. A BigInteger goes in as minimal
        /// big-endian bytes, a byte[] as is, and a string as UTF-8. Values of any other type,
        /// including null, are skipped without error. The digest is read back as a non-negative
        /// big-endian integer.
        /// </summary>
        protected BigInteger GetByHash(params object[] values)
        {
            // Resets the shared instance so state from an earlier call does not leak into this
            // digest.
            Hash.Initialize();
            foreach (var val in values)
            {
                if (val is BigInteger)
                {
                    var bytes = BigIntegerToBytes((BigInteger)val);
                    Hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                else if (val is byte[])
                {
                    var bytes = (byte[])val;
                    Hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                else if (val is string)
                {
                    var str = (string)val;
                    var bytes = Encoding.UTF8.GetBytes(str);
                    Hash.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
            }
            // An empty final block closes the hash, so Hash.Hash then holds the digest of
            // everything fed in.
            Hash.TransformFinalBlock(new byte[0], 0, 0);
            return BigIntegerFromBytes(Hash.Hash);
        }

        /// <summary>
        /// Treats arc as unsigned big-endian. BigInteger's byte constructor expects little-endian
        /// two's complement, hence the reversal. A set top bit would read as negative, so a zero
        /// byte is appended: {0x80} reverses to {0x80} = -128, then becomes {0x80, 0x00} = 128. An
        /// empty array gives zero.
        /// </summary>
        protected static BigInteger BigIntegerFromBytes(byte[] arc)
        {
            List<byte> list = new List<byte>(arc);
            list.Reverse();
            var bi = new BigInteger(list.ToArray());
            if (bi.Sign < 0)
            {
                list.Add(0); // avoid negative numbers, since new BigInteger(byte[]) - byte[] should be in reversed order     
                bi = new BigInteger(list.ToArray());
            }
            return bi;
        }

        /// <summary>
        /// Collects each successive pair of hex digits, in either case, and ignores everything
        /// else, so "0A:ff" gives {0x0A, 0xFF}. A digit left without a partner is dropped.
        /// </summary>
        protected static BigInteger BigIntegerFromString(string hexBytes)
        {
            List<byte> bytes = new List<byte>();
            for (Match m = Regex.Match(hexBytes, "[0-9a-f]{2}", RegexOptions.IgnoreCase);
                m.Success;
                m = m.NextMatch())
            {
                bytes.Add(byte.Parse(m.Value, System.Globalization.NumberStyles.HexNumber));
            }
            return BigIntegerFromBytes(bytes.ToArray());
        }

        /// <summary>
        /// Inverse of BigIntegerFromBytes for non-negative values. ToByteArray is little-endian and
        /// may end in an extra 0x00 sign byte, which is removed before reversing. For example, 128
        /// gives {0x80, 0x00}, then {0x80}. Zero gives {0x00}, which becomes an empty array.
        /// </summary>
        protected static byte[] BigIntegerToBytes(BigInteger bi)
        {
            List<byte> list = new List<byte>(bi.ToByteArray());
            if (list[list.Count - 1] == 0)
                list.RemoveAt(list.Count - 1);
            var bytes = list.ToArray();
            Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// S = (A * v^u)^b mod N. v^u is reduced first, and the product with A is left for the
        /// outer ModPow to reduce.
        /// </summary>
        protected BigInteger ServerGetS(BigInteger A, BigInteger b, BigInteger v, BigInteger u)
        {
            return BigInteger.ModPow(A * BigInteger.ModPow(v, u, Modulus), b, Modulus);
        }

        /// <summary>
        /// Two nulls count as equal. Otherwise the lengths are compared, then each byte, returning
        /// at the first difference.
        /// </summary>
        protected static bool ArraysEqual(byte[] arr1,byte[] arr2)
        {
            if (arr1==null && arr2==null) { return true; }
            if (arr1==null || arr2==null) { return false; }
            if (arr1.Length!=arr2.Length) { return false; }
            for(int i=0;i<arr1.Length;i++)
            {
                if (arr1[i]!=arr2[i]) { return false; }
            }
            return true;
        }

        /// <summary>
        /// S = (B - k*g^x)^(a + u*x) mod N. The subtraction is written as B + (N - (k*g^x mod N)).
        /// Because * and % bind equally and left to right, the inner term lies in 0..N-1. The added
        /// value is therefore in 1..N, and the base stays positive for any non-negative B.
        /// </summary>
        protected BigInteger ClientGetS(BigInteger a, BigInteger B, BigInteger x,
            BigInteger u)
        {
            return BigInteger.ModPow(
                (B + (Modulus - Multiplier * BigInteger.ModPow(Generator, x, Modulus) % Modulus)), (a + u * x), Modulus);
        }

        /// <summary>
        /// M = H(H(N) xor H(g), H(login), s, A, B, H(K)), where K is the current SessionKey.
        /// SessionKey must therefore be assigned before this is called. The salt bytes s are hashed
        /// as given.
        /// </summary>
        protected BigInteger CalcClientM(string login,
            BigInteger S, BigInteger A, BigInteger B, byte[] s)
        {
            Hash.Initialize();
            byte[] hashResult1=Hash.ComputeHash(BigIntegerToBytes(Modulus));
            Hash.Initialize();
            byte[] hashResult2=Hash.ComputeHash(BigIntegerToBytes(Generator));
            // Both digests come from the same algorithm, so they have equal length and the XOR
            // covers every byte.
            for (int i = 0; i < hashResult1.Length; i++)
            {
                hashResult1[i] ^= hashResult2[i];
            }
            Hash.Initialize();
            byte[] hashResult3=Hash.ComputeHash(Encoding.UTF8.GetBytes(login));
            Hash.Initialize();
            byte[] hashResult4=Hash.ComputeHash(BigIntegerToBytes(SessionKey));
            return GetByHash(hashResult1, hashResult3, s, A, B, hashResult4);
        }
    }
}
