/*
 * Carries primitive values whose content is kept byte for byte: the octet and character string
 * tags that Base.NewClass maps here, NULL, and unrecognized primitive tags as CustomP. Load copies
 * the header and content into m_aRaw and the content into m_aByteValue. OnChangeValue rebuilds
 * m_aRaw from m_aByteValue. GetPrintableValue picks a text decoding from m_iType, which
 * Base.NewClass sets after construction for the string tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ASN1.Types
{
    internal class OctetString : Types.Base
    {
        public OctetString(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.OctetString;
            m_pParent = pParent;
        }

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
        /// Character string tags are decoded to text. Numeric, Printable and IA5 use ASCII, where
        /// bytes above 0x7F become '?'. BMPString uses big-endian UTF-16 and UTF8String uses UTF-8.
        /// skipData has no effect on these tags.
        /// </summary>
        public override string GetPrintableValue(bool skipData)
        {
            string sResult = "";
            string sTemp = "";
            byte b;

            switch (m_iType)
            {
            case (byte)ASNType.NumericString:
            case (byte)ASNType.PrintableString:
            case (byte)ASNType.IA5String:
                {
                    sResult = Encoding.ASCII.GetString(m_aByteValue.ToArray());
                } break;
            case (byte)ASNType.BMPString:
                {
                    sResult = Encoding.BigEndianUnicode.GetString(m_aByteValue.ToArray());
                } break;
            case (byte)ASNType.UTF8String:
                {
                    sResult = Encoding.UTF8.GetString(m_aByteValue.ToArray());
                } break;
            // Any other tag prints each byte as a hexadecimal character reference such as &#x0a;,
            // so binary content appears as escaped characters in the XML output. With skipData and
            // more than 32 bytes, only the first 16 and last 16 bytes are written, separated by
            // "...".
            default:
                {
                    if (skipData && m_aByteValue.Count > 32)
                    /// Если среды значений больше 32 для любого типа данных что не UTF8, IA5, Teletex или Printable
                    {
                         /// То выискиваем первые 16 символов и дикодируем их
                        for (int i = 0; i < 16; i++)
                        {
                            b = m_aByteValue[i];
                            sTemp = string.Format("&#x{0};", b.ToString("x2"));
                            sResult += sTemp;
                        }

                         /// Ставим тут три точки для того чтобы указать что все все значения не отображены
                        sResult += "...";

                        /// Дальше выискиваем последнии 16 символов и декодируем их
                        for (int i = m_aByteValue.Count - 16; i < m_aByteValue.Count; i++)
                        {
                            b = m_aByteValue[i];
                            sTemp = string.Format("&#x{0};", b.ToString("x2"));
                            sResult += sTemp;
                        }
                    }
                    /// То просто декодируем их все
                    else
                    {
                        for (int i = 0; i < m_aByteValue.Count; i++)
                        {
                            b = m_aByteValue[i];
                            sTemp = string.Format("&#x{0};", b.ToString("x2"));
                            sResult += sTemp;
                        }
                    }
                } break;
            }

            return sResult;
        }
    }

    /// <summary>
    /// Changes only the tag. The content is whatever m_aByteValue holds, so an empty value encodes
    /// as the tag plus a zero length byte and prints as an empty string.
    /// </summary>
    internal class NULL : OctetString
    {
        public NULL(Base pParent) : base(pParent)
        {
            m_iType = (byte)ASNType.NULL;
            m_pParent = pParent;
        }
    }

    /// <summary>
    /// Keeps the tag passed in by Base.NewClass for primitive tags it does not recognize, those
    /// without bit 0x20. Their content is handled as opaque bytes and printed in the escaped-hex
    /// form.
    /// </summary>
    internal class CustomP : OctetString
    {
        public CustomP(Base pParent, byte iType)
            : base(pParent)
        {
            m_iType = iType;
            m_pParent = pParent;
        }
    }
}
