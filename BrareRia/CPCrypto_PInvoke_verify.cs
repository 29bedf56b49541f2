using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
#if !MONO
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate2;
#else
using X509Certificate = ASN1.X509.Certificate;

#endif
namespace BrareRia
{
	public partial class CPCrypto_PInvoke: CPCrypto_Base, ICPCrypto
	{
        System.Collections.Generic.List<SignInfo> _Check(System.IO.Stream file, System.IO.Stream sign, SignCheckMode CheckMode, bool Attached,
            LoadCertificate load = null)
        {

            if (load == null) // если не задали явно, берём значение из свойства
                load = m_load;

            var list = new System.Collections.Generic.List<SignInfo>();
            Trace.CorrelationManager.StartLogicalOperation("Проверка подписи");
            IntPtr handle = IntPtr.Zero;
            IntPtr hCertStore = IntPtr.Zero;
            try
            {
                SignInfo info;
                using (MemoryManager local = new MemoryManager())
                {
                    //---Перематываем потоки в начало---
                    try
                    {
                        if (file != null && file.CanSeek)
                            file.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    try
                    {
                        if (sign != null && sign.CanSeek)
                            sign.Seek(0, SeekOrigin.Begin);
                    }
                    catch { }
                    if (Attached && sign != null) 
                        sign.SetLength(0);
                    //-----Открываем сообщение и загружаем в него данные------
                    bool noContent = false;
                    if (Attached)
                    {
                        CMSG_STREAM_INFO sti = new CMSG_STREAM_INFO();
                        writeStream = sign;
                        sti.pfnStreamOutput = WriteStream;
                        sti.cbContent = CMSG_INDEFINITE_LENGTH;// Неопределённая длина файла
                        IntPtr ptrSti = local.AllocData((object)sti);
                        handle = NativeMethods.CryptMsgOpenToDecode(
                            MessageEncodingType.X509_ASNEncoding | MessageEncodingType.PKCS_7_ASNEncoding, //    MSG_ASN_ENCODING | X509_ASN_ENCODING,
                            0,
                            0,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            ptrSti
                            );
                        if (handle == IntPtr.Zero)
                            throw new CryptoException("Ошибка при проверке подписи", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

                        byte[] buf = new byte[1024 * 1024 * 1];
                        IntPtr ptr = local.Alloc(buf.Length, false);

                        int read;
                        do
                        {
                            read = file.Read(buf, 0, buf.Length);

                            Marshal.Copy(buf, 0, ptr, read);
                            if (!NativeMethods.CryptMsgUpdate(handle, ptr, (uint)read, read == 0))
                            {
                                int ret = Marshal.GetLastWin32Error();
                                Trace.WriteLine(string.Format("NativeMethods.CryptMsgUpdate: 0x{0:x8}", ret));
                                if (ret == -2146889727)
                                    break;
                                info = new SignInfo(false) { Valid = false };
                                var w = new System.ComponentModel.Win32Exception(ret);
                                info.SignErrorCode = w.NativeErrorCode;
                                info.Error = w.Message;
                                list.Add(info);
                                return list;
                            }
                        } while (read > 0);

                    }
                    else
                    {
                        handle = NativeMethods.CryptMsgOpenToDecode(
                            MessageEncodingType.X509_ASNEncoding | MessageEncodingType.PKCS_7_ASNEncoding, //    MSG_ASN_ENCODING | X509_ASN_ENCODING,
                            MessageTypeFlags.CMSG_DETACHED_FLAG,
                            0,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            IntPtr.Zero
                            );
                        if (handle == IntPtr.Zero)
                            throw new CryptoException("Ошибка при проверке подписи", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

                        var buf2 = new byte[sign.Length];
                        IntPtr ptr2 = local.Alloc(buf2.Length, false);

                        int read2 = sign.Read(buf2, 0, buf2.Length);

                        Marshal.Copy(buf2, 0, ptr2, read2);
                        if (!NativeMethods.CryptMsgUpdate(handle, ptr2, (uint)read2, true))
                        {
                            info = new SignInfo(false) { Valid = false };
                            var w2 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                            info.SignErrorCode = w2.NativeErrorCode;
                            if (w2.NativeErrorCode == -2146881269)
                                info.Error = "Структура подписи некорректна или повреждена. Требуется отсоединенная подпись в DER-кодировке, без преобразования в base64";
                            else info.Error = w2.Message;
                            list.Add(info);
                            return list;
                        }

                        byte[] data = GetContentHash(handle);
                        noContent = file == null && data == null;
                        if (file != null)
                        {
                            if (data != null)
                            {
                                using (var HashAlgo = new SHA256Managed())
                                {
                                    var fHash = HashAlgo.ComputeHash(file);
                                    if (!EqualArrays(data, fHash, false))
                                    {
                                        info = new SignInfo(false) { Valid = false, SignErrorCode = 4, Error = "Файл подписан прикрепленной подписью, и отличается от проверяемого файла" };
                                        list.Add(info);
                                        return list;
                                    }
                                }
                            }
                            else
                            {
                                byte[] buf = new byte[1024 * 1024 * 1];
                                IntPtr ptr = local.Alloc(buf.Length, false);

                                int read;
                                do
                                {
                                    read = file.Read(buf, 0, buf.Length);

                                    Marshal.Copy(buf, 0, ptr, read);
                                    if (!NativeMethods.CryptMsgUpdate(handle, ptr, (uint)read, read == 0))
                                    {
                                        info = new SignInfo(false) { Valid = false };
                                        var w2 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                                        info.SignErrorCode = w2.NativeErrorCode;
                                        info.Error = w2.Message;
                                        list.Add(info);
                                        return list;
                                    }
                                } while (read > 0);
                            }
                        }
                    }
                    uint iL = 4;
                    IntPtr ptr3 = local.Alloc(iL, false);
                    if (!NativeMethods.CryptMsgGetParam(handle, CMSG_TYPE_PARAM, 0, ptr3, ref iL))
                    {
                        info = new SignInfo(false) { Valid = false };
                        var w3 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        info.SignErrorCode = w3.NativeErrorCode;
                        info.Error = w3.Message;
                        list.Add(info);
                        return list;
                    }
                    int msgType = Marshal.ReadInt32(ptr3);
                    if (msgType != CMSG_SIGNED) // проверка на подписанность
                    {
                        info = new SignInfo(false) { Valid = false, SignErrorCode = 3, Error = "Файл не подписан" };
                        list.Add(info);
                        return list;    
                    }

                    iL = 4;
                    IntPtr ptrCrlCount = local.Alloc(iL, false);
                    if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CRL_COUNT_PARAM, 0, ptrCrlCount, ref iL))
                    {
                        info = new SignInfo(false) { Valid = false };
                        var w4 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        info.SignErrorCode = w4.NativeErrorCode;
                        info.Error = w4.Message;
                        list.Add(info);
                        return list;
                    }
                    var crlCount = Marshal.ReadInt32(ptrCrlCount);
                    var crls = new CRLInfo[crlCount];
                    for (int i = 0; i < crlCount ; i++)
                    {
                        iL = 0;
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CRL_PARAM, (uint)i, IntPtr.Zero, ref iL))
                            continue;
                        IntPtr ptrCrl = local.Alloc(iL, false);
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CRL_PARAM, (uint)i, ptrCrl, ref iL))
                            continue;
                        byte[] arrCrl = new byte[iL];
                        Marshal.Copy(ptrCrl, arrCrl, 0, (int)iL);
                        var crl = new CRLInfo(storeLocation, "", null);
                        using (MemoryStream ms = new MemoryStream(arrCrl))
                        {
                            crl.Load(ms, null);
                        }
                        crls[i] = crl;
                    }

