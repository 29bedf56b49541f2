using System;
using System.IO;
using System.Collections.Generic;

namespace ASN1.Types
{
    /// <summary>
    /// One node of a BER/DER tree. m_aRaw holds the full encoding (header plus content),
    /// m_aByteValue holds only the content bytes, and m_aChilds is filled only by constructed
    /// types.
    /// </summary>
    internal abstract class Base
    {
        public int m_iLevel;
        public long m_iOffset;
        public Base m_pParent;
        public byte m_iType;
        public byte? m_iTag;
        public List<byte> m_aRaw;
        public List<byte> m_aByteValue;
        public List<Base> m_aChilds;

        /// <summary>
        /// Returns the number of bytes consumed (header plus content), or a negative code on
        /// failure. Children deeper than MaxLevel are not parsed.
        /// </summary>
        public abstract int Load(Stream pFile, bool bAutoConstruct, int MaxLevel = Int32.MaxValue, int MaxSize = Int32.MaxValue);

        public int Load(Stream pFile)
        {
            return Load(pFile, true);
        }

        public abstract string GetPrintableValue(bool skipData = false);

        public abstract void OnChangeValue();

        public Base(Base pParent)
        {
            m_iType = 0;
            m_pParent = pParent;

            m_aRaw = new List<byte>(); 
            m_aByteValue = new List<byte>(); 
            m_aChilds = new List<Base>();
        }
        ~Base()
        {
            if (m_aChilds != null)
                m_aChilds.Clear();
        }

        /// <summary>
        /// Создает указанный объект.
        /// </summary>
        /// <param name="pParent">Родительский объект.</param>
        /// <param name="iType">Тип создаваемого объекта.</param>
        /// <returns>Обект полученного типа.</returns>
        public static Base NewClass(Base pParent, byte iType)
        {
            // String tags share OctetString but keep their own tag, so GetPrintableValue can pick
            // the text decoding and Save writes the same tag back.
            switch (iType)
            {
            // Classes
            case (byte)ASNType.Boolean: return new Boolean(pParent); 
            case (byte)ASNType.Integer: return new Integer(pParent); 
            case (byte)ASNType.BitString: return new BitString(pParent); 
            case (byte)ASNType.OctetString: 
            case (byte)ASNType.UTF8String: 
            case (byte)ASNType.NumericString: 
            case (byte)ASNType.PrintableString: 
            case (byte)ASNType.IA5String: 
            case (byte)ASNType.BMPString: 
                // Set after construction because the OctetString constructor always sets the
                // OctetString tag.
                return new OctetString(pParent) { m_iType = iType }; 
            case (byte)ASNType.NULL: return new NULL(pParent); 
            case (byte)ASNType.UTCTime: return new UTCTime(pParent); 
            case (byte)ASNType.GeneralizedTime: return new GeneralizedTime(pParent); 
            
            // Complexes
            case (byte)ASNType.Sequence: return new Sequence(pParent); 
            case (byte)ASNType.Set: return new Set(pParent); 

            // OID
            case (byte)ASNType.ObjectIdentifier: return new ObjectIdentifier(pParent);

            // Custom
            default: 
                // Bit 0x20 of the identifier octet marks a constructed encoding. Unknown
                // constructed tags are parsed as containers; unknown primitive tags are kept as
                // raw bytes.
                if ((iType & 0x20) == 0x20)
                {
                    return new CustomC(pParent, iType);
                }
                else
                {
                    return new CustomP(pParent, iType);
                }
            }
        }

        /// <summary>
        /// Читает тэг и длину объекта из файла, без смещения текущей позиции в файле.
        /// </summary>
        /// <param name="pFile">Файл для чтения.</param>
        /// <param name="iType">Возвращает тэг объекта.</param>
        /// <param name="iSize">Возвращает размер объекта.</param>
        /// <param name="iHeaderLength">Возвращает размер заголовка.</param>
        /// <returns>true, если заголовок успешно прочитан.</returns>
        public static bool ParseTypeAndSize(Stream pFile, out byte iType, out int iSize, out int iHeaderLength)
        {
            // The position is restored in finally on every path, including failure, so callers
            // read the header bytes again themselves.
            long iStartOffset = pFile.Position;

            iHeaderLength = 0;
            iType = 0;
            iSize = 0;

            try
            {
                int iTemp = 0;

                // Читаем тэг объекта
                iType = (byte)pFile.ReadByte();
                ++iHeaderLength;

                // Читаем длину последовательности
                iTemp = pFile.ReadByte();
                ++iHeaderLength;

                // Если вся длина не помещается в последний символ
                if ((iTemp & 0x80) == 0x80)
                {
                    // Длина записана в байт (-1), без учета длины самого байта.
                    iTemp -= 128;

                    // Размер неопределен
                    if (iTemp == 0) 
                        iSize = -1;
                    // Читаем мнгобайтный размер
                    else
                    {
                        long lSize = 0;
                        for (int i = 0; i < iTemp; i++)
                        {
                            byte iByte = (byte)pFile.ReadByte();
                            ++iHeaderLength;
                            lSize <<= sizeof(byte) * 8;
                            lSize += iByte;
                            // Checked inside the loop so the cast to int below can never wrap.
                            if (lSize > Int32.MaxValue)
                                return false;
                        }

                        // Размер не может превышать остаток данных в потоке
                        if (lSize > pFile.Length - pFile.Position)
                            return false;

                        iSize = (int)lSize;
                    }
                }
                // длинна записана в текущий байт
                else
                {
                    iSize = iTemp;

                    // Размер не может превышать остаток данных в потоке
                    if (iSize > pFile.Length - pFile.Position)
                        return false;
                }
            }
            catch
            {
                // Ошибка чтения
                return false;
            }
            finally
            {
                // Возвращаем позицию в файле
                pFile.Seek(iStartOffset, SeekOrigin.Begin);
            }

            // Прочитали успешно
            return true;
        }

