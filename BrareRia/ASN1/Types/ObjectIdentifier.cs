using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ASN1.Types
{
	/// <summary>
	/// Объектный идентификатор
	/// </summary>
	internal class ObjectIdentifier : Base
	{
		/// <summary>
		/// Текущее значение
		/// </summary>
		public string sValue = "";


		/// <summary>
		/// Создать из родительской структуры
		/// </summary>
		/// <param name="pParent">Родительская структура</param>
		public ObjectIdentifier(Base pParent) : base(pParent) 
		{
			// Tag 6 matches ASNType.ObjectIdentifier; OnChangeValue and Load both compare against
			// m_iType.
			m_iType = (byte)ASNType.ObjectIdentifier;
			m_pParent = pParent;
		}
		/// <summary>
		/// Обработчик изменения значения
		/// </summary>
		public override void OnChangeValue() 
		{
			m_aByteValue.Clear();

			//Нужно распарсить строку sValue
			int iLevel = 0;
			// The first two arcs are held back until the third arc arrives, because they share one
			// content byte.
			byte bFirstValue = 0, bSecondValue = 0;
			foreach(string sPart in sValue.Split('.'))
			{
				int iValue = int.Parse(sPart);
				iLevel++;

				//Первый и второй октет кодируются по-особенному
				switch(iLevel)
				{
					case 1:
						bFirstValue = (byte)iValue;
						continue;
					case 2:
						bSecondValue = (byte)iValue;
						continue;
					case 3:
						// The first two arcs are packed as first*40 + second, so "1.2.840" gives
						// 1*40+2 = 42 (0x2A). Only the low 7 bits are kept.
						byte bTemp = (byte)(bFirstValue*40 + bSecondValue);
						bTemp &= 0x7F;
						m_aByteValue.Add(bTemp);
						break;
					default:
						break;
				}

				int iValueTemp = iValue;
				int iShift = 0;
				// Counts how many extra 7-bit groups the arc needs. For 840 the shift is 1, so it
				// is written as 0x86 0x48 (6*128 + 72).
				while(iValueTemp >= 0x80)
				{
					iValueTemp >>= 7;
					iShift++;
				}

				//Делаем старший бит = 1
				for(int i = iShift; i > 0; i--)
					m_aByteValue.Add((byte)(((iValue >> (7 * i)) & 0x7F) | 0x80));

				m_aByteValue.Add((byte)(iValue & 0x7F));
			}
			// An OID with only two arcs never reaches case 3, so its combined byte is added after
			// the loop.
			if (iLevel == 2)
			{
				byte bTemp = (byte) (bFirstValue*40 + bSecondValue);
				bTemp &= 0x7F;
				m_aByteValue.Add(bTemp);
			}

			List<byte> aHeaderBytes;
			// The header is built last because its length field depends on the final content byte
			// count.
			BuildTypeAndSize(m_iType, m_aByteValue.Count, out aHeaderBytes);

			//Строим строку байт (тип + длина + данные)
			m_aRaw.Clear();
			m_aRaw.AddRange(aHeaderBytes);
			m_aRaw.AddRange(m_aByteValue);
		}
		/// <summary>
		/// Loads buffer from stream pFile.
		/// </summary>
		/// <param name="pFile">File stream to load from.</param>
		/// <param name="bAutoConstruct">Automatic construct structure.</param>
		/// <param name="MaxLevel">Maximum parsing level in sub-elements.</param>
		/// <param name="MaxSize">Maximum parsed structure elements count.</param>
		/// <returns>Count of elements parsed.</returns>
		/// <example><code>Load(File.Open(strPath, FileMode.Open, FileAccess.Read))</code></example>
		public override int Load(Stream pFile, bool bAutoConstruct, int MaxLevel = int.MaxValue, int MaxSize = Int32.MaxValue)
		{
			m_aRaw.Clear();
			m_aByteValue.Clear();

			m_iOffset = pFile.Position;

			//Читаем данные про элемент ASN1
			byte bType;
			int iLength, iHeaderLength;
			// Returns -1 if the header cannot be parsed and -2 on a tag other than 6. A bad first
			// content byte gives -3 further on.
			if(!ParseTypeAndSize(pFile, out bType, out iLength, out iHeaderLength))
				return -1;
			if(bType != m_iType)
				return -2;

			//Читаем данные элемента
			byte[] data = new byte[iHeaderLength];
			// These iHeaderLength bytes go into m_aRaw ahead of the content, so m_aRaw holds
			// header plus content.
			pFile.Read(data, 0, data.Length);
			m_aRaw.AddRange(data);

			// A negative length means the content runs to the end of the stream.
			if(iLength < 0)
				iLength = (int)(pFile.Length - pFile.Position);

			sValue = "";
			int iLevel = 0;
			int iTempVal = 0;
			for (int i = 0; i < iLength; i++)
			{
				byte bByte = (byte)pFile.ReadByte();
				m_aRaw.Add(bByte);
				iLevel++;
				if(iLevel == 1)
				{
					if((bByte & 0x80) == 0x80)
						return -3;
					// Reverses the first*40+second packing, so 42 gives "1.2".
					byte bFirstValue = (byte)(bByte/40);
					byte bSecondValue = (byte)(bByte%40);
					sValue = "" + bFirstValue + "." + bSecondValue;
				}
				else if((bByte & 0x80) == 0x80)
				{
					// A byte with the high bit set continues the arc: its 7 bits are shifted into
					// iTempVal. m_aByteValue stores the byte with that bit cleared.
					bByte -= 0x80;
					iTempVal <<= 7;
					iTempVal += bByte;
				}
				else
				{
					// A byte without the high bit ends the arc, so the value is appended and the
					// accumulator is reset.
					iTempVal <<= 7;
					iTempVal += bByte;
					sValue += "." + iTempVal;
					iTempVal = 0;
				}
				m_aByteValue.Add(bByte);
			}

			// Total bytes consumed: content length plus the header byte count.
			return iLength + iHeaderLength;
		}
		/// <summary>
		/// Gets printable value.
		/// </summary>
		/// <param name="skipData">Skip data.</param>
		/// <returns>Printable value.</returns>
		public override string GetPrintableValue(bool skipData)
		{
			return sValue;
		}
	}
}