                    iL = 4;
                    IntPtr ptrCertCount = local.Alloc(iL, false);
                    if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CERT_COUNT_PARAM, 0, ptrCertCount, ref iL))
                    {
                        info = new SignInfo(false) { Valid = false };
                        var w5 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        info.SignErrorCode = w5.NativeErrorCode;
                        info.Error = w5.Message;
                        list.Add(info);
                        return list;
                    }
                    var certCount = Marshal.ReadInt32(ptrCertCount);
                    var certs = new X509Certificate[certCount];
                    for (int i = 0; i < certCount; i++)
                    {
                        iL = 0;
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CERT_PARAM, (uint)i, IntPtr.Zero, ref iL))
                            continue;
                        IntPtr ptrCrt = local.Alloc(iL, false);
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CERT_PARAM, (uint)i, ptrCrt, ref iL))
                            continue;
                        byte[] arrCert = new byte[iL];
                        Marshal.Copy(ptrCrt, arrCert, 0, (int)iL);
                        certs[i] = new X509Certificate(arrCert);
                    }

                    hCertStore = NativeMethods.CertOpenStore(CERT_STORE_PROV_MSG, MessageEncodingType.X509_ASNEncoding | MessageEncodingType.PKCS_7_ASNEncoding, IntPtr.Zero, 0, handle);

                    iL = 4;
                    if (!NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_COUNT_PARAM, 0, ptr3, ref iL))
                    {
                        info = new SignInfo(false) { Valid = false };
                        var w6 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        info.SignErrorCode = w6.NativeErrorCode;
                        info.Error = w6.Message;
                        list.Add(info);
                        return list;
                    }

                    int signerCount = Marshal.ReadInt32(ptr3);
                    for (uint i = 0; i < signerCount; i++)
                    {
                        uint iL2 = 0;
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_CERT_INFO_PARAM, i, IntPtr.Zero, ref iL2))
                        {
                            throw new CryptoException("Ошибка при получении информации о подписантах", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                        }

                        IntPtr ptrCertInfo = local.Alloc((int)iL2, true);
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_CERT_INFO_PARAM, i, ptrCertInfo, ref iL2))
                        {
                            throw new CryptoException("Ошибка при получении информации о подписантах", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                        }

                        CERT_INFO certInfo = (CERT_INFO)Marshal.PtrToStructure(ptrCertInfo, typeof(CERT_INFO));

                        IntPtr ptrCert = NativeMethods.CertGetSubjectCertificateFromStore(hCertStore, MessageEncodingType.X509_ASNEncoding | MessageEncodingType.PKCS_7_ASNEncoding, ptrCertInfo);

                        if (ptrCert == IntPtr.Zero)//ищем сертификат подписанта в хранилище AddressBook
                        {
                            var addressBook = new X509Store(StoreName.AddressBook, storeLocation);
                            addressBook.Open(OpenFlags.ReadOnly);
                            ptrCert = NativeMethods.CertGetSubjectCertificateFromStore(addressBook.StoreHandle, MessageEncodingType.X509_ASNEncoding | MessageEncodingType.PKCS_7_ASNEncoding, ptrCertInfo);
                            addressBook.Close();
                        }


                        IntPtr pDigest = IntPtr.Zero;
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_ENCRYPTED_DIGEST, i, IntPtr.Zero, ref iL))
                        {
                            throw new CryptoException("Файл подписи поврежден", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        pDigest = local.Alloc((int)iL, false);
                        if (!NativeMethods.CryptMsgGetParam(handle, CMSG_ENCRYPTED_DIGEST, i, pDigest, ref iL))
                        {
                            throw new CryptoException("Файл подписи поврежден", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                        }
                        byte[] encryptedDigest = new byte[iL];
                        Marshal.Copy(pDigest, encryptedDigest, 0, encryptedDigest.Length);

                        string id = "";
                        foreach (byte b in encryptedDigest)
                            id += b.ToString("X2");

                        info = new SignInfo(false) { id = id, Present = true, CRLs = crls, Certs = certs };
                        bool certLoaded = true;
                        if (ptrCert == IntPtr.Zero)
                        {
                            try
                            {
                                var serialnumber = new byte[certInfo.SerialNumber.cbData];
                                Marshal.Copy(certInfo.SerialNumber.pbData, serialnumber, 0, (int)certInfo.SerialNumber.cbData);
                                string sid = "";
                                foreach (byte b in serialnumber)
                                    sid = b.ToString("X2") + sid;

                                serialnumber = null;
                                if (load != null)
                                {
                                    uint cbSize = 0;
                                    if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, certInfo.Issuer.pbData, certInfo.Issuer.cbData, 0, IntPtr.Zero, ref cbSize))
                                        throw new CryptoException("Ошибка при получении издателя сертификата", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

                                    IntPtr pNameInfo = local.Alloc((int)cbSize, false);
                                    if (!NativeMethods.CryptDecodeObject(X509_ASN_ENCODING, X509_NAME, certInfo.Issuer.pbData, certInfo.Issuer.cbData, 0, pNameInfo, ref cbSize))
                                        throw new CryptoException("Ошибка при получении издателя сертификата", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));

                                    CERT_NAME_INFO nameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(pNameInfo, typeof(CERT_NAME_INFO));

                                    string sIssuer = "";
                                    string dnOIDs;
                                    string dnTypeErrors;
                                    sIssuer = ConvertCertNameInfoToString(nameInfo, DateTime.Now, out dnOIDs, out dnTypeErrors);
                                    
                                    info.cert = load(sid, sIssuer);
                                    if (info.cert == null)
                                        throw new Exception("Не найден сертификат подписанта #" + sid);
                                }
                                else throw new Exception("Не найден сертификат подписанта #" + sid);
                            }
                            catch (Exception ex)
                            {
                                info.Valid = false;
                                info.Error = ex.Message;
                                certLoaded = false;
                            }
                        }
                        else
                        {
                            // the constructor duplicates the context; the found one is freed
                            info.cert = new X509Certificate(ptrCert);
                            NativeMethods.CertFreeCertificateContext(ptrCert);
                        }


                        // Отсоединённая подпись без данных не проверяется: подписант только описывается
                        if (certLoaded && !noContent)
                        {
                            //- здесь начинается специфичное для создания boolean - проверки
                            var vpa = new CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA()
                            {
                                cbSize = (uint)Marshal.SizeOf(typeof(CMSG_CTRL_VERIFY_SIGNATURE_EX_PARA)),
                                dwSignerType = CMSG_VERIFY_SIGNER_CERT,
                                hCryptProv = IntPtr.Zero,
                                pvSigner = info.cert.Handle,
                                dwSignerIndex = i
                            };
                            IntPtr verify_para = local.AllocData(vpa);
                            if (!NativeMethods.CryptMsgControl(handle, 0, CMSG_CTRL_VERIFY_SIGNATURE_EX, verify_para))
                            {
                                info.Valid = false;
                                var win32 = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                                info.SignErrorCode = win32.NativeErrorCode;
                                info.Error = win32.Message;
                            }
                            else info.Valid = true;
                        }

                        CRYPTOAPI_BLOB signerInfoBlob = new CRYPTOAPI_BLOB();

                        iL = 0;
                        // подписанные атрибуты
                        if (NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_AUTH_ATTR_PARAM, i, IntPtr.Zero, ref iL))
                        {
                            IntPtr pData = local.Alloc((int)iL, false);
                            if (NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_AUTH_ATTR_PARAM, i, pData, ref iL))
                            {
                                CRYPT_ATTRIBUTES attrs = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(pData, typeof(CRYPT_ATTRIBUTES));
                                info.AAttrs = _GetAttributes(handle, file, signerInfoBlob, i, attrs);
                            }
                        }

                        if (CheckMode == SignCheckMode.Full)
                        {
                            if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CMS_SIGNER_INFO_PARAM, i, IntPtr.Zero, ref signerInfoBlob.cbData))
                            {
                                throw new CryptoException("Ошибка при получении информации о подписи", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            signerInfoBlob.pbData = local.Alloc(signerInfoBlob.cbData, true);

                            if (!NativeMethods.CryptMsgGetParam(handle, CMSG_CMS_SIGNER_INFO_PARAM, i, signerInfoBlob.pbData, ref signerInfoBlob.cbData))
                            {
                                throw new CryptoException("Ошибка при получении информации о подписи", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                            }


                            // неподписанные атрибуты
                            iL = 0;
                            if (NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_UNAUTH_ATTR_PARAM, i, IntPtr.Zero, ref iL))
                            {
                                IntPtr pData = local.Alloc((int)iL, false);
                                if (NativeMethods.CryptMsgGetParam(handle, CMSG_SIGNER_UNAUTH_ATTR_PARAM, i, pData, ref iL))
                                {
                                    CRYPT_ATTRIBUTES attrs = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(pData, typeof(CRYPT_ATTRIBUTES));
                                    info.UAttrs = _GetAttributes(handle, file, signerInfoBlob, i, attrs);
                                }
                            }
                        }

                        list.Add(info);
                    }
                    return list;
                }
            }
            finally
            {
                //close handles
                if (hCertStore != IntPtr.Zero) NativeMethods.CertCloseStore(hCertStore, 0);
                if (handle != IntPtr.Zero) NativeMethods.CryptMsgClose(handle);
                Trace.CorrelationManager.StopLogicalOperation();
            }
        }

        public override System.Collections.Generic.List<SignInfo> Check(Stream file, Stream sign, SignCheckMode CheckMode, LoadCertificate load = null)
        {
            return _Check(file, sign, CheckMode, false, load);
        }
        public override System.Collections.Generic.List<SignInfo> CheckA(Stream filesign, SignCheckMode CheckMode, Stream data, Stream sign, LoadCertificate load = null)
        {
            System.Collections.Generic.List<SignInfo> o = _Check(filesign, data, CheckMode, true, load);


            if (sign != null)
            {
                ASN1.Types.Sequence signfile = new ASN1.Types.Sequence(null);
                filesign.Seek(0, SeekOrigin.Begin);
                signfile.Load(filesign, true, int.MaxValue, int.MaxValue);

                // удаление данных из файла ЭП
                // сначала проверка формата файла
                if (signfile.m_aChilds.Count < 2)
                    throw new CryptoException("Неверный формат файла (1)!");
                ASN1.Types.ObjectIdentifier objType = signfile.m_aChilds[0] as ASN1.Types.ObjectIdentifier;
                if (objType == null)
                    throw new CryptoException("Неверный формат файла (2)!");
                if (objType.sValue != szOID_RSA_signedData)
                    throw new CryptoException("Неверный формат файла (3)!");
                ASN1.Types.CustomC objCustom1 = signfile.m_aChilds[1] as ASN1.Types.CustomC;
                if (objCustom1 == null)
                    throw new CryptoException("Неверный формат файла (4)!");
                if (objCustom1.m_aChilds.Count == 0)
                    throw new CryptoException("Неверный формат файла (5)!");
                ASN1.Types.Sequence seqCustom = objCustom1.m_aChilds[0] as ASN1.Types.Sequence;
                if (seqCustom == null)
                    throw new CryptoException("Неверный формат файла (6)!");
                if (seqCustom.m_aChilds.Count < 3)
                    throw new CryptoException("Неверный формат файла (7)!");
                ASN1.Types.Sequence content = seqCustom.m_aChilds[2] as ASN1.Types.Sequence;
                if (content == null)
                    throw new CryptoException("Неверный формат файла (8)!");
                if (content.m_aChilds.Count < 2)
                    throw new CryptoException("Неверный формат файла (9)!");
                ASN1.Types.ObjectIdentifier objOID = content.m_aChilds[0] as ASN1.Types.ObjectIdentifier;
                if (objOID == null)
                    throw new CryptoException("Неверный формат файла (10)!");
                if (objOID.sValue != szOID_RSA_data)
                    throw new CryptoException("Неверный формат файла (11)!");
                ASN1.Types.CustomC objCustom2 = content.m_aChilds[1] as ASN1.Types.CustomC;
                if (objCustom2 == null)
                    throw new CryptoException("Неверный формат файла (12)!");

                //remove filedata
                content.m_aChilds.Remove(objCustom2);

                //save
                sign.SetLength(0);
                signfile.Save(sign);
            }
            return o;
        }



        public System.Collections.Generic.List<SignInfo> CheckXml(string SignedXmlContent, out string InnerXMLMessage)
        {
            InnerXMLMessage = null;
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            ns.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.1.1#");
            XmlDocument doc = new XmlDocument()
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            //HACK: Remove CRLF caused by incorrectly converting to xml 
            doc.LoadXml(SignedXmlContent.Replace("\r\n", "\n"));

            var list = new List<SignInfo>();
            XmlNodeList nodes = doc.SelectNodes("//ds:Signature", ns);
            for (int j = 0; j < nodes.Count; j++)
            {
                XmlNode node = nodes[j];
                XmlElement signedInfoElement = (XmlElement)node.SelectSingleNode("ds:SignedInfo", ns);
                XmlDocument signedInfo = new XmlDocument()
                {
                    PreserveWhitespace = true,
                    XmlResolver = null
                };

                SignInfo info = null;

                try
                {
                    System.Security.Cryptography.Xml.Transform transform;
                    string canonicalizationMethod = node.SelectSingleNode("ds:SignedInfo/ds:CanonicalizationMethod/@Algorithm", ns).InnerText;
                    switch (canonicalizationMethod)
                    {
                        case "http://www.w3.org/2001/10/xml-exc-c14n#":
                            transform = new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform();
                            break;
                        case "http://www.w3.org/TR/2001/REC-xml-c14n-20010315":
                            transform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                            break;
                        default:
                            throw new NotSupportedException("Неизвестный метод: " + canonicalizationMethod);
                    }

                    var cert = new X509Certificate2(Convert.FromBase64String(node.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns).InnerText));
                    var sign = Convert.FromBase64String(node.SelectSingleNode("ds:SignatureValue", ns).InnerText);
                    Array.Reverse(sign);

                    string signatureMethod = node.SelectSingleNode("ds:SignedInfo/ds:SignatureMethod/@Algorithm", ns).InnerText;

                    var attrs = GetPropagatedAttributes(signedInfoElement);

                    if (attrs != null)
                    {
                        foreach (XmlAttribute attr in attrs)
                        {
                            if (!signedInfoElement.HasAttribute(attr.Name))
                            {
                                XmlAttribute attrCopy = signedInfoElement.OwnerDocument.CreateAttribute(attr.Name);
                                attrCopy.Value = attr.Value;
                                signedInfoElement.SetAttributeNode(attrCopy);
                            }
                        }
                    }

                    signedInfo.LoadXml(signedInfoElement.OuterXml);
                    transform.LoadInput(signedInfo);
                    var crypto = new CPCrypto_PInvoke(KnownProviders.Auto, null);
                    crypto.SetSelfCertificate(cert, null, null);

                    byte[] hashresult;
                    using (var ms = transform.GetOutput() as MemoryStream)
                    {
                        hashresult = crypto.LowHash(ms, null);
                    }

                    info = crypto.LowCheck(hashresult, sign, cert);
                    if (info.Valid)
                    {
                        foreach (XmlElement reference in node.SelectNodes("ds:SignedInfo/ds:Reference", ns))
                        {
                            string URI = reference.SelectSingleNode("@URI", ns).InnerText;
                            var hash = Convert.FromBase64String(reference.SelectSingleNode("ds:DigestValue", ns).InnerText);
                            if (string.IsNullOrEmpty(URI)) //_ALL_ but not ENVELOPED
                            {
                                signedInfo.LoadXml(SignedXmlContent.Replace("\r\n", "\n"));
                            }
                            else
                            {
                                signedInfo.LoadXml(doc.SelectSingleNode("//*[@Id='" + URI.Substring(1) + "']", ns).OuterXml);
                            }
                            object obj2 = signedInfo;

                            foreach (XmlElement transformNode in reference.SelectNodes("ds:Transforms/ds:Transform", ns))
                            {
                                string att = transformNode.Attributes["Algorithm"].Value;
                                switch (att)
                                {
                                    case "http://www.w3.org/2000/09/xmldsig#enveloped-signature":
                                        signedInfo = (obj2 as XmlDocument);
                                        if (signedInfo == null)
                                        {
                                            continue;
                                        }
                                        foreach (XmlNode signature in signedInfo.SelectNodes("//ds:Signature", ns).Cast<XmlNode>().Skip<XmlNode>(j))
                                        {
                                            signature.ParentNode.RemoveChild(signature);
                                        }
                                        obj2 = signedInfo;
                                        break;
                                    case "http://www.w3.org/2001/10/xml-exc-c14n#":
                                        transform = new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform();
                                        transform.LoadInput(obj2);
                                        obj2 = transform.GetOutput();
                                        break;
                                    case "http://www.w3.org/TR/2001/REC-xml-c14n-20010315":
                                        transform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                                        transform.LoadInput(obj2);
                                        obj2 = transform.GetOutput();
                                        break;
                                    default:
                                        throw new NotSupportedException("Неизвестный метод: " + att);
                                }
                            }
                            // node-set result without a canonicalization transform is canonicalized by C14N
                            if (obj2 is XmlDocument)
                            {
                                transform = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
                                transform.LoadInput(obj2);
                                obj2 = transform.GetOutput();
                            }

                            InnerXMLMessage = System.Text.Encoding.UTF8.GetString((obj2 as System.IO.MemoryStream).ToArray());

                            var digest = crypto.LowHash(obj2 as MemoryStream, null);

                            if (!EqualArrays(hash, digest, false))
                            {
                                info.Valid = false;
                                info.SignErrorCode = -1;
                                info.Error = "Неверное значение хэша!";
                                break;
                            }

                        }
                    }

                    var qualifyingProperties = node.SelectSingleNode("ds:Object/xades:QualifyingProperties", ns) as XmlElement;
                    if (qualifyingProperties != null)
                    {
                        var signedProperties = qualifyingProperties.SelectSingleNode("xades:SignedProperties/xades:SignedSignatureProperties", ns) as XmlElement;
                        //Get SignedProperties
                        if (signedProperties != null)
                        {
                            var arrSignAttribute = new List<ISignAttribute>();

                            //Get Sign Date
                            XmlNode signDateNode = signedProperties.SelectSingleNode("xades:SigningTime", ns);
                            if (signDateNode != null)
                            {
                                arrSignAttribute.Add(new CPCrypto_PInvoke.SignDateAttribute(DateTimeOffset.Parse(signDateNode.InnerText).UtcDateTime));
                            }

                            info.AAttrs = arrSignAttribute.ToArray();
                        }
                        //Get UnsignedProperties
                        var unsignedProperties = qualifyingProperties.SelectSingleNode("xades:UnsignedProperties/xades:UnsignedSignatureProperties", ns) as XmlElement;
                        if (unsignedProperties != null)
                        {
                            var arrSignAttribute = new List<ISignAttribute>();

                            info.UAttrs = arrSignAttribute.ToArray();
                        }

                    }
                }
                catch (Exception ex)
                {
                    if (info == null)
                        info = new SignInfo(false);
                    info.Valid = false;
                    info.Error = ex.Message;
                }

                list.Add(info);
            }

            return list;
        }

        /// <summary>
        /// Получение из исходных атрибутов (и родительских элементов) для элемента SignedInfo для 
        /// последующего добавления их (в случае отсутствия) в signedInfoElement для проверки подписи. 
        /// </summary>
        private List<XmlAttribute> GetPropagatedAttributes(XmlElement elem)
        {
            if (elem == null)
                return null;

            List<XmlAttribute> list = new List<XmlAttribute>();

            XmlNode currentNode = elem;
            bool checkedForDefaultNS = true;

            while (currentNode != null)
            {
                XmlElement element = currentNode as XmlElement;

                if (element != null)
                {
                    // Add the namespace definition of the element itself if it is neither committed nor redundant.
                    if (!IsCommittedNamespace(element, element.Prefix, element.NamespaceURI) &&
                        !IsRedundantNamespace(element, element.Prefix, element.NamespaceURI))
                    {
                        string name = ((element.Prefix.Length > 0) ? "xmlns:" + element.Prefix : "xmlns");
                        XmlAttribute attr = elem.OwnerDocument.CreateAttribute(name);
                        attr.Value = element.NamespaceURI;
                        list.Add(attr);
                    }

                    if (element.HasAttributes)
                    {
                        foreach (XmlAttribute attribute in element.Attributes)
                        {
                            //Add the default namespace
                            if (checkedForDefaultNS && attribute.LocalName == "xmlns")
                            {
                                XmlAttribute attr = elem.OwnerDocument.CreateAttribute("xmlns");
                                attr.Value = attribute.Value;
                                list.Add(attr);
                                checkedForDefaultNS = false;
                            }
                            else if (attribute.Prefix == "xmlns" || attribute.Prefix == "xml")
                            {
                                // Add all the namespace declarations, leave it up to the c14n
                                list.Add(attribute);
                            }
                            else if (attribute.NamespaceURI.Length > 0)
                            {
                                //If the attribute node is qualified (has a prefix), then process the namespace decl for its owning prefix
                                if (!IsCommittedNamespace(element, attribute.Prefix, attribute.NamespaceURI) &&
                                    !IsRedundantNamespace(element, attribute.Prefix, attribute.NamespaceURI))
                                {
                                    string name = ((attribute.Prefix.Length > 0) ? "xmlns:" + attribute.Prefix : "xmlns");
                                    XmlAttribute attr = elem.OwnerDocument.CreateAttribute(name);
                                    attr.Value = attribute.NamespaceURI;
                                    list.Add(attr);
                                }
                            }
                        }
                    }
                }

                currentNode = currentNode.ParentNode;
            }
            return list;
        }

        private bool IsRedundantNamespace(XmlElement element, String prefix, String value)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            // The declaration is redundant when an ancestor already commits the same one.
            XmlElement ancestorElement = element.ParentNode as XmlElement;
            while (ancestorElement != null)
            {
                if (IsCommittedNamespace(ancestorElement, prefix, value))
                    return true;
                ancestorElement = ancestorElement.ParentNode as XmlElement;
            }
            return false;
        }

        private bool IsCommittedNamespace(XmlElement element, String prefix, String value)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            string name = ((prefix.Length > 0) ? "xmlns:" + prefix : "xmlns");

            return ((element.HasAttribute(name)) && (element.GetAttribute(name) == value));
        }
    }
}