        /// <summary>
        /// Строит заголовок объекта по его типу и размеру.
        /// </summary>
        /// <param name="iType">Тип объекта.</param>
        /// <param name="iSize">Размер объекта.</param>
        /// <param name="aHeader">Итоговый заголовок.</param>
        public void BuildTypeAndSize(byte iType, int iSize, out List<byte> aHeader)
        {
            aHeader = new List<byte>();
            aHeader.Add(iType);

            // Если у размера достаточно значащих бит для записи в один байт, пишем в один байт
            if (iSize < 128)
            {
                aHeader.Add((byte)iSize);
                return;
            }
            // Если у размера недостаточно значащих бит, расчитываем сколько байт нужно дополнительно выделить
            else
            {
                // Counts length bytes: 0xFF, 0xFFFF, ... until the mask covers iSize. Example: 300
                // needs 2 bytes, giving tag, 82, 01, 2C.
                int iAdditionalSize = 1;
                for (long i = 0xFF; i < iSize; i = (i << 8) | 0xFF)
                    ++iAdditionalSize;
                byte iTemp = (byte)(0x80 | iAdditionalSize);
                aHeader.Add(iTemp);

                int k = aHeader.Count;
                for (int i = 0; i < iAdditionalSize; i++)
                {
                    iTemp = (byte)(iSize & 0xFF);
                    // Inserting at the same index puts each higher byte in front of the lower
                    // ones, so the length comes out big-endian.
                    aHeader.Insert(k, iTemp);
                    iSize >>= sizeof(byte) * 8;
                }
            }
        }

        public int Save(Stream pFile)
        {
            // m_aRaw is rebuilt from the current values first, so edits made after Load are
            // written.
            OnChangeValue();
            pFile.Write(m_aRaw.ToArray(), 0, m_aRaw.Count);
            return m_aRaw.Count;
        }

        /// <summary>
        /// Формирует данные в формате XML тэгов и записывает в поток psFile.
        /// </summary>
        /// <param name="psFile">Поток-получатель данных.</param>
        /// <param name="skipData">Флаг, говорящий, что в XML-документе следует затереть данные.</param>
        public virtual void Print(System.IO.TextWriter psFile, bool skipData = false)
        {
            string sTemp;

            string sPrefix = "";
            for (int i = 0; i < m_iLevel; i++)
                sPrefix += "    ";

            // Constructed nodes print as <C> with their children between the tags, primitive nodes
            // as <P> with the value inline. O is the stream offset, T the runtime type, V the raw
            // length.
            if ((m_iType & 0x20) == 0x20)
            {
                sTemp = string.Format("{0}<C O=\"{1}\" T=\"{2}\" V=\"{3}\">\n",
                    /*0*/sPrefix,
                    /*1*/m_iOffset,
                    /*2*/this.GetType(),
                    /*3*/m_aRaw.Count);

                psFile.WriteLine(sTemp);
                psFile.Flush();

                sTemp = GetPrintableValue(skipData);
                psFile.WriteLine(sTemp);
                psFile.Flush();

                sTemp = string.Format("{0}</C>\n", sPrefix);
                psFile.WriteLine(sTemp);
                psFile.Flush();
            }
            else
            {
                sTemp = string.Format("{0}<P O=\"{1}\" T=\"{2}\" V=\"{3}\">{4}</P>\n",
                    /*0*/sPrefix,
                    /*1*/m_iOffset,
                    /*2*/this.GetType(),
                    /*3*/m_aRaw.Count,
                    /*4*/GetPrintableValue(skipData));
                psFile.WriteLine(sTemp);
                psFile.Flush();
            }
        }

        /// <summary>
        /// Ищет объект с данным двоичным ОИД.
        /// </summary>
        /// <param name="sOID">Двоичный ОИД</param>
        /// <returns>Текущий объект если он - ОИД, объект.FindByOID(sOID)</returns>
        public ObjectIdentifier FindByOID(string sOID)
        {
            // Depth-first, pre-order: the first match wins, and null is returned when the subtree
            // has none.
            ObjectIdentifier pResult;

            if (((pResult = this as ObjectIdentifier) != null)
            &&  (pResult.sValue == sOID))
            {
                return pResult;
            }
            else
            {
                foreach (Base pBase in m_aChilds)
                {
                    pResult = pBase.FindByOID(sOID);
                    if (pResult != null) 
                        return pResult;
                }
            }

            return null;
        }
    }
}
