/*
 * Holds a BOOLEAN as its content bytes. Load copies whatever content the stream gives, bValue
 * treats a nonzero first byte as true, and OnChangeValue encodes the bytes back behind a header.
 */
using System;
using System.IO;

namespace ASN1.Types
{
    internal class Boolean : Types.Base
    {
        public Boolean(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.Boolean;
            m_pParent = pParent;
        }

        /// <summary>
        /// A value that is not exactly one byte, such as empty or longer after Load, is replaced
        /// through the bValue setter with a single 0x00, meaning false, before the header is built.
        /// So Save always writes a three-byte element.
        /// </summary>
        public override void OnChangeValue()
        {
            if (m_aByteValue.Count != 1)
                bValue = false;
            
            System.Collections.Generic.List<byte> aHeader;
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

        public override string GetPrintableValue(bool skipData)
        {
            string sResult = "";
            string sTemp = "";

            for (int i = 0; i < m_aByteValue.Count; i++)
            {
                sTemp = string.Format("{0}", m_aByteValue[i].ToString("x2"));
                sResult += sTemp;
            }

            return sResult;
        }

        /// <summary>
        /// Reading never throws: a null or empty value reads as false. Writing replaces the content
        /// with one byte, 0xFF for true and 0x00 for false, without touching m_aRaw; Save calls
        /// OnChangeValue to bring it up to date.
        /// </summary>
        public bool bValue
        {
            get
            {
                return ((m_aByteValue == null) || (m_aByteValue.Count == 0)) ? false : m_aByteValue[0] != 0;
            }
            set
            {
                m_aByteValue.Clear();
                m_aByteValue.Add(value ? (byte)0xFF : (byte)0);
            }
        }
    }
}
