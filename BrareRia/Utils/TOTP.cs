/*
 * Generates and checks HMAC-SHA1 one-time codes in the HOTP/TOTP manner, from either a moving
 * counter or the number of whole periods since the Unix epoch. Every generator and validator ends
 * in _Generate. It hashes the counter as 8 big-endian bytes and truncates the digest to 6-12
 * decimal digits. Validators regenerate codes for a small window of counters and compare each with
 * the given code. String secrets travel as Base32 and are decoded first, and GetSecretFromPassword
 * produces such a string from a password.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrareRia.Utils
{
    public static class TOTP
    {
        private const int DefaultPeriodSeconds=30;
        /// <summary>
        /// Allowed code lengths. _Generate falls back to 6 for any digit count outside 6-12, while
        /// the validators reject codes of such lengths outright.
        /// </summary>
        public const byte MinDigits=6;
        public const byte MaxDigits=12;
        public const byte DefaultDigits = MinDigits;
        public static bool ValidateT(string secret,string OTP,int PeriodSeconds=DefaultPeriodSeconds,
            int deltaMinus=-2,int deltaPlus=2)
        {
            return ValidateT(Base32Decode(secret),OTP,PeriodSeconds,deltaMinus,deltaPlus);
        }
        public static bool ValidateT(Byte[] secret, string OTP, int PeriodSeconds = DefaultPeriodSeconds,
            int deltaMinus = -2, int deltaPlus = 2)
        {
            if (string.IsNullOrEmpty(OTP)) { return false; }
            // The code's own length sets the digit count used to regenerate, so a 7-character code
            // is checked as a 7-digit code.
            if (OTP.Length<MinDigits || OTP.Length>MaxDigits) { return false; }
            // Periods since the epoch in UTC. The seconds are truncated to UInt32 before dividing,
            // so 90 seconds at a 30-second period gives T = 3.
            Int64 T=(UInt32)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) / PeriodSeconds;
            // The window is inclusive: the defaults -2..2 try five steps, about one minute either
            // side with 30-second periods.
            for(int i=deltaMinus;i<=deltaPlus;i++)
            {
                // The compare ignores case; generated codes hold only digits.
                if(String.Compare(_Generate(secret,T+i,(byte)OTP.Length),OTP,true)==0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool ValidateH(Byte[] secret, ref Int64 Counter, string OTP, UInt32 deltaPlus = 2)
        {
            if (string.IsNullOrEmpty(OTP)) { return false; }
            if (OTP.Length < MinDigits || OTP.Length > MaxDigits) { return false; }
            // Tries counters from Counter up to Counter + deltaPlus - 1, so the default 2 checks
            // two values and 0 checks none. On a match, Counter is set to the matching value, not
            // one past it.
            for (int i = 0; i < deltaPlus; i++)
            {
                if (String.Compare(_Generate(secret, Counter + i, (byte)OTP.Length), OTP, true) == 0)
                {
                    Counter = Counter + i;
                    return true;
                }
            }
            return false;
        }
        public static string GenerateT(string secret,int PeriodSeconds=DefaultPeriodSeconds, byte digits=MinDigits)
        {
            return GenerateT(Base32Decode(secret),PeriodSeconds,digits);
        }
        public static string GenerateT(Byte[] secret, int PeriodSeconds = DefaultPeriodSeconds,byte digits=DefaultDigits)
        {
            Int64 T=(UInt32)((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) / PeriodSeconds;
            return _Generate(secret,T,digits);
        }
        public static string GenerateH(Byte[] secret, Int64 Counter, byte digits = DefaultDigits)
        {
            return _Generate(secret, Counter, digits);
        }

        public static string GetSecretFromPassword(string Password)
        {
            using (HashAlgorithm hash = new MD5CryptoServiceProvider())
            {
                // MD5 gives 16 bytes, which Base32Encode turns into 26 characters plus 6 padding
                // signs, 32 in all.
                return Base32Encode(hash.ComputeHash(Encoding.UTF8.GetBytes(Password)));
            }
        }

        const String eTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        const char padding = '=';

        /// <summary>
        /// Each 5-byte group becomes 8 characters of 5 bits each, high bits first. A leftover of 1,
        /// 2, 3 or 4 bytes yields 2, 4, 5 or 7 characters, topped up with '=' to a full group of 8.
        /// For example, the single byte 0x66 encodes as "MY======".
        /// </summary>
        private static string Base32Encode(Byte[] input)
        {
            StringBuilder sb = new StringBuilder();
            int mod = input.Length % 5;
            int length = input.Length - mod;
            for (int i = 0; i < length; i += 5)
            {
                int b0 = input[i] & 0xFF;
                int b1 = input[i + 1] & 0xFF;
                int b2 = input[i + 2] & 0xFF;
                int b3 = input[i + 3] & 0xFF;
                int b4 = input[i + 4] & 0xFF;
                sb.Append(eTable[b0 >> 3 & 0x1F]);
                sb.Append(eTable[((b0 << 2) | (b1 >> 6)) & 0x1F]);
                sb.Append(eTable[(b1 >> 1) & 0x1F]);
                sb.Append(eTable[((b1 << 4) | (b2 >> 4)) & 0x1F]);
                sb.Append(eTable[((b2 << 1) | (b3 >> 7)) & 0x1F]);
                sb.Append(eTable[(b3 >> 2) & 0x1F]);
                sb.Append(eTable[((b3 << 3) | (b4 >> 5)) & 0x1F]);
                sb.Append(eTable[b4 & 0x1F]);
            }
            // Bits past the end of the input come out as zero, through the left shift and the 0x1F
            // mask.
            switch (mod)
            {
                case 1:
                    int b00 = input[length] & 0xFF;
                    sb.Append(eTable[(b00 >> 3) & 0x1F]);
                    sb.Append(eTable[(b00 << 2) & 0x1F]);
                    sb.Append(padding).Append(padding).Append(padding);
                    sb.Append(padding).Append(padding).Append(padding);
                    break;
                case 2:
                    int b01 = input[length] & 0xFF;
                    int b11 = input[length + 1] & 0xFF;
                    sb.Append(eTable[(b01 >> 3) & 0x1F]);
                    sb.Append(eTable[((b01 << 2) | (b11 >> 6)) & 0x1F]);
                    sb.Append(eTable[(b11 >> 1) & 0x1F]);
                    sb.Append(eTable[(b11 << 4) & 0x1F]);
                    sb.Append(padding).Append(padding).Append(padding).Append(padding);
                    break;
                case 3:
                    int b02 = input[length] & 0xFF;
                    int b12 = input[length + 1] & 0xFF;
                    int b22 = input[length + 2] & 0xFF;
                    sb.Append(eTable[(b02 >> 3) & 0x1F]);
                    sb.Append(eTable[((b02 << 2) | (b12 >> 6)) & 0x1F]);
                    sb.Append(eTable[(b12 >> 1) & 0x1F]);
                    sb.Append(eTable[((b12 << 4) | (b22 >> 4)) & 0x1F]);
                    sb.Append(eTable[(b22 << 1) & 0x1F]);
                    sb.Append(padding).Append(padding).Append(padding);
                    break;
                case 4:
                    int b03 = input[length] & 0xFF;
                    int b13 = input[length + 1] & 0xFF;
                    int b23 = input[length + 2] & 0xFF;
                    int b33 = input[length + 3] & 0xFF;
                    sb.Append(eTable[(b03 >> 3) & 0x1F]);
                    sb.Append(eTable[((b03 << 2) | (b13 >> 6)) & 0x1F]);
                    sb.Append(eTable[(b13 >> 1) & 0x1F]);
                    sb.Append(eTable[((b13 << 4) | (b23 >> 4)) & 0x1F]);
                    sb.Append(eTable[((b23 << 1) | (b33 >> 7)) & 0x1F]);
                    sb.Append(eTable[(b33 >> 2) & 0x1F]);
                    sb.Append(eTable[(b33 << 3) & 0x1F]);
                    sb.Append(padding);
                    break;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reverses Base32Encode. The loop decodes every group except the last, and the last eight
        /// characters are decoded according to where the padding begins. Characters outside the
        /// table, lowercase letters included, get IndexOf -1, which the Byte cast turns into 255,
        /// so secrets are expected in uppercase.
        /// </summary>
        private static Byte[] Base32Decode(string data)
        {
            List<Byte> Out = new List<Byte>();
            // An unpadded secret is padded to whole 8-character groups, as the tail below expects.
            data = data.PadRight((data.Length + 7) / 8 * 8, padding);
            int length = data.Length;

            // Number of characters handled by the loop; the final group of eight is left for the
            // tail.
            int groups = length-8;
            int cnt = 0;
            char ch0, ch1, ch2, ch3, ch4, ch5, ch6, ch7;

            // based on http://www.ietf.org/rfc/rfc3548.txt
            while (cnt < groups)
            {
                Byte d0 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d1 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d2 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d3 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d4 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d5 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d6 = (Byte)eTable.IndexOf(data[cnt++]);
                Byte d7 = (Byte)eTable.IndexOf(data[cnt++]);
                Out.Add((Byte)((d0 << 3) | (d1 >> 2)));
                Out.Add((Byte)((d1 << 6) | (d2 << 1) | (d3 >> 4)));
                Out.Add((Byte)((d3 << 4) | (d4 >> 1)));
                Out.Add((Byte)((d4 << 7) | (d5 << 2) | (d6 >> 3)));
                Out.Add((Byte)((d6 << 5) | d7));
            }

            // An empty string stays empty after padding, so these reads index below zero and
            // throw.
            ch0 = data[length- 8];
            ch1 = data[length- 7];
            ch2 = data[length- 6];
            ch3 = data[length- 5];
            ch4 = data[length- 4];
            ch5 = data[length - 3];
            ch6 = data[length - 2];
            ch7 = data[length - 1];

            // Padding that starts at the 3rd, 5th, 6th or 8th character means the group holds 1,
            // 2, 3 or 4 bytes; no padding means 5. For example, "MY======" has ch2 = '=', so d0 =
            // 12 and d1 = 24 give (12 << 3) | (24 >> 2) = 102 = 0x66.
            if (ch2==padding)
            {
                Byte d0 = (Byte)eTable.IndexOf(ch0);
                Byte d1 = (Byte)eTable.IndexOf(ch1);
                Out.Add((byte)((d0 << 3) | (d1 >> 2)));
            }
            else if (ch4==padding)
            {
                Byte d0 = (Byte)eTable.IndexOf(ch0);
                Byte d1 = (Byte)eTable.IndexOf(ch1);
                Byte d2 = (Byte)eTable.IndexOf(ch2);
                Byte d3 = (Byte)eTable.IndexOf(ch3);
                Out.Add((Byte)((d0 << 3) | (d1 >> 2)));
                Out.Add((Byte)((d1 << 6) | (d2 << 1) | (d3 >> 4)));
            }
            else if (ch5==padding)
            {
                Byte d0 = (Byte)eTable.IndexOf(ch0);
                Byte d1 = (Byte)eTable.IndexOf(ch1);
                Byte d2 = (Byte)eTable.IndexOf(ch2);
                Byte d3 = (Byte)eTable.IndexOf(ch3);
                Byte d4 = (Byte)eTable.IndexOf(ch4);
                Out.Add((Byte)((d0 << 3) | (d1 >> 2)));
                Out.Add((Byte)((d1 << 6) | (d2 << 1) | (d3 >> 4)));
                Out.Add((Byte)((d3 << 4) | (d4 >> 1)));
            }
            else if (ch7 == padding)
            {
                Byte d0 = (Byte)eTable.IndexOf(ch0);
                Byte d1 = (Byte)eTable.IndexOf(ch1);
                Byte d2 = (Byte)eTable.IndexOf(ch2);
                Byte d3 = (Byte)eTable.IndexOf(ch3);
                Byte d4 = (Byte)eTable.IndexOf(ch4);
                Byte d5 = (Byte)eTable.IndexOf(ch5);
                Byte d6 = (Byte)eTable.IndexOf(ch6);
                Out.Add((Byte)((d0 << 3) | (d1 >> 2)));
                Out.Add((Byte)((d1 << 6) | (d2 << 1) | (d3 >> 4)));
                Out.Add((Byte)((d3 << 4) | (d4 >> 1)));
                Out.Add((Byte)((d4 << 7) | (d5 << 2) | (d6 >> 3)));
            }
            else
            {
                Byte d0 = (Byte)eTable.IndexOf(ch0);
                Byte d1 = (Byte)eTable.IndexOf(ch1);
                Byte d2 = (Byte)eTable.IndexOf(ch2);
                Byte d3 = (Byte)eTable.IndexOf(ch3);
                Byte d4 = (Byte)eTable.IndexOf(ch4);
                Byte d5 = (Byte)eTable.IndexOf(ch5);
                Byte d6 = (Byte)eTable.IndexOf(ch6);
                Byte d7 = (Byte)eTable.IndexOf(ch7);
                Out.Add((Byte)((d0 << 3) | (d1 >> 2)));
                Out.Add((Byte)((d1 << 6) | (d2 << 1) | (d3 >> 4)));
                Out.Add((Byte)((d3 << 4) |(d4 >> 1)) );
                Out.Add((Byte)((d4 << 7) |(d5 << 2)|(d6 >> 3)) );
                Out.Add((Byte)((d6 << 5) | d7));
            }
            return Out.ToArray();
        }
        private static String _Generate(Byte[] secret,Int64 T, byte digits)
        {
            // Out-of-range digit counts silently become 6.
            if(digits<MinDigits || digits>MaxDigits)
            {
                digits = MinDigits;
            }
            // T is written as 8 big-endian bytes through its 16-digit hex form; a negative T
            // yields its two's complement bytes.
            byte[] data=new byte[8];
            string hexTime = T.ToString("x16");
            for(int i=0;i<8;i++)
            {
                data[i]=byte.Parse(hexTime.Substring(2*i,2),NumberStyles.HexNumber);
            }

            using (HashAlgorithm hash = new HMACSHA1(secret))
            {
                var digest = hash.ComputeHash(data);
                // Dynamic truncation: the low 4 bits of the last digest byte give an offset of
                // 0-15. The 4 bytes from there, ending at most at index 18 of SHA-1's 20, form a
                // number whose top bit is cleared, so it lies in 0..2,147,483,647.
                int offset = digest[digest.Length - 1] & 0xf;
                int bin_code = ((digest[offset] & 0x7f) << 24)
                        | ((digest[offset + 1] & 0xff) << 16)
                        | ((digest[offset + 2] & 0xff) << 8)
                        | (digest[offset + 3] & 0xff);
                // div becomes 10^digits. For 11 or 12 digits it exceeds the largest possible
                // bin_code, so the code is that number zero-padded. For example, bin_code
                // 1,234,567,890 gives "567890" for 6 digits and "001234567890" for 12.
                long div=10;
                for (int i = 1; i < digits; i++)
                {
                    div *= 10;
                }
                var val = bin_code % div;
                return val.ToString().PadLeft(digits, '0');
            }
        }
    }
}
