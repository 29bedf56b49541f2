/*
 * Holds an INTEGER as big-endian content bytes with redundant leading zeros removed, both after
 * Load and in OnChangeValue. So m_aByteValue has at least one byte and starts with a nonzero byte
 * unless the value is 0. A leading 0x00 that keeps a value with a high first bit positive is kept
 * only in m_aRaw. BitString reuses the printing and iValue but overrides loading and encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ASN1.Types
{
    internal class Integer : Types.Base 
    {
        public Integer(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.Integer;
            m_pParent = pParent;
        }

        /// <summary>
        /// Trace for iValue = 200: the setter stores 00 00 00 C8, and the loop strips that to C8.
        /// Bit 0x80 is set, so the length is 2 and m_aRaw becomes the header, then 00, then C8.
        /// </summary>
        public override void OnChangeValue()
        {
            while ((m_aByteValue.Count > 1) && (m_aByteValue[0] == 0))
                m_aByteValue.RemoveAt(0);
            if (m_aByteValue.Count == 0)
                m_aByteValue.Add(0);

            List<byte> aHeader;
            bool bZeroByte = (m_aByteValue[0] & 0x80) == 0x80;
            this.BuildTypeAndSize(m_iType, m_aByteValue.Count + (bZeroByte ? 1 : 0), out aHeader);

            m_aRaw.Clear();
            m_aRaw.AddRange(aHeader);
            if (bZeroByte)
                m_aRaw.Add(0);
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

            // This stripping mirrors OnChangeValue. A loaded 00 C8 keeps m_aRaw as read but
            // exposes C8 as the value, and it re-encodes to the same bytes.
            while ((m_aByteValue.Count > 1) && (m_aByteValue[0] == 0))
                m_aByteValue.RemoveAt(0);
            if (m_aByteValue.Count == 0)
                m_aByteValue.Add(0);

            return iSize + iHeaderLength;
        }

        public override string GetPrintableValue(bool skipData)
        {
            string sResult = "";
            string sTemp = "";

            // With skipData and more than 32 bytes, only the first 16 and last 16 bytes are shown
            // in hex, joined by "...". For example, 40 bytes print as 32 hex pairs around the
            // dots.
            if (skipData && m_aByteValue.Count > 32)
            /// Если среды значений больше 32 для любого типа данных что не UTF8, IA5, Teletex или Printable
            {
                /// То выискиваем первые 16 символов и дикодируем их
                for (int i = 0; i < 16; i++)
                {
                    sTemp = string.Format("{0}", m_aByteValue[i].ToString("x2"));
                    sResult += sTemp;
                }

                /// Ставим тут три точки для того чтобы указать что все все значения не отображены
                sResult += "...";

                /// Дальше выискиваем последнии 16 символов и декодируем их
                for (int i = m_aByteValue.Count - 16; i < m_aByteValue.Count; i++)
                {
                    sTemp = string.Format("{0}", m_aByteValue[i].ToString("x2"));
                    sResult += sTemp;
                }
            }
            /// То просто декодируем их все
            else
            {
                for (int i = 0; i < m_aByteValue.Count; i++)
                {
                    sTemp = string.Format("{0}", m_aByteValue[i].ToString("x2"));
                    sResult += sTemp;
                }
            }


            return sResult;
        }

        /// <summary>
        /// The getter folds up to four bytes big-endian as unsigned, so C8 reads as 200; five or
        /// more bytes throw ArgumentOutOfRangeException. The setter writes four bytes and calls
        /// OnChangeValue at once, so m_aRaw is current without waiting for Save.
        /// </summary>
        public int iValue
        {
            get
            {
                if (m_aByteValue.Count > 4)
                    throw new System.ArgumentOutOfRangeException();

                int iResult = 0;
                for (int i = 0; i < m_aByteValue.Count; i++)
                {
                    iResult = (iResult << 8) + m_aByteValue[i];
                }
                return iResult;
            }
            set
            {
                m_aByteValue.Clear();

                m_aByteValue.Add((byte)((value & 0xFF000000) >> 24));
                m_aByteValue.Add((byte)((value & 0x00FF0000) >> 16));
                m_aByteValue.Add((byte)((value & 0x0000FF00) >> 8));
                m_aByteValue.Add((byte)((value & 0x000000FF)));

                OnChangeValue();
            }
        }
    }
}
