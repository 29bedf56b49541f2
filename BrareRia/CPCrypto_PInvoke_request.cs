/*
 * Builds a signed PKCS#10 certificate request for a key held on a PKCS#11 token, combining a
 * hand-built ASN.1 tree with pieces encoded by CryptoAPI's CryptEncodeObject. CreateCertRequest
 * lays out the version, subject and public key info, then takes the SHA-1 of the public key info
 * and passes it by pointer to _CreateCertRequestAttributes. That method encodes every extension
 * into one blob and picks the OID of the attribute that carries them. CreateCertRequest loads that
 * blob back into its tree, signs the encoded certificationRequestInfo on the token and saves the
 * whole tree. One MemoryManager owns every native buffer both methods allocate, so the pointers
 * they exchange are valid only inside CreateCertRequest's using block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        /// <summary>
        /// Создает запрос на сертификат и подписывает его закрытым ключом
        /// </summary>
        /// <param name="ContainerName">Имя контейнера</param>
        /// <param name="session">Сессия Pkcs11</param>
        /// <param name="ohPvt">Объект закрытого ключа</param>
        /// <param name="ohPub">Объект открытого ключа</param>
        /// <param name="DN">Имя субъекта</param>
        /// <param name="EKU">Расширенное использование ключа (OIDы, через запятую или точку с запятой)</param>
        /// <param name="KeySpec">Спецификатор ключевого обмена/подписи (AT_SIGNATURE/AT_KEYEXCHANGE)</param>
        /// <param name="KeyUsage">Использование ключа (битовая маска)</param>
        /// <param name="CALength">Максимальное количество подчиненных УЦ (отрицательное значение - без ограничения)</param>
        /// <param name="AltName">Альтернативное имя (DNS-имя)</param>
        /// <param name="Template">Шаблон</param>
        /// <param name="policy">Политики OID->уточнения(ЦП/Текст организации)</param>
        /// <param name="enrollment">Запрашиваемые поля сертификата</param>
        /// <param name="extraExtensions">Дополнительные расширения</param>
        /// <returns>Запрос на сертификат</returns>
        public byte[] CreateCertRequest(string ContainerName, ISession session, IObjectHandle ohPvt, IObjectHandle ohPub, string DN, string EKU, int KeySpec, int KeyUsage = 0, int CALength = 0, string AltName = null, string Template = null, Dictionary<string, Dictionary<string, string>> policy = null, Dictionary<string, string> enrollment = null, Dictionary<string, byte[]> extraExtensions = null)
        {
            // Every native allocation below comes from this manager, including those made inside
            // _CreateCertRequestAttributes. The manager is disposed when this block ends, so no
            // blob or pointer handed out here may be kept beyond it.
            using (MemoryManager memoryManager = new MemoryManager())
            {
                try
                {
                    // subjectBlobHash is declared outside the SHA-1 block so it outlives that
                    // block. Its pbData lives in memoryManager, not in the managed hash array.
                    CPCrypto_PInvoke.CRYPTOAPI_BLOB subjectBlobHash;
                    // The tree follows the PKCS#10 layout. top holds certificationRequestInfo,
                    // then signatureAlgorithm and signature, which are added near the end.
                    // certificationRequestInfo receives its children in the order version,
                    // subject, subjectPublicKeyInfo, attributes, and that child order is the order
                    // they are written.
                    ASN1.Types.Sequence top = new ASN1.Types.Sequence(null);
                    ASN1.Types.Sequence certificationRequestInfo = new ASN1.Types.Sequence(top);
                    top.m_aChilds.Add(certificationRequestInfo);
                    // The version is a one-byte INTEGER whose value is 0.
                    ASN1.Types.Integer version = new ASN1.Types.Integer(certificationRequestInfo)
                    {
                        m_aByteValue = new List<byte>()
                        {
                           (byte)0
                        }
                    };
                    version.OnChangeValue();
                    certificationRequestInfo.m_aChilds.Add(version);
                    // _ConvertSubjectToBlob turns the DN string into an encoded Name in native
                    // memory owned by memoryManager. The bytes are copied into a managed array so
                    // the ASN.1 loader can parse them into a real Sequence node, rather than
                    // storing them as opaque bytes.
                    CPCrypto_PInvoke.CRYPTOAPI_BLOB subjectBlob = _ConvertSubjectToBlob(memoryManager, DN);
                    byte[] raw = new byte[(int)subjectBlob.cbData];
                    Marshal.Copy(subjectBlob.pbData, raw, 0, (int)subjectBlob.cbData);
                    using (MemoryStream memoryStream1 = new MemoryStream(raw))
                    {
                        ASN1.Types.Sequence subject = new ASN1.Types.Sequence(certificationRequestInfo);
                        subject.Load(memoryStream1, true, int.MaxValue, int.MaxValue);
                        certificationRequestInfo.m_aChilds.Add(subject);
                    }
                    // subjectPublicKeyInfo is built as SEQUENCE { SEQUENCE { key algorithm OID,
                    // SEQUENCE { parameter set OID, hash OID } }, BIT STRING }. The two algorithm
                    // OIDs come from CurrentProvider. The parameter set OID is the fixed constant
                    // szOID_GostR3410_2001_CryptoPro_A_ParamSet.
                    ASN1.Types.Sequence subjectPublicKeyInfo = new ASN1.Types.Sequence(certificationRequestInfo);
                    certificationRequestInfo.m_aChilds.Add(subjectPublicKeyInfo);
                    ASN1.Types.Sequence subjectPublicKeyInfoData = new ASN1.Types.Sequence(subjectPublicKeyInfo);
                    subjectPublicKeyInfo.m_aChilds.Add(subjectPublicKeyInfoData);
                    ASN1.Types.ObjectIdentifier subjectPublicKeyInfoOID = new ASN1.Types.ObjectIdentifier(subjectPublicKeyInfoData);
                    subjectPublicKeyInfoData.m_aChilds.Add(subjectPublicKeyInfoOID);
                    subjectPublicKeyInfoOID.sValue = CPCrypto_PInvoke.CurrentProvider.KeyAlgs.FirstOrDefault<CPCrypto_PInvoke.CRYPT_OID_INFO>().pszOID;
                    ASN1.Types.Sequence subjectPublicKeyInfoOIDParams = new ASN1.Types.Sequence(subjectPublicKeyInfoData);
                    subjectPublicKeyInfoData.m_aChilds.Add(subjectPublicKeyInfoOIDParams);
                    ASN1.Types.ObjectIdentifier subjectPublicKeyInfoOIDParamKeyType = new ASN1.Types.ObjectIdentifier(subjectPublicKeyInfoOIDParams);
                    subjectPublicKeyInfoOIDParams.m_aChilds.Add(subjectPublicKeyInfoOIDParamKeyType);
                    subjectPublicKeyInfoOIDParamKeyType.sValue = szOID_GostR3410_2001_CryptoPro_A_ParamSet;
                    ASN1.Types.ObjectIdentifier subjectPublicKeyInfoOIDParamHashType = new ASN1.Types.ObjectIdentifier(subjectPublicKeyInfoOIDParams);
                    subjectPublicKeyInfoOIDParams.m_aChilds.Add(subjectPublicKeyInfoOIDParamHashType);
                    // The hash OID is the first entry of CurrentProvider.HashAlgs, and the key
                    // algorithm OID above is the first entry of KeyAlgs. The order of those
                    // provider lists therefore decides which algorithms the request declares.
                    subjectPublicKeyInfoOIDParamHashType.sValue = CPCrypto_PInvoke.CurrentProvider.HashAlgs.FirstOrDefault<CPCrypto_PInvoke.CRYPT_OID_INFO>().pszOID;
                    ASN1.Types.BitString subjectPublicKeyInfoBlobCryptoProLE = new ASN1.Types.BitString(subjectPublicKeyInfo);
                    subjectPublicKeyInfo.m_aChilds.Add(subjectPublicKeyInfoBlobCryptoProLE);
                    // The public key object's CKA_VALUE is read as raw bytes; index 0 is the
                    // single attribute requested.
                    raw = session.GetAttributeValue(ohPub, new List<CKA>()
                    {
                         CKA.CKA_VALUE
                    })[0].GetValueAsByteArray();
                    // The BIT STRING content is a 0 unused-bits byte, then an OCTET STRING header
                    // (tag 4 and one length byte), then the key value. For a 64-byte key this
                    // gives 00 04 40 followed by the 64 key bytes. The length is cast to byte, so
                    // this short-form header fits only key values under 128 bytes.
                    subjectPublicKeyInfoBlobCryptoProLE.m_aByteValue.Add((byte)0);
                    subjectPublicKeyInfoBlobCryptoProLE.m_aByteValue.Add((byte)4);
                    subjectPublicKeyInfoBlobCryptoProLE.m_aByteValue.Add((byte)raw.Length);
                    subjectPublicKeyInfoBlobCryptoProLE.m_aByteValue.AddRange(raw);
                    using (SHA1Managed sHA1Managed = new SHA1Managed())
                    {
                        // OnChangeValue runs before m_aRaw is read, the same order used before
                        // signing at the end. All children of subjectPublicKeyInfo are already in
                        // place here, and the identifier is computed from its bytes as they stand
                        // at this point.
                        subjectPublicKeyInfo.OnChangeValue();
                        byte[] hash = sHA1Managed.ComputeHash(subjectPublicKeyInfo.m_aRaw.ToArray());
                        subjectBlobHash = new CPCrypto_PInvoke.CRYPTOAPI_BLOB()
                        {
                            cbData = (uint)hash.Length,
                            pbData = memoryManager.AllocData(hash, 0, -1)
                        };
                    }
                    // ptrHash points to a native CRYPTOAPI_BLOB whose pbData holds the hash, not
                    // to the hash bytes themselves. That is the form CryptEncodeObject receives
                    // for the subject key identifier.
                    IntPtr ptrHash = memoryManager.AllocData(subjectBlobHash);
                    CPCrypto_PInvoke.CRYPT_ATTRIBUTE attrEKU;
                    CPCrypto_PInvoke.CRYPTOAPI_BLOB extensionsBlob;
                    // The request tree takes attrEKU.pszObjId from this call as the attribute OID
                    // and extensionsBlob as its encoded value. With KeyUsage 0, the callee also
                    // picks a default key usage from KeySpec.
                    _CreateCertRequestAttributes(memoryManager, ContainerName, ptrHash, EKU, KeySpec, KeyUsage, CALength, AltName, Template, policy, enrollment, extraExtensions, out attrEKU, out extensionsBlob);
                    // The attributes element holds a single attribute, built as SEQUENCE { OID,
                    // SET { extensions SEQUENCE } }. This makes the extensions the only attribute
                    // placed in the request tree.
                    ASN1.Types.CustomC requestAttributes = new ASN1.Types.CustomC(certificationRequestInfo, 160);
                    certificationRequestInfo.m_aChilds.Add(requestAttributes);
                    ASN1.Types.Sequence extensionRequest = new ASN1.Types.Sequence(requestAttributes);
                    requestAttributes.m_aChilds.Add(extensionRequest);
                    ASN1.Types.ObjectIdentifier extensionRequestOID = new ASN1.Types.ObjectIdentifier(extensionRequest);
                    extensionRequest.m_aChilds.Add(extensionRequestOID);
                    extensionRequestOID.sValue = attrEKU.pszObjId;
                    // The extensions blob is copied out of native memory and parsed the same way
                    // as the subject. The tree therefore holds it as a Sequence node whose bytes
                    // become part of the signed data.
                    raw = new byte[(int)extensionsBlob.cbData];
                    Marshal.Copy(extensionsBlob.pbData, raw, 0, (int)extensionsBlob.cbData);
                    ASN1.Types.Set extensionRequestValues = new ASN1.Types.Set(extensionRequest);
                    extensionRequest.m_aChilds.Add(extensionRequestValues);
                    ASN1.Types.Sequence extensionsSequence = new ASN1.Types.Sequence(extensionRequestValues);
                    // Load parses one element from the stream. The blob is a single SEQUENCE of
                    // extensions, which becomes the only member of the SET.
                    using (MemoryStream memoryStream2 = new MemoryStream(raw))
                    {
                        extensionsSequence.Load(memoryStream2, true, int.MaxValue, int.MaxValue);
                    }
                    extensionRequestValues.m_aChilds.Add(extensionsSequence);
                    // signatureAlgorithm is SEQUENCE { OID, NULL }, with the OID from the first
                    // entry of CurrentProvider.SignAlgs. This OID and the mechanism passed to
                    // session.Sign below are chosen independently, so changing one needs the
                    // matching change to the other.
                    ASN1.Types.Sequence signatureAlgorithm = new ASN1.Types.Sequence(top);
                    top.m_aChilds.Add(signatureAlgorithm);
                    ASN1.Types.ObjectIdentifier signatureAlgorithmOID = new ASN1.Types.ObjectIdentifier(signatureAlgorithm);
                    signatureAlgorithm.m_aChilds.Add(signatureAlgorithmOID);
                    // FirstOrDefault on an empty provider list returns a default struct whose OID
                    // is null. The same holds for the key and hash algorithm OIDs above.
                    signatureAlgorithmOID.sValue = CPCrypto_PInvoke.CurrentProvider.SignAlgs.FirstOrDefault<CPCrypto_PInvoke.CRYPT_OID_INFO>().pszOID;
                    signatureAlgorithm.m_aChilds.Add(new ASN1.Types.NULL(signatureAlgorithm));
                    // The signature BIT STRING is attached to top before signing; its bytes are
                    // filled only once the token returns the signature.
                    ASN1.Types.BitString signature = new ASN1.Types.BitString(top);
                    top.m_aChilds.Add(signature);
                    // The token receives the full encoded certificationRequestInfo, not a
                    // precomputed hash. OnChangeValue is called after the attributes were added,
                    // so everything under certificationRequestInfo must be final before this line.
                    certificationRequestInfo.OnChangeValue();
                    byte[] signatureValue = session.Sign(session.Factories.MechanismFactory.Create((CKM)0xD4321008 /* CKM_GOSTR3410_WITH_GOSTR3411_12_256, vendor range */), ohPvt, certificationRequestInfo.m_aRaw.ToArray());
                    // The leading 0 is the BIT STRING's unused-bits count, followed by the
                    // signature bytes exactly as the token returned them.
                    signature.m_aByteValue.Add((byte)0);
                    signature.m_aByteValue.AddRange(signatureValue);
                    using (MemoryStream requestStream = new MemoryStream())
                    {
                        // Save writes the three top-level children in order, and the bytes it
                        // writes are returned with no further wrapping here.
                        top.Save(requestStream);
                        return requestStream.ToArray();
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Расширения и атрибуты запроса на сертификат: атрибут с расширениями (attrEKU, его
        /// значение - extensionsBlob), сведения о клиенте, запрашиваемые поля, криптопровайдер и ОС.
        /// ptrHash - CRYPTOAPI_BLOB с идентификатором ключа субъекта. Вся память - из memoryManager.
        /// </summary>
        List<CPCrypto_PInvoke.CRYPT_ATTRIBUTE> _CreateCertRequestAttributes(MemoryManager memoryManager, string ContainerName, IntPtr ptrHash, string EKU, int KeySpec, int KeyUsage, int CALength, string AltName, string Template, Dictionary<string, Dictionary<string, string>> policy, Dictionary<string, string> enrollment, Dictionary<string, byte[]> extraExtensions, out CPCrypto_PInvoke.CRYPT_ATTRIBUTE attrEKU, out CPCrypto_PInvoke.CRYPTOAPI_BLOB extensionsBlob)
        {
            // A KeyUsage of 0 is replaced by a default chosen by KeySpec: 1 gives 232 and 2 gives
            // 192. Any other KeySpec keeps 0, and that 0 is still encoded as the key usage
            // extension below. A non-zero KeyUsage is used as given, whatever KeySpec is.
            if (KeyUsage == 0)
            {
                if (KeySpec == 1)
                {
                    KeyUsage = 232;
                }
                else
                {
                    if (KeySpec == 2)
                    {
                        KeyUsage = 192;
                    }
                }
            }
            // cryptoapiBlob is reused for each encoded element of the client info attribute
            // further down.
            CPCrypto_PInvoke.CRYPTOAPI_BLOB cryptoapiBlob;
            List<CPCrypto_PInvoke.CRYPT_ATTRIBUTE> attributes = new List<CPCrypto_PInvoke.CRYPT_ATTRIBUTE>();
            // attrEKU starts as the PKCS#9 extension request attribute with one value. Despite its
            // name, it carries every extension built in this method, not only extended key usage.
            attrEKU = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
            {
                pszObjId = "1.2.840.113549.1.9.14",
                cValue = (uint)1
            };
            // Extensions are collected in this order: basic constraints (CA case only), key usage,
            // extended key usage (when EKU lists any OID), subject key identifier, alternative
            // name, template, policies, then the caller's extraExtensions. The array encoded at
            // the end keeps this order.
            List<CPCrypto_PInvoke.CERT_EXTENSION> extensions = new List<CPCrypto_PInvoke.CERT_EXTENSION>();
            // When bit 4 is set in KeyUsage, a CA basic-constraints extension is added and
            // the wrapper attribute switches to the other OID. CreateCertRequest reads
            // attrEKU.pszObjId back, so the request tree uses whichever OID was chosen
            // here.
            if ((KeyUsage & CERT_KEY_CERT_SIGN_KEY_USAGE) != 0)
            {
                attrEKU = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
                {
                    pszObjId = "1.3.6.1.4.1.311.2.1.14",
                    cValue = (uint)1
                };
                // Basic constraints is marked critical, and in this branch fCA is always set.
                CPCrypto_PInvoke.CERT_EXTENSION extCPInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                {
                    fCritical = true,
                    pszObjId = "2.5.29.19"
                };
                CPCrypto_PInvoke.CERT_BASIC_CONSTRAINTS2_INFO basicConstraints = new CPCrypto_PInvoke.CERT_BASIC_CONSTRAINTS2_INFO()
                {
                    fCA = true
                };
                // A negative CALength leaves the path length out; zero or more sets it. With the
                // default CALength of 0 and the CA bit set, the request asks for a path length of
                // 0, so the CA may issue only end-entity certificates.
                if (CALength < 0)
                {
                    basicConstraints.fPathLenConstraint = false;
                    basicConstraints.dwPathLenConstraint = 0;
                }
                else
                {
                    basicConstraints.fPathLenConstraint = true;
                    basicConstraints.dwPathLenConstraint = (uint)CALength;
                }
                IntPtr ptrBasicConstraints = memoryManager.AllocData(basicConstraints);
                // CryptEncodeObject is called twice for every encoding in this method. The first
                // call passes a null buffer so it stores the needed size in cbData; the second
                // fills a buffer of that size and may lower cbData to the actual length.
                // Marshal.GetLastWin32Error is read right after a failed call, before anything
                // else can change it.
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_BASIC_CONSTRAINTS2, ptrBasicConstraints, IntPtr.Zero, ref extCPInfo.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The output buffer is sized by the first call and owned by memoryManager, like
                // every buffer passed to CryptEncodeObject here.
                extCPInfo.Value.pbData = memoryManager.Alloc(extCPInfo.Value.cbData, false);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_BASIC_CONSTRAINTS2, ptrBasicConstraints, extCPInfo.Value.pbData, ref extCPInfo.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extensions.Add(extCPInfo);
            }
            // The key usage extension is always added and marked critical, even when KeyUsage is
            // 0.
            CPCrypto_PInvoke.CERT_EXTENSION extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
            {
                fCritical = true,
                pszObjId = "2.5.29.15"
            };
            // The bit blob is 4 bytes written with Marshal.WriteInt32 in machine byte order, so on
            // little-endian platforms the low 8 bits land in the first byte. For example, KeyUsage
            // 192 gives C0 00 00 00. cUnusedBits stays 0.
            CPCrypto_PInvoke.CRYPT_BIT_BLOB keyUsage = new CPCrypto_PInvoke.CRYPT_BIT_BLOB()
            {
                cbData = (uint)4
            };
            keyUsage.pbData = memoryManager.Alloc(keyUsage.cbData, false);
            Marshal.WriteInt32(keyUsage.pbData, KeyUsage);
            IntPtr ptrKeyUsage = memoryManager.AllocData(keyUsage);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_KEY_USAGE, ptrKeyUsage, IntPtr.Zero, ref extInfo.Value.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            extInfo.Value.pbData = memoryManager.Alloc(extInfo.Value.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_KEY_USAGE, ptrKeyUsage, extInfo.Value.pbData, ref extInfo.Value.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            extensions.Add(extInfo);
            // EKU must not be null, because Split is called on it directly; the separators are
            // ';', ',', space and '|'. Splitting "A; B" yields "A", "" and "B". The loop below
            // drops the empty entry, leaving two usage OIDs.
            List<string> lEKU = new List<string>(EKU.Split(new string[] { ";", ",", " ", "|" }, StringSplitOptions.None));
            for (int i = 0; i < lEKU.Count; i++)
            {
                if (string.IsNullOrEmpty(lEKU[i].Trim()))
                {
                    // i-- makes the next pass look at the element that moved into slot i after the
                    // removal, so consecutive empty entries are all removed.
                    lEKU.RemoveAt(i--);
                }
            }
            // If no OIDs remain, for example when EKU is empty or holds only separators, no
            // extended key usage extension is added at all.
            if (lEKU.Count > 0)
            {
                extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                {
                    fCritical = false,
                    pszObjId = "2.5.29.37"
                };
                CPCrypto_PInvoke.CERT_EXTENSION extEKU = extInfo;
                // rgpszUsageIdentifier is a native array of pointers, one per OID, stepped by the
                // size of IntPtr. This layout matches both 32-bit and 64-bit processes.
                CPCrypto_PInvoke.CTL_USAGE usages = new CPCrypto_PInvoke.CTL_USAGE()
                {
                    cUsageIdentifier = (uint)lEKU.Count,
                    rgpszUsageIdentifier = memoryManager.Alloc(lEKU.Count * Marshal.SizeOf(typeof(IntPtr)), false)
                };
                for (int i = 0; i < lEKU.Count; i++)
                {
                    // Trim strips any remaining whitespace, such as tabs or newlines, which are
                    // not separators in the split above.
                    IntPtr ptrRole = memoryManager.AllocData(lEKU[i].Trim(), false);
                    Marshal.WriteIntPtr(usages.rgpszUsageIdentifier, i * Marshal.SizeOf(typeof(IntPtr)), ptrRole);
                }
                IntPtr ptrUsages = memoryManager.AllocData(usages);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_ENHANCED_KEY_USAGE, ptrUsages, IntPtr.Zero, ref extEKU.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extEKU.Value.pbData = memoryManager.Alloc(extEKU.Value.cbData, false);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_ENHANCED_KEY_USAGE, ptrUsages, extEKU.Value.pbData, ref extEKU.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extensions.Add(extEKU);
            }
            // The subject key identifier is not computed here. ptrHash already points at the blob
            // with the SHA-1 from CreateCertRequest, and the extension OID string itself serves as
            // the structure type passed to CryptEncodeObject.
            extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
            {
                fCritical = false,
                pszObjId = "2.5.29.14"
            };
            CPCrypto_PInvoke.CERT_EXTENSION extHash = extInfo;
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.14", ptrHash, IntPtr.Zero, ref extHash.Value.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            extHash.Value.pbData = memoryManager.Alloc(extHash.Value.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.14", ptrHash, extHash.Value.pbData, ref extHash.Value.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            extensions.Add(extHash);
            // A null or empty AltName skips this extension. Otherwise the whole string becomes
            // exactly one DNS-name entry, with no splitting.
            if (!string.IsNullOrEmpty(AltName))
            {
                extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                {
                    fCritical = false,
                    pszObjId = "2.5.29.17"
                };
                CPCrypto_PInvoke.CERT_EXTENSION extAlt = extInfo;
                // The entry and the CERT_ALT_NAME_INFO that refers to it are both placed in native
                // memory before encoding. rgAltEntry points to a one-element array, matching
                // cAltEntry 1.
                CPCrypto_PInvoke.CERT_ALT_NAME_ENTRY nameEntry = new CPCrypto_PInvoke.CERT_ALT_NAME_ENTRY()
                {
                    dwAltNameChoice = CERT_ALT_NAME_DNS_NAME
                };
                nameEntry.Value.pwszDNSName = memoryManager.AllocData(AltName, true);
                CPCrypto_PInvoke.CERT_ALT_NAME_INFO altName = new CPCrypto_PInvoke.CERT_ALT_NAME_INFO()
                {
                    cAltEntry = (uint)1,
                    rgAltEntry = memoryManager.AllocData(nameEntry)
                };
                IntPtr ptrAlt = memoryManager.AllocData(altName);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.17", ptrAlt, IntPtr.Zero, ref extAlt.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extAlt.Value.pbData = memoryManager.Alloc(extAlt.Value.cbData, false);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.17", ptrAlt, extAlt.Value.pbData, ref extAlt.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extensions.Add(extAlt);
            }
            if (!string.IsNullOrEmpty(Template))
            {
                // Template must be a dotted OID with at least two arcs, optionally followed by
                // "|major" or "|major.minor". "1.2.3|100.5" gives OID 1.2.3, major 100, minor 5
                // with fMinorVersion set. "1.2.3|7" gives major 7, minor 0 and fMinorVersion
                // false. A value such as a bare "7" throws ArgumentException.
                Match m = Regex.Match(Template, "^(?<OID>\\d+(\\.\\d+)+)(\\|(?<Major>\\d+)(\\.(?<Minor>\\d+))?)?$");
                if (!m.Success)
                {
                    throw new ArgumentException("Неверное значение параметра", "Template");
                }
                extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                {
                    fCritical = false,
                    pszObjId = "1.3.6.1.4.1.311.21.7"
                };
                CPCrypto_PInvoke.CERT_EXTENSION extCertificateTemplate = extInfo;
                CPCrypto_PInvoke.CERT_TEMPLATE_EXT template = new CPCrypto_PInvoke.CERT_TEMPLATE_EXT()
                {
                    pszObjId = memoryManager.AllocData(m.Groups["OID"].Value, false),
                    dwMajorVersion = (uint)0,
                    dwMinorVersion = (uint)0,
                    fMinorVersion = false
                };
                // The regex checks only for digits, so uint.Parse throws OverflowException for a
                // version above uint.MaxValue.
                if (m.Groups["Major"].Success)
                {
                    template.dwMajorVersion = uint.Parse(m.Groups["Major"].Value);
                }
                if (m.Groups["Minor"].Success)
                {
                    template.dwMinorVersion = uint.Parse(m.Groups["Minor"].Value);
                    template.fMinorVersion = true;
                }
                IntPtr ptrTemplate = memoryManager.AllocData(template);
                // The template struct is encoded with its own extension OID as the structure type,
                // like the other OID-typed encodings in this method.
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, extCertificateTemplate.pszObjId, ptrTemplate, IntPtr.Zero, ref extCertificateTemplate.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extCertificateTemplate.Value.pbData = memoryManager.Alloc(extCertificateTemplate.Value.cbData, false);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, extCertificateTemplate.pszObjId, ptrTemplate, extCertificateTemplate.Value.pbData, ref extCertificateTemplate.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extensions.Add(extCertificateTemplate);
            }
            // Each key of policy becomes one policy OID, and each inner pair becomes one
            // qualifier: the inner key is the qualifier OID and the value is its text. Entries
            // follow the dictionaries' enumeration order. A null or empty inner dictionary gives a
            // policy with zero qualifiers and a zero pointer. fCritical is left at its default, so
            // this extension is non-critical.
            if (policy != null && policy.Count > 0)
            {
                extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                {
                    pszObjId = "2.5.29.32"
                };
                CPCrypto_PInvoke.CERT_EXTENSION extPolicies = extInfo;
                CPCrypto_PInvoke.CERT_POLICIES_INFO policies = new CPCrypto_PInvoke.CERT_POLICIES_INFO()
                {
                    cPolicyInfo = (uint)policy.Count,
                    rgPolicyInfo = memoryManager.Alloc(policy.Count * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_POLICY_INFO)), false)
                };
                // i and j start at -1 and are incremented at the top of each pass, so they hold
                // the 0-based slot of the current entry in the native arrays.
                int i = -1;
                foreach (KeyValuePair<string, Dictionary<string, string>> l1 in policy)
                {
                    i++;
                    CPCrypto_PInvoke.CERT_POLICY_INFO policy1 = new CPCrypto_PInvoke.CERT_POLICY_INFO()
                    {
                        pszPolicyIdentifier = l1.Key,
                        cPolicyQualifier = (uint)(l1.Value == null ? 0 : l1.Value.Count),
                        rgPolicyQualifier = l1.Value == null || l1.Value.Count == 0 ? IntPtr.Zero : memoryManager.Alloc(l1.Value.Count * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_POLICY_QUALIFIER_INFO)), false)
                    };
                    int j = -1;
                    if (l1.Value != null)
                    {
                        foreach (KeyValuePair<string, string> l2 in l1.Value)
                        {
                            j++;
                            CPCrypto_PInvoke.CERT_POLICY_QUALIFIER_INFO policyQualifierInfo = new CPCrypto_PInvoke.CERT_POLICY_QUALIFIER_INFO()
                            {
                                pszPolicyQualifierId = l2.Key
                            };
                            // The qualifier text is passed as UTF-16 bytes and encoded on its own
                            // as a Unicode string, using X509_ASN_ENCODING where the other calls
                            // use _DefaultEncodingType. The encoded bytes become the qualifier
                            // value.
                            byte[] policyRawString = Encoding.Unicode.GetBytes(l2.Value);
                            CPCrypto_PInvoke.CERT_NAME_VALUE policyStringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
                            {
                                dwValueType = CERT_RDN_UNICODE_STRING
                            };
                            policyStringValue.Value.cbData = (uint)policyRawString.Length;
                            policyStringValue.Value.pbData = memoryManager.AllocData(policyRawString, 0, -1);
                            IntPtr ptrStringValue = memoryManager.AllocData(policyStringValue);
                            uint cbEncoded = 0;
                            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_UNICODE_ANY_STRING, ptrStringValue, IntPtr.Zero, ref cbEncoded))
                            {
                                throw new CPCrypto_PInvoke.CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            IntPtr pbEncoded = memoryManager.Alloc(cbEncoded, false);
                            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_UNICODE_ANY_STRING, ptrStringValue, pbEncoded, ref cbEncoded))
                            {
                                throw new CPCrypto_PInvoke.CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                            }
                            policyQualifierInfo.Qualifier.cbData = cbEncoded;
                            policyQualifierInfo.Qualifier.pbData = pbEncoded;
                            // Each qualifier goes into slot j of rgPolicyQualifier, one
                            // CERT_POLICY_QUALIFIER_INFO size after the previous one. The struct's
                            // encoded text stays in memoryManager, so its pointer remains valid
                            // until the final encoding.
                            Marshal.StructureToPtr(policyQualifierInfo, new IntPtr(policy1.rgPolicyQualifier.ToInt64() + j * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_POLICY_QUALIFIER_INFO))), false);
                        }
                    }
                    Marshal.StructureToPtr(policy1, new IntPtr(policies.rgPolicyInfo.ToInt64() + i * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_POLICY_INFO))), false);
                }
                IntPtr ptrPolicies = memoryManager.AllocData(policies);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.32", ptrPolicies, IntPtr.Zero, ref extPolicies.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extPolicies.Value.pbData = memoryManager.Alloc(extPolicies.Value.cbData, false);
                if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "2.5.29.32", ptrPolicies, extPolicies.Value.pbData, ref extPolicies.Value.cbData))
                {
                    throw new CPCrypto_PInvoke.CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
                }
                extensions.Add(extPolicies);
            }
            if (extraExtensions != null)
            {
                foreach (KeyValuePair<string, byte[]> l in extraExtensions)
                {
                    for (int i = 0; i < extensions.Count; i++)
                    {
                        if (extensions[i].pszObjId == l.Key)
                        {
                            extensions.RemoveAt(i--);
                        }
                    }
                    extInfo = new CPCrypto_PInvoke.CERT_EXTENSION()
                    {
                        fCritical = false,
                        pszObjId = l.Key
                    };
                    CPCrypto_PInvoke.CERT_EXTENSION ce = extInfo;
                    byte[] encodedExtension = l.Value;
                    // The bytes must already be the encoded extension value and are copied as
                    // given. A null value throws NotImplementedException, which aborts the whole
                    // request.
                    if (encodedExtension == null)
                    {
                        throw new NotImplementedException("Расширение не поддерживается: " + l.Key);
                    }
                    ce.Value.cbData = (uint)encodedExtension.Length;
                    ce.Value.pbData = memoryManager.AllocData(encodedExtension, 0, -1);
                    extensions.Add(ce);
                }
            }
            // The collected CERT_EXTENSION structs are copied into one contiguous native array,
            // slot i at i times the struct size, to form the CERT_EXTENSIONS list.
            CPCrypto_PInvoke.CERT_EXTENSIONS exts = new CPCrypto_PInvoke.CERT_EXTENSIONS()
            {
                cExtension = (uint)extensions.Count,
                rgExtension = memoryManager.Alloc(extensions.Count * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_EXTENSION)), false)
            };
            for (int i = 0; i < extensions.Count; i++)
            {
                Marshal.StructureToPtr(extensions[i], new IntPtr(exts.rgExtension.ToInt64() + i * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CERT_EXTENSION))), false);
            }
            IntPtr extBlobPtr = memoryManager.AllocData(exts);
            extensionsBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            // The OID string 1.3.6.1.4.1.311.2.1.14 is passed here as the structure type for
            // encoding the CERT_EXTENSIONS list. The output is the sequence of extensions that
            // CreateCertRequest parses into its tree, whichever OID attrEKU ended up with.
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "1.3.6.1.4.1.311.2.1.14", extBlobPtr, IntPtr.Zero, ref extensionsBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            extensionsBlob.pbData = memoryManager.Alloc(extensionsBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "1.3.6.1.4.1.311.2.1.14", extBlobPtr, extensionsBlob.pbData, ref extensionsBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // extensionsBlob is read again in CreateCertRequest, so it must remain allocated until
            // the tree is saved.
            attrEKU.rgValue = memoryManager.AllocData(extensionsBlob);
            attributes.Add(attrEKU);
            // The client info attribute has one value: a SEQUENCE of four already-encoded
            // elements, namely the integer 0, the computer name, the user name and a text
            // description. attrs1 is a CRYPT_ATTRIBUTES whose rgAttr is sized and filled as an
            // array of CRYPTOAPI_BLOB, one per element, and it is encoded with
            // X509_SEQUENCE_OF_ANY.
            CPCrypto_PInvoke.CRYPT_ATTRIBUTE attrClientInfo = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
            {
                pszObjId = "1.3.6.1.4.1.311.21.20"
            };
            CPCrypto_PInvoke.CRYPT_ATTRIBUTES attrs1 = new CPCrypto_PInvoke.CRYPT_ATTRIBUTES()
            {
                cAttr = (uint)4
            };
            attrs1.rgAttr = memoryManager.Alloc(((int)attrs1.cAttr * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB))), false);
            // The value 0 is encoded with X509_INTEGER and written to slot 0 of the array.
            IntPtr intPtr = memoryManager.AllocData(0);
            cryptoapiBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_INTEGER, intPtr, IntPtr.Zero, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            cryptoapiBlob.pbData = memoryManager.Alloc(cryptoapiBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_INTEGER, intPtr, cryptoapiBlob.pbData, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(cryptoapiBlob, new IntPtr(attrs1.rgAttr.ToInt64()), false);
            string compName;
            // The computer name is the DNS host name, with the domain appended when a domain is
            // set and the host name does not already end with it. Host H in domain D gives H.D.
            // Any exception from either lookup falls back to Environment.MachineName.
            try
            {
                string compDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                compName = Dns.GetHostName();
                if (!string.IsNullOrEmpty(compDomain) && !compName.EndsWith(compDomain))
                {
                    compName = compName + "." + compDomain;
                }
            }
            catch
            {
                compName = Environment.MachineName;
            }
            // The text is handed over as UTF-16 bytes from Encoding.Unicode.
            // X509_UNICODE_ANY_STRING then encodes it as the string type named by dwValueType,
            // here a UTF-8 string.
            byte[] rawString = Encoding.Unicode.GetBytes(compName);
            CPCrypto_PInvoke.CERT_NAME_VALUE stringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
            {
                dwValueType = CERT_RDN_UTF8_STRING
            };
            stringValue.Value.cbData = (uint)rawString.Length;
            stringValue.Value.pbData = memoryManager.AllocData(rawString, 0, -1);
            intPtr = memoryManager.AllocData(stringValue);
            cryptoapiBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, IntPtr.Zero, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            cryptoapiBlob.pbData = memoryManager.Alloc(cryptoapiBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, cryptoapiBlob.pbData, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // Slots are filled by index; the computer name goes to slot 1, one CRYPTOAPI_BLOB size
            // after the start.
            Marshal.StructureToPtr(cryptoapiBlob, new IntPtr(attrs1.rgAttr.ToInt64() + (int)Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB))), false);
            string compUser = Environment.UserName;
            if (!string.IsNullOrEmpty(Environment.UserDomainName))
            {
                compUser = Environment.UserDomainName + "\\" + compUser;
            }
            rawString = Encoding.Unicode.GetBytes(compUser);
            stringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
            {
                dwValueType = CERT_RDN_UTF8_STRING
            };
            stringValue.Value.cbData = (uint)rawString.Length;
            stringValue.Value.pbData = memoryManager.AllocData(rawString, 0, -1);
            intPtr = memoryManager.AllocData(stringValue);
            cryptoapiBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, IntPtr.Zero, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            cryptoapiBlob.pbData = memoryManager.Alloc(cryptoapiBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, cryptoapiBlob.pbData, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(cryptoapiBlob, new IntPtr(attrs1.rgAttr.ToInt64() + (int)(2 * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB)))), false);
            // The description combines this.Version, ContainerName and the current local time, so
            // its value differs on every call even with the same inputs. It fills slot 3.
            string GenInfo = "Приложение: " + this.Version + "\nИмя ключевого контейнера: " + ContainerName + "\nЛокальная дата: " + DateTimeOffset.Now.ToString();
            rawString = Encoding.Unicode.GetBytes(GenInfo);
            stringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
            {
                dwValueType = CERT_RDN_UTF8_STRING
            };
            stringValue.Value.cbData = (uint)rawString.Length;
            stringValue.Value.pbData = memoryManager.AllocData(rawString, 0, -1);
            intPtr = memoryManager.AllocData(stringValue);
            cryptoapiBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, IntPtr.Zero, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            cryptoapiBlob.pbData = memoryManager.Alloc(cryptoapiBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, intPtr, cryptoapiBlob.pbData, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(cryptoapiBlob, new IntPtr(attrs1.rgAttr.ToInt64() + (int)(3 * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB)))), false);
            // With all four slots set, attrs1 is encoded into one SEQUENCE, which becomes the
            // single value of attrClientInfo.
            intPtr = memoryManager.AllocData(attrs1);
            cryptoapiBlob = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_SEQUENCE_OF_ANY, intPtr, IntPtr.Zero, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            cryptoapiBlob.pbData = memoryManager.Alloc(cryptoapiBlob.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_SEQUENCE_OF_ANY, intPtr, cryptoapiBlob.pbData, ref cryptoapiBlob.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            attrClientInfo.cValue = (uint)1;
            attrClientInfo.rgValue = memoryManager.AllocData(cryptoapiBlob);
            attributes.Add(attrClientInfo);
            // Each enrollment pair becomes one value of a single attribute. Name and value are
            // allocated with AllocData(..., true), the form also used for the DNS name, and
            // encoded with the attribute's own OID as the structure type. With three pairs, cValue
            // is 3 and rgValue holds three encoded blobs. A null or empty dictionary adds no
            // attribute.
            if (enrollment != null && enrollment.Count > 0)
            {
                CPCrypto_PInvoke.CRYPT_ATTRIBUTE tmpl = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
                {
                    pszObjId = "1.3.6.1.4.1.311.13.2.1",
                    cValue = (uint)enrollment.Count
                };
                tmpl.rgValue = tmpl.cValue == 0 ? IntPtr.Zero : memoryManager.Alloc(enrollment.Count * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB)), false);
                int i = -1;
                foreach (KeyValuePair<string, string> l in enrollment)
                {
                    i++;
                    CPCrypto_PInvoke.CRYPT_ENROLLMENT_NAME_VALUE_PAIR pair = new CPCrypto_PInvoke.CRYPT_ENROLLMENT_NAME_VALUE_PAIR()
                    {
                        pwszName = memoryManager.AllocData(l.Key, true),
                        pwszValue = memoryManager.AllocData(l.Value, true)
                    };
                    IntPtr ptrPair = memoryManager.AllocData(pair);
                    CPCrypto_PInvoke.CRYPTOAPI_BLOB blobPair = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
                    if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "1.3.6.1.4.1.311.13.2.1", ptrPair, IntPtr.Zero, ref blobPair.cbData))
                    {
                        throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    blobPair.pbData = memoryManager.Alloc(blobPair.cbData, false);
                    if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, "1.3.6.1.4.1.311.13.2.1", ptrPair, blobPair.pbData, ref blobPair.cbData))
                    {
                        throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
                    }
                    Marshal.StructureToPtr(blobPair, new IntPtr(tmpl.rgValue.ToInt64() + i * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB))), false);
                }
                attributes.Add(tmpl);
            }
            // The provider attribute is one SEQUENCE of three encoded elements: KeySpec as an
            // integer, the text "<CryptoProviderName> v. <CryptoProviderVersion>" as a Unicode
            // string, and an empty bit string.
            CPCrypto_PInvoke.CRYPT_ATTRIBUTE attrProv = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
            {
                pszObjId = "1.3.6.1.4.1.311.13.2.2"
            };
            CPCrypto_PInvoke.CRYPT_ATTRIBUTES attrs2 = new CPCrypto_PInvoke.CRYPT_ATTRIBUTES()
            {
                cAttr = (uint)3
            };
            attrs2.rgAttr = memoryManager.Alloc(((int)attrs2.cAttr * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB))), false);
            // KeySpec is encoded exactly as passed in; the KeyUsage defaulting above does not
            // change it, so a value other than 1 or 2 is written as is.
            IntPtr ptrValue = memoryManager.AllocData(KeySpec);
            CPCrypto_PInvoke.CRYPTOAPI_BLOB blobValue = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_INTEGER, ptrValue, IntPtr.Zero, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            blobValue.pbData = memoryManager.Alloc(blobValue.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_INTEGER, ptrValue, blobValue.pbData, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(blobValue, new IntPtr(attrs2.rgAttr.ToInt64()), false);
            // CryptoProviderName and CurrentProvider.CryptoProviderVersion are read at call time,
            // and the text fills slot 1.
            string ptrValueString = CryptoProviderName + " v. " + CPCrypto_PInvoke.CurrentProvider.CryptoProviderVersion;
            rawString = Encoding.Unicode.GetBytes(ptrValueString);
            stringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
            {
                dwValueType = CERT_RDN_UNICODE_STRING
            };
            stringValue.Value.cbData = (uint)rawString.Length;
            stringValue.Value.pbData = memoryManager.AllocData(rawString, 0, -1);
            ptrValue = memoryManager.AllocData(stringValue);
            blobValue = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, ptrValue, IntPtr.Zero, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            blobValue.pbData = memoryManager.Alloc(blobValue.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, ptrValue, blobValue.pbData, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(blobValue, new IntPtr(attrs2.rgAttr.ToInt64() + (int)Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB))), false);
            // With zero bytes and zero unused bits, this encodes as an empty BIT STRING in slot 2.
            CPCrypto_PInvoke.CRYPT_BIT_BLOB blobBits = new CPCrypto_PInvoke.CRYPT_BIT_BLOB()
            {
                cbData = (uint)0,
                cUnusedBits = (uint)0,
                pbData = IntPtr.Zero
            };
            ptrValue = memoryManager.AllocData(blobBits);
            blobValue = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_BITS, ptrValue, IntPtr.Zero, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            blobValue.pbData = memoryManager.Alloc(blobValue.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_BITS, ptrValue, blobValue.pbData, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            Marshal.StructureToPtr(blobValue, new IntPtr(attrs2.rgAttr.ToInt64() + (int)(2 * Marshal.SizeOf(typeof(CPCrypto_PInvoke.CRYPTOAPI_BLOB)))), false);
            ptrValue = memoryManager.AllocData(attrs2);
            blobValue = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_SEQUENCE_OF_ANY, ptrValue, IntPtr.Zero, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            blobValue.pbData = memoryManager.Alloc(blobValue.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_SEQUENCE_OF_ANY, ptrValue, blobValue.pbData, ref blobValue.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            attrProv.cValue = (uint)1;
            attrProv.rgValue = memoryManager.AllocData(blobValue);
            attributes.Add(attrProv);
            CPCrypto_PInvoke.CRYPT_ATTRIBUTE attrOSVersion = new CPCrypto_PInvoke.CRYPT_ATTRIBUTE()
            {
                pszObjId = "1.3.6.1.4.1.311.13.2.3"
            };
            // The OS text is Environment.OSVersion followed by the process pointer width in bits.
            // IntPtr.Size 8 gives "x64" and 4 gives "x32", so a 32-bit process on a 64-bit system
            // reports x32.
            string OSVersion = string.Format("{0} x{1}", Environment.OSVersion.ToString(), IntPtr.Size * 8);
            rawString = Encoding.Unicode.GetBytes(OSVersion);
            stringValue = new CPCrypto_PInvoke.CERT_NAME_VALUE()
            {
                dwValueType = CERT_RDN_UNICODE_STRING
            };
            stringValue.Value.cbData = (uint)rawString.Length;
            stringValue.Value.pbData = memoryManager.AllocData(rawString, 0, -1);
            IntPtr ptrOSVersion = memoryManager.AllocData(stringValue);
            CPCrypto_PInvoke.CRYPTOAPI_BLOB blobOSVersion = new CPCrypto_PInvoke.CRYPTOAPI_BLOB();
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, ptrOSVersion, IntPtr.Zero, ref blobOSVersion.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            blobOSVersion.pbData = memoryManager.Alloc(blobOSVersion.cbData, false);
            if (!CPCrypto_PInvoke.NativeMethods.CryptEncodeObject(_DefaultEncodingType, X509_UNICODE_ANY_STRING, ptrOSVersion, blobOSVersion.pbData, ref blobOSVersion.cbData))
            {
                throw new CPCrypto_PInvoke.CryptoException("Ошибка при создании запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            // The attribute holds the single encoded string as its one value.
            attrOSVersion.cValue = (uint)1;
            attrOSVersion.rgValue = memoryManager.AllocData(blobOSVersion);
            attributes.Add(attrOSVersion);
            // The list is returned in this order: extensions attribute, client info, enrollment
            // pairs when given, provider, OS version. Every pointer inside it lives in
            // memoryManager and is valid only while the caller's manager is alive.
            return attributes;
        }
    }
}
