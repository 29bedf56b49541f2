/*
 * Holds a BIT STRING whose first content byte is the count of unused trailing bits, followed by
 * the bit bytes. Load and OnChangeValue copy the content as it is, unlike Integer. The two
 * properties read bits most-significant first, starting from the second byte. Hex printing and
 * iValue come from Integer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ASN1.Types
{
    internal class BitString : Integer 
    {
        public BitString(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.BitString;
            m_pParent = pParent;
        }

        /// <summary>
        /// Re-encodes as header plus the content bytes, with no leading-zero stripping, so the
        /// unused-bits byte at index 0 survives even when it is 0.
        /// </summary>
        public override void OnChangeValue()
        {
            List<byte> aHeader;
            this.BuildTypeAndSize(m_iType, m_aByteValue.Count, out aHeader);

            m_aRaw.Clear();
            m_aRaw.AddRange(aHeader);
            m_aRaw.AddRange(m_aByteValue);
        }

        public override int Load(Stream pFile, bool bAutoConstruct, int MaxLevel = Int32.MaxValue, int MaxSize = Int32.MaxValue)
        {
            m_aRaw.Clear();
            m_aByteValue.Clear();

            m_iOffset = pFile.Position;

            byte iType;
            int iSize, iHeaderLength;

            if (!ParseTypeAndSize(pFile, out iType, out iSize, out iHeaderLength))
                return -1;

            if (iType != m_iType)
                return -2;

            byte[] aTempBuffer;
            aTempBuffer = new byte[iHeaderLength];
            pFile.Read(aTempBuffer, 0, aTempBuffer.Length);
            m_aRaw.AddRange(aTempBuffer);

            // Если размер не определен, расчитываем его, чтобы избежать выхода за допустимые пределы
            if (iSize < 0)
                iSize = (int)(pFile.Length - pFile.Position);

            aTempBuffer = new byte[iSize];
            pFile.Read(aTempBuffer, 0, aTempBuffer.Length);
            m_aRaw.AddRange(aTempBuffer);

            m_aByteValue.AddRange(aTempBuffer);

            return iSize + iHeaderLength;
        }

        /// <summary>
        /// Computes used bits as (Count-1)*8 minus the unused count and tests each bit MSB-first,
        /// prepending its digit, so the first bit read ends up last in the string. For example,
        /// bytes 06 40 give used=2, bits 0 then 1, result "10". An empty value throws from the list
        /// indexer.
        /// </summary>
        public string sBitValue
        {
            get
            {
                string sTemp = "";
                int iUnusedBits = m_aByteValue[0];
                int iUsedBits   = (m_aByteValue.Count-1)*8 - iUnusedBits;
                byte[] aBitMask = { 128, 64, 32, 16, 8, 4, 2, 1 };
                for (int i = 0; i < iUsedBits; i++ )
                {
                    if ((m_aByteValue[1+i/8] & aBitMask[i%8]) == 0)
                        sTemp = "0" + sTemp;
                    else
                        sTemp = "1" + sTemp;
                }
                return sTemp;
            }
        }

        /// <summary>
        /// Returns the number of zero bits when at most one bit is set and that bit is the last
        /// used one, else null. For example, 06 40 has one zero and then a set final bit, so the
        /// result is 1. 06 80 has bit 0 set before the end, so the result is null.
        /// </summary>
        public int? iBitValue
        {
            get
            {
                int iUnusedBits = m_aByteValue[0];
                int iUsedBits = (m_aByteValue.Count - 1) * 8 - iUnusedBits;
                byte[] aBitMask = { 128, 64, 32, 16, 8, 4, 2, 1 };
                int iMaxValue = 0, iFoundOne = 0;
                for (int i = 0; i < iUsedBits; i++)
                {
                    if ((m_aByteValue[1 + i / 8] & aBitMask[i % 8]) == 0)
                    {
                        ++iMaxValue;
                    }
                    else
                    {
                        if ((iFoundOne == 1) || (i != iUsedBits-1))
                            return null;
                        else
                        {
                            ++iFoundOne;
                        }
                    }
                }
                return iMaxValue;
            }
        }
    }
}
