using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        // Defines

        public uint CryptoProviderType { get { return CurrentProvider?.CryptoProviderType ?? 0; } }
        public string CryptoProviderName{ get { return CurrentProvider?.CryptoProviderName; } }
        /// <summary>
        /// Hash and encryption IDs come from the first entry of the current provider's algorithm
        /// lists and are 0 when no provider is current; DecryptWithPassword uses both.
        /// </summary>
        public uint HashAlgID { get { return CurrentProvider?.HashAlgs.FirstOrDefault().Algid ?? 0; } }
        public uint EncryptAlgID { get { return CurrentProvider?.EncAlgs.FirstOrDefault().Algid ?? 0; } }
        public string SoftwareID { get { return _SoftwareID; } set { _SoftwareID = value; } }



        /// <summary>
        /// Passing group 0 to CryptEnumOIDInfo enumerates every OID group; each entry goes into the
        /// list for its dwGroupId, created the first time that group appears.
        /// </summary>
        public Dictionary<UInt32, List<Oid>> GetRegisteredOIDs()
        {
            Dictionary<UInt32, List<Oid>> oids = new Dictionary<uint, List<Oid>>();

            NativeMethods.CryptEnumOIDInfo(0, 0, IntPtr.Zero, (pInfo, pArgs) =>
            {
                CRYPT_OID_INFO oidInfo = (CRYPT_OID_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(pInfo, typeof(CRYPT_OID_INFO));

                if(!oids.ContainsKey(oidInfo.dwGroupId))
                    oids[oidInfo.dwGroupId] = new List<Oid>();

                oids[oidInfo.dwGroupId].Add(new Oid(oidInfo.pszOID, oidInfo.pwszName));

                // Returning true from the callback tells CryptEnumOIDInfo to go on to the next
                // entry.
                return true;
            });

            return oids;
        }

        public List<CryptOIDInfo> GetRegisteredOIDsEx(UInt32 groupId)
        {
            List<CryptOIDInfo> oids = new List<CryptOIDInfo>();

            // Only the given group is enumerated here; 0 would again mean all groups.
            NativeMethods.CryptEnumOIDInfo(groupId, 0, IntPtr.Zero, (pInfo, pArgs) =>
            {
                CRYPT_OID_INFO oidInfo = (CRYPT_OID_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(pInfo, typeof(CRYPT_OID_INFO));

                CryptOIDInfo o = new CryptOIDInfo()
                {
                    Algid = oidInfo.Algid,
                    dwGroupId = oidInfo.dwGroupId,
                    ExtraInfo = null,
                    pszOID = oidInfo.pszOID,
                    pwszCNGAlgid = oidInfo.pwszCNGAlgid,
                    pwszCNGExtraAlgid = oidInfo.pwszCNGExtraAlgid,
                    pwszName = oidInfo.pwszName,
                };

                // ExtraInfo points into native memory, so its bytes are copied into a managed
                // array while the callback runs; it stays null when cbData is 0.
                if (oidInfo.ExtraInfo.cbData > 0)
                {
                    o.ExtraInfo = new byte[oidInfo.ExtraInfo.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(oidInfo.ExtraInfo.pbData, o.ExtraInfo, 0, (int)oidInfo.ExtraInfo.cbData);
                }

                oids.Add(o);
                return true;
            });

            return oids;
        }

        public string GetCertSignature(X509Certificate2 cert)
        {
            ASN1.Types.Sequence s = new ASN1.Types.Sequence(null);
            using (System.IO.MemoryStream m = new System.IO.MemoryStream(cert.RawData))
            {
                s.Load(m, true, int.MaxValue, int.MaxValue);
            }

            // An X.509 certificate is a SEQUENCE of exactly three parts: the signed data, the
            // signature algorithm and the signature as a BIT STRING.
            if (s.m_aChilds.Count != 3)
                throw new CryptoException("Неверный формат файла (1)!");

            ASN1.Types.BitString b = s.m_aChilds[2] as ASN1.Types.BitString;
            if (b == null)
                throw new CryptoException("Неверный формат файла (2)!");

            string str = "";
            // Starting at index 1 skips the BIT STRING's leading unused-bits byte, and each byte
            // is prepended, so the hex comes out reversed: content bytes 00 AB CD give cdab.
            for (int i = 1; i < b.m_aByteValue.Count; i++)
            {
                str = b.m_aByteValue[i].ToString("x2") + str;
            }

            return str;
        }

        public bool GetKeyDates(X509Extension ext, out DateTime dtFrom, out DateTime dtTo)
        {
            dtFrom = DateTime.MinValue;
            dtTo = DateTime.MaxValue;
            try
            {
                if (ext.Oid.Value == "2.5.29.16") //Время действия закрытого ключа
                {
                    using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ext.RawData))
                    {
                        // The first raw byte is the ASN.1 tag, which picks the ASN1 type to load.
                        ASN1.Types.Base o = ASN1.Types.Base.NewClass(null, ext.RawData[0]);
                        o.Load(memoryStream, true, Int32.MaxValue, Int32.MaxValue);
                        // Only a SEQUENCE with both dates present is accepted, and each child's
                        // bytes are read as ASCII and must match yyyyMMddHHmmssZ exactly. Any
                        // other shape, or any exception while parsing, leaves MinValue and
                        // MaxValue and returns false.
                        if (o is ASN1.Types.Sequence && ((ASN1.Types.Sequence)o).m_aChilds.Count == 2)
                        {
                            dtFrom = DateTime.ParseExact(Encoding.ASCII.GetString(((ASN1.Types.Sequence)o).m_aChilds[0].m_aByteValue.ToArray()), "yyyyMMddHHmmssZ", null);
                            dtTo = DateTime.ParseExact(Encoding.ASCII.GetString(((ASN1.Types.Sequence)o).m_aChilds[1].m_aByteValue.ToArray()), "yyyyMMddHHmmssZ", null);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;

        }

        public string GetDNOID(string DNName)
        {
            // Names match case-insensitively; an unknown name is returned unchanged.
            foreach (KeyValuePair<string, string> k in dOIDConvert)
            {
                if (String.Compare(k.Key, DNName, true) == 0)
                    return k.Value;
            }
            return DNName;
        }

        public string GetDNName(string DNOID)
        {
            foreach (KeyValuePair<string, string> k in dOIDConvert)
            {
                // OIDs match exactly and the first table entry with that OID wins; an unknown OID
                // gets the OID. prefix, which ParseSubject strips again.
                if (k.Value == DNOID)
                    return k.Key;
            }
            return "OID." + DNOID;
        }

        public string GetOIDValue(X509Extension ext)
        {
            string sResult = "";
            try
            {
                // Each recognized OID's DER value is decoded by its first tag byte; when the value
                // is not of the expected type, sResult stays empty.
                switch (ext.Oid.Value)
                {
                    case "1.2.643.100.114": //Сведения о проверке участника
                        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ext.RawData))
                        {
                            ASN1.Types.Base o = ASN1.Types.Base.NewClass(null, ext.RawData[0]);
                            o.Load(memoryStream, true, Int32.MaxValue, Int32.MaxValue);
                            if (o is ASN1.Types.Integer)
                            {
                                // Values 0 to 3 map to fixed text; any other value is shown as its
                                // number.
                                switch (((ASN1.Types.Integer)o).iValue)
                                {
                                    case 0: sResult = "при личном присутствии";
                                        break;
                                    case 1: sResult = "по сертификату";
                                        break;
                                    case 2: sResult = "по электронному загранпаспорту";
                                        break;
                                    case 3: sResult = "через ЕБС";
                                        break;
                                    default:
                                        sResult = ((ASN1.Types.Integer)o).iValue.ToString();
                                        break;
                                }
                            }
                        }
                        break;
                    case "1.2.643.100.111":
                        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ext.RawData))
                        {
                            ASN1.Types.Base o = ASN1.Types.Base.NewClass(null, ext.RawData[0]);
                            o.Load(memoryStream, true, Int32.MaxValue, Int32.MaxValue);
                            if (o is ASN1.Types.OctetString)
                            {
                                sResult = "Средство электронной подписи: " + Encoding.UTF8.GetString(o.m_aByteValue.ToArray());
                            }
                        }
                        break;
                    case "1.2.643.100.112":
                        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(ext.RawData))
                        {
                            ASN1.Types.Base o = ASN1.Types.Base.NewClass(null, ext.RawData[0]);
                            o.Load(memoryStream, true, Int32.MaxValue, Int32.MaxValue);
                            if (o is ASN1.Types.Sequence)
                            {
                                // Children are read in the order 0, 2, 1, 3, so each tool line is
                                // followed by its conclusion line; with fewer than four children
                                // this throws and the catch takes over.
                                sResult = "Средство электронной подписи: " + Encoding.UTF8.GetString(o.m_aChilds[0].m_aByteValue.ToArray()) + "\n";
                                sResult += "Заключение на средство ЭП: " + Encoding.UTF8.GetString(o.m_aChilds[2].m_aByteValue.ToArray()) + "\n";
                                sResult += "Средство УЦ: " + Encoding.UTF8.GetString(o.m_aChilds[1].m_aByteValue.ToArray()) + "\n";
                                sResult += "Заключение на средство УЦ: " + Encoding.UTF8.GetString(o.m_aChilds[3].m_aByteValue.ToArray());
                            }
                        }
                        break;
                    case _OID.szOID_AUTHORITY_KEY_IDENTIFIER2:
                        // The single-line Format output is split onto new lines before two
                        // labelled parts; this only works when Format produces those Russian
                        // labels.
                        sResult = ext.Format(false).Replace(", Поставщик сертификата", ",\nПоставщик сертификата").Replace(", Серийный номер сертификата", ",\nСерийный номер сертификата");
                        break;
                    default:
                        // Any other extension uses the multi-line Format output.
                        sResult = ext.Format(true);
                        break;

                }

            }
            catch
            {
                // A decoding failure appends the multi-line Format text to whatever was built so
                // far; Trim then removes surrounding whitespace and line breaks.
                sResult += ext.Format(true);
            }
            return sResult.Trim();
        }
    }
}
