/*
 * Holds UTCTime and GeneralizedTime values as a DateTime in dtValue. Load parses the ASCII content
 * into dtValue and keeps the bytes it read in m_aRaw and m_aByteValue. OnChangeValue ignores
 * m_aByteValue, formats dtValue as UTC text and rebuilds both lists, so a time is changed by
 * setting dtValue and then calling Save or OnChangeValue. Printing shows dtValue as day.month.year
 * with 24-hour time.
 */
using System;
using System.IO;
using System.Text;

namespace ASN1.Types
{
    internal class UTCTime : Types.Base 
    {
        public DateTime dtValue = DateTime.MinValue;

        public UTCTime(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.UTCTime;
            m_pParent = pParent;
        }

        public override void OnChangeValue()
        {
            m_aByteValue.Clear();
            // The format yields 13 characters, a two-digit year through seconds plus a trailing Z,
            // so the length always fits the one-byte short form.
            m_aByteValue.AddRange(System.Text.Encoding.ASCII.GetBytes(dtValue.ToUniversalTime().ToString("yyMMddHHmmssZ", System.Globalization.CultureInfo.InvariantCulture)));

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

            string sTemp = System.Text.Encoding.ASCII.GetString(aTempBuffer);
            // Год из двух цифр: 50..99 -> 19xx, 00..49 -> 20xx (RFC 5280)
            System.Globalization.CultureInfo pCulture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            pCulture.DateTimeFormat.Calendar.TwoDigitYearMax = 2049;
            // Only this exact 13-character form parses. Content without seconds or with an offset
            // makes ParseExact throw FormatException out of Load instead of returning a negative
            // code. The result is converted to local time, and OnChangeValue converts it back to
            // UTC.
            dtValue = DateTime.ParseExact(sTemp, "yyMMddHHmmssZ", pCulture).ToLocalTime();

            return iSize + iHeaderLength;
        }

        public override string GetPrintableValue(bool skipData)
        {
            return dtValue.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }

    internal class GeneralizedTime : Types.Base 
    {
        public DateTime dtValue = DateTime.MinValue;

        public GeneralizedTime(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.GeneralizedTime;
            m_pParent = pParent;
        }

        public override void OnChangeValue()
        {
            m_aByteValue.Clear();
            m_aByteValue.AddRange(System.Text.Encoding.ASCII.GetBytes(dtValue.ToUniversalTime().ToString("yyyyMMddHHmmssZ", System.Globalization.CultureInfo.InvariantCulture)));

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

            byte iTemp;
            string sTemp = "";
            // GeneralizedTime reads the header and the content byte by byte in one loop. Only
            // bytes after the header go into the text and into m_aByteValue, each mapped straight
            // to a char.
            for (int i = 0; i < iSize + iHeaderLength; i++)
            {
                iTemp = (byte)pFile.ReadByte();
                m_aRaw.Add(iTemp);
                if (i >= iHeaderLength)
                {
                    sTemp += ((char)iTemp).ToString();
                    m_aByteValue.Add(iTemp);
                }
            }
            // The pattern allows up to six fraction digits through the F specifiers, and
            // AssumeUniversal treats the text as UTC. OnChangeValue writes back 15 characters with
            // no fraction, so any loaded fraction is not saved.
            dtValue = DateTime.ParseExact(sTemp, "yyyyMMddHHmmss.FFFFFFZ", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);

            return iSize + iHeaderLength;
        }

        public override string GetPrintableValue(bool skipData)
        {
            return dtValue.ToString("dd.MM.yyyy HH:mm:ss");
        }
    }
}
