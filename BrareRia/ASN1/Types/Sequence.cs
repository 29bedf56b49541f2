/*
 * Parses and rebuilds constructed elements (SEQUENCE, SET and unrecognized tags with bit 0x20) as
 * a tree of child objects. With bAutoConstruct, Load builds the children from the stream through
 * Base.NewClass. Without it, Load loads into the existing children in order, so a prepared tree
 * can be filled. Both paths append each child's m_aRaw to the parent's. OnChangeValue re-encodes
 * the children first and then wraps their bytes, and GetPrintableValue renders the children
 * recursively as nested elements.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ASN1.Types
{
    internal class Sequence : Types.Base
    {
        /// <summary>
        /// When true, OnChangeValue returns at once, skipping the children's re-encoding and
        /// leaving m_aRaw as it was last loaded or built.
        /// </summary>
        public bool Locked = false;

        public Sequence(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.Sequence;
            m_pParent = pParent;
        }

        public override void OnChangeValue()
        {
            if (Locked)
                return;

            List<byte> aHeader;
            int iTotalSize = 0;

            for (int i = 0; i < m_aChilds.Count; i++)
            {
                m_aChilds[i].OnChangeValue();
                iTotalSize += m_aChilds[i].m_aRaw.Count;
            }

            // An m_iTag of 0 selects indefinite-length form: the 0x80 length byte here, and two
            // zero end-of-contents bytes after the children. A null m_iTag compares unequal and
            // gets a definite length from the children's total; for example, three children of 5
            // bytes each give a length of 15.
            if (m_iTag==0)
            {
                aHeader = new List<byte>();
                aHeader.Add(m_iType);
                aHeader.Add(0x80);
            }
            else
            {
                this.BuildTypeAndSize(m_iType, iTotalSize, out aHeader);
            }            

            m_aRaw.Clear();
            m_aRaw.AddRange(aHeader);
            for (int i = 0; i < m_aChilds.Count; i++)
            {
                m_aRaw.AddRange(m_aChilds[i].m_aRaw);
            }
            if (m_iTag == 0)
            {
                m_aRaw.Add(0);
                m_aRaw.Add(0);
            }
        }

        /// <summary>
        /// Returns the bytes consumed or a negative code. The codes are -1 for a bad header, -2 for
        /// a wrong tag, -3 for a bad child header, -4 for a child that overruns, -5 for too few
        /// existing children and -6 for a null child. A child's own negative code is passed
        /// through.
        /// </summary>
        public override int Load(Stream pFile, bool bAutoConstruct, int MaxLevel = Int32.MaxValue, int MaxSize = Int32.MaxValue)
        {
            m_aRaw.Clear();

            if (bAutoConstruct)
                m_aChilds.Clear();

            m_iOffset = pFile.Position;

            byte iType;
            int iSize, iHeaderLength;

            if (!ParseTypeAndSize(pFile, out iType, out iSize, out iHeaderLength))
                return -1;

            if (iType != m_iType)
                return -2;

            byte[] aTempBuffer;

            // Вычитываем заголовок объекта и записываем в корень объекта
            aTempBuffer = new byte[iHeaderLength];
            pFile.Read(aTempBuffer, 0, aTempBuffer.Length);
            m_aRaw.AddRange(aTempBuffer);

            // Если размер не определен, расчитываем его, чтобы избежать выхода за допустимые пределы
            bool bSized = (iSize != -1);
            if (iSize < 0)
                iSize = (int)(pFile.Length - pFile.Position);

            int iActualSize = 0;
            Base pChild;
            int iChildIndex = 0;

            if (m_iLevel < MaxLevel)
            {
                while (iActualSize < iSize)
                {
                    int iTempLength;
                    if (bAutoConstruct)
                    {
                        // Вычитываем заголовок следующего объекта последовательности и проверяем его корректность
                        byte iTempType;
                        int iTempSize, iTempHeaderLength;

                        if (!ParseTypeAndSize(pFile, out iTempType, out iTempSize, out iTempHeaderLength))
                            return -3;
                        // An indefinite-length parent ends at a child header of 00 00. Those two
                        // bytes are added to m_aRaw and skipped explicitly, because
                        // ParseTypeAndSize restored the position. The return counts the header,
                        // the children and the marker.
                        if ((!bSized)
                            && (iTempType == 0)
                            && (iTempSize == 0)
                            && (iTempHeaderLength == 2))
                        {
                            m_aRaw.Add(0);
                            m_aRaw.Add(0);
                            pFile.Seek(2, SeekOrigin.Current);
                            return iActualSize + iTempHeaderLength + iHeaderLength;
                        }
                        // This rejects a child whose content would pass the parent's length. For
                        // example, with iSize 10 and 8 bytes already read, a child announcing 3
                        // content bytes gives -4.
                        if (iActualSize + iTempSize > iSize)
                            return -4;

                        // Создаем новый объект последовательности, константу идентификации и добавляем в список
                        pChild = Base.NewClass(this, iTempType);
                        m_aChilds.Add(pChild);

                    }
                    else
                    {
                        if (m_aChilds.Count <= iChildIndex)
                            return -5;

                        // Берем следующий объект последовательности, константу идентификации
                        pChild = m_aChilds[iChildIndex];
                    }
                    if (pChild == null)
                        return -6;

                    // Each child is one level deeper, which drives both the MaxLevel cut-off and
                    // the indentation when printing.
                    pChild.m_iLevel = m_iLevel + 1;
                    ++iChildIndex;

                    // Вычитываем объект последовательности
                    iTempLength = pChild.Load(pFile, bAutoConstruct, MaxLevel, MaxSize);
                    if (iTempLength < 0)
                        return iTempLength;
                    iActualSize += iTempLength;

                    m_aRaw.AddRange(pChild.m_aRaw);
                }
            }
            // Глубже MaxLevel содержимое не разбираем, но вычитываем целиком
            else
            {
                // At the MaxLevel depth the body is copied into m_aRaw unparsed; with
                // bAutoConstruct the child list was cleared above, so nothing prints inside this
                // element.
                aTempBuffer = new byte[iSize];
                pFile.Read(aTempBuffer, 0, aTempBuffer.Length);
                m_aRaw.AddRange(aTempBuffer);
            }

            return iSize + iHeaderLength;
        }

        /// <summary>
        /// Each child becomes a C element if its tag is constructed, wrapping its own children's
        /// text, or a P element with its value inline. O is the stream offset, T is the class name
        /// with the numeric tag, and V is the raw length. Indentation is four spaces per level.
        /// </summary>
        public override string GetPrintableValue(bool skipData)
        {
            string sResult = "";
            string sItemValue = "";

            for (int i = 0; i < m_aChilds.Count; i++)
            {
                Base pChild = m_aChilds[i];

                string sPrefix = "";
                for (int j = 0; j < pChild.m_iLevel; j++)
                    sPrefix += "    ";

                if ((pChild.m_iType & 0x20) == 0x20)
                {
                    sItemValue = string.Format("{0}<C O=\"{1}\" T=\"{2}\" V=\"{3}\">\n",
                    /*0*/sPrefix,
                    /*1*/pChild.m_iOffset,
                    /*2*/pChild.GetType() + " (" + pChild.m_iType.ToString() + ")",
                    /*3*/pChild.m_aRaw.Count);
                    sResult += sItemValue;

                    sItemValue = pChild.GetPrintableValue(skipData);
                    sResult += sItemValue;

                    sItemValue = string.Format("{0}</C>\n", sPrefix);
                    sResult += sItemValue;
                }
                else
                {
                    sItemValue = string.Format("{0}<P O=\"{1}\" T=\"{2}\" V=\"{3}\">{4}</P>\n",
                    /*0*/sPrefix,
                    /*1*/pChild.m_iOffset,
                    /*2*/pChild.GetType() + " (" + pChild.m_iType.ToString() + ")",
                    /*3*/pChild.m_aRaw.Count,
                    /*4*/pChild.GetPrintableValue(skipData));
                    sResult += sItemValue;
                }
            }

            return sResult;
        }
    }

    internal class Set : Sequence
    {
        public Set(Base pParent)
            : base(pParent)
        {
            m_iType = (byte)ASNType.Set;
            m_pParent = pParent;
        }
    }

    /// <summary>
    /// Lets constructed tags that Base.NewClass does not recognize still be parsed as a list of
    /// children.
    /// </summary>
    internal class CustomC : Sequence
    {
        public CustomC(Base pParent, byte iType)
            : base(pParent)
        {
            m_iType = iType;
            m_pParent = pParent;
        }
    }
}
