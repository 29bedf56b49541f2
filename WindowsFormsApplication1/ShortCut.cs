using System;
using System.IO;
using System.Text;

namespace WindowsFormsApplication1
{
    //Ярлык Windows (.lnk) в формате MS-SHLLINK, записывается без COM
    static class ShortCut
    {
        const int HasLinkInfo = 0x02, HasName = 0x04, HasArguments = 0x20, IsUnicode = 0x80;//LinkFlags

        //Создает ярлык PathToLink на файл PathToFile с аргументами запуска и описанием (пустые не пишутся)
        public static void Create(string PathToFile, string PathToLink, string Arguments, string Description)
        {
            // IsUnicode makes every StringData string UTF-16, which is how WriteString writes
            // them.
            int flags = HasLinkInfo | IsUnicode;
            if (!string.IsNullOrEmpty(Description)) flags |= HasName;
            if (!string.IsNullOrEmpty(Arguments)) flags |= HasArguments;

            FileInfo target = new FileInfo(PathToFile);
            bool exists = target.Exists;

            // The BinaryWriter overload decides each field width: int 4 bytes, long 8, short 2.
            // The header is 4+16+4+4+3×8+4+4+4+2+2+4+4 = 76 = 0x4C bytes.
            using (BinaryWriter w = new BinaryWriter(File.Create(PathToLink)))
            {
                //ShellLinkHeader
                w.Write(0x4C);//HeaderSize
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());//LinkCLSID
                w.Write(flags);
                w.Write(exists ? (int)target.Attributes : 0);//FileAttributes
                w.Write(exists ? target.CreationTimeUtc.ToFileTimeUtc() : 0);//CreationTime
                w.Write(exists ? target.LastAccessTimeUtc.ToFileTimeUtc() : 0);//AccessTime
                w.Write(exists ? target.LastWriteTimeUtc.ToFileTimeUtc() : 0);//WriteTime
                // The literal 0 takes the type of the other branch, so FileSize stays a 4-byte
                // uint and the times stay 8-byte longs even when the file is missing.
                w.Write(exists ? (uint)target.Length : 0);//FileSize
                w.Write(0);//IconIndex
                w.Write(1);//ShowCommand: SW_SHOWNORMAL
                w.Write((short)0);//HotKey
                w.Write((short)0); w.Write(0); w.Write(0);//Reserved1-3

                //LinkInfo: VolumeID и LocalBasePath, путь еще и в Unicode (в пути кириллица)
                byte[] ansi = Encoding.Default.GetBytes(PathToFile + "\0");
                byte[] unicode = Encoding.Unicode.GetBytes(PathToFile + "\0");
                // The LinkInfo header is nine ints, 36 = 0x24 bytes, and a size of 0x24 marks the
                // Unicode offsets as present. VolumeID is four ints plus one zero label byte, 17 =
                // 0x11.
                const int headerSize = 0x24, volumeIdSize = 0x11;//VolumeID: 16 байт и пустая метка тома
                int basePath = headerSize + volumeIdSize;
                int suffix = basePath + ansi.Length;//CommonPathSuffix: пустая строка
                int basePathUnicode = suffix + 1;
                int suffixUnicode = basePathUnicode + unicode.Length;
                // Worked example for C:\a.txt at one byte per character: base path at 53, 9 ANSI
                // bytes, suffix at 62, Unicode path at 63 (18 bytes), Unicode suffix at 81, size
                // 83.
                w.Write(suffixUnicode + 2);//LinkInfoSize
                w.Write(headerSize);
                w.Write(1);//LinkInfoFlags: VolumeIDAndLocalBasePath
                w.Write(headerSize);//VolumeIDOffset
                w.Write(basePath);//LocalBasePathOffset
                w.Write(0);//CommonNetworkRelativeLinkOffset
                w.Write(suffix);//CommonPathSuffixOffset
                w.Write(basePathUnicode);//LocalBasePathOffsetUnicode
                w.Write(suffixUnicode);//CommonPathSuffixOffsetUnicode
                w.Write(volumeIdSize);
                w.Write(3);//DriveType: DRIVE_FIXED
                w.Write(0);//DriveSerialNumber
                w.Write(0x10);//VolumeLabelOffset
                w.Write((byte)0);//метка тома
                w.Write(ansi);
                // This is the empty ANSI CommonPathSuffix at offset suffix; the short zero below
                // is the empty Unicode one.
                w.Write((byte)0);
                w.Write(unicode);
                w.Write((short)0);

                //StringData
                if (!string.IsNullOrEmpty(Description)) WriteString(w, Description);//NAME_STRING
                // Arguments must follow the description, because StringData items have a fixed
                // order.
                if (!string.IsNullOrEmpty(Arguments)) WriteString(w, Arguments);//COMMAND_LINE_ARGUMENTS

                // Four zero bytes end ExtraData, which has no blocks here.
                w.Write(0);//TerminalBlock
            }
        }

        private static void WriteString(BinaryWriter w, string s)//Длина в символах и строка в Unicode без нуля в конце
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
