using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
# if _WINDOWS
using System.Security.Cryptography.Pkcs;
# endif

namespace BrareRia
{
	/// <summary>
	/// Класс для работы с криптопровайдером от ООО "КриптоПро"
	/// </summary>
	public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
	{
		#region Создание сертификата
		public byte[] CreateCertificate(byte[] bRequest, byte[] SerialNumber, DateTime dtNotBefore, DateTime dtNotAfter, byte[] SubjectUniqueId, Dictionary<string, object> Extensions, string SelfContainerName = null)
		{
			using (var mgr = new MemoryManager())
			{
				/////Sub CERT_INFO Structure///
				CERT_INFO IssuerInfo;
				if (string.IsNullOrEmpty(SelfContainerName))
				{
					if (this.cert == null)
						throw new CryptoException("Не выбран сертификат ключа подписи!");

					CERT_CONTEXT CC = (CERT_CONTEXT)Marshal.PtrToStructure(cert.Handle, typeof(CERT_CONTEXT));
					IssuerInfo = (CERT_INFO)Marshal.PtrToStructure(CC.pCertInfo, typeof(CERT_INFO));
				}
				else
				{
					IssuerInfo = new CERT_INFO();
				}

				IntPtr hProv = IntPtr.Zero;
				bool CallerFreeProv = true;
				uint KeySpec = 0;
				if (!string.IsNullOrEmpty(SelfContainerName))
				{
					uint Flags = 0;
					if (storeLocation == StoreLocation.LocalMachine)
						Flags |= CRYPT_MACHINE_KEYSET;
					if (!NativeMethods.CryptAcquireContext(out hProv, SelfContainerName, CryptoProviderName, CryptoProviderType, Flags))
					{
						throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
					}
				}
				else if (cert != null)
				{
					uint Flags = CRYPT_ACQUIRE_CACHE_FLAG | CRYPT_ACQUIRE_COMPARE_KEY_FLAG;
					if (Silent)
						Flags |= CRYPT_ACQUIRE_SILENT_FLAG;
					if (!NativeMethods.CryptAcquireCertificatePrivateKey(cert.Handle, Flags, IntPtr.Zero, ref hProv, ref KeySpec, ref CallerFreeProv))
					{
						throw new CryptoException("Не удалось получить закрытый ключ сертификата подписи!", new Win32Exception(Marshal.GetLastWin32Error()));
					}
					if (_ContPass != null)
					{
						IntPtr Pass = mgr.AllocData(_ContPass);
						try
						{
							if (!NativeMethods.CryptSetProvParam(hProv, PP_KEYEXCHANGE_PIN, Pass, 0))
							{
								throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
							}
							if (!NativeMethods.CryptSetProvParam(hProv, PP_SIGNATURE_PIN, Pass, 0))
							{
								throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
							}
						}
						finally
						{
							mgr.Free(Pass);
						}
					}
				}
				else
				{
					throw new CryptoException("Не выбран сертификат ключа подписи!");
				}

				///////EncodeObject to create Certificate///
				///Sub Receiving Encoded Structure Sizes///
				///Sub Certification Request Size///
				IntPtr RequestData = mgr.Alloc(bRequest.Length);
				Marshal.Copy(bRequest, 0, RequestData, bRequest.Length);
				uint RequestSize = 0;
				if (!NativeMethods.CryptDecodeObject(_DefaultEncodingType, X509_CERT_REQUEST_TO_BE_SIGNED, RequestData, (UInt32)bRequest.Length, 0, IntPtr.Zero, ref RequestSize))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
				}
				IntPtr Request = mgr.Alloc(RequestSize);
				if (!NativeMethods.CryptDecodeObject(_DefaultEncodingType, X509_CERT_REQUEST_TO_BE_SIGNED, RequestData, (UInt32)bRequest.Length, 0, Request, ref RequestSize))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
				}
				CERT_REQUEST_INFO RequestInfo = (CERT_REQUEST_INFO)Marshal.PtrToStructure(Request, typeof(CERT_REQUEST_INFO));
				var Exts = new List<CERT_EXTENSION>();
				CERT_EXTENSIONS CertExts = new CERT_EXTENSIONS();
				CRYPTOAPI_BLOB Blob = new CRYPTOAPI_BLOB();
				for (int i = 0; i < RequestInfo.cAttribute; i++)
				{
					CRYPT_ATTRIBUTE Attr = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(RequestInfo.rgAttribute.ToInt64() + i * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE))), typeof(CRYPT_ATTRIBUTE));
					if (Attr.pszObjId == _OID.szOID_RSA_certExtensions || Attr.pszObjId == _OID.szOID_CERT_EXTENSIONS)
					{
						Blob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(Attr.rgValue, typeof(CRYPTOAPI_BLOB));
						RequestSize = 0;
						if (!NativeMethods.CryptDecodeObject(_DefaultEncodingType, Attr.pszObjId, Blob.pbData, Blob.cbData, 0, IntPtr.Zero, ref RequestSize))
						{
							throw new CryptoException("Ошибка при открытии запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
						}
						IntPtr Extensions1 = mgr.Alloc(RequestSize);
						if (!NativeMethods.CryptDecodeObject(_DefaultEncodingType, Attr.pszObjId, Blob.pbData, Blob.cbData, 0, Extensions1, ref RequestSize))
						{
							throw new CryptoException("Ошибка при открытии запроса на сертификат", new Win32Exception(Marshal.GetLastWin32Error()));
						}
						CertExts = (CERT_EXTENSIONS)Marshal.PtrToStructure(Extensions1, typeof(CERT_EXTENSIONS));
						for (int j = 0; j < CertExts.cExtension; j++)
						{
							CERT_EXTENSION Ext = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(CertExts.rgExtension.ToInt64() + j * Marshal.SizeOf(typeof(CERT_EXTENSION))), typeof(CERT_EXTENSION));
							Exts.Add(Ext);
						}
					}
				}

				CERT_INFO CertInfo = new CERT_INFO()
				{
					dwVersion = (uint)CERT_V.V3,
				};

				if (SerialNumber != null)
				{
					CertInfo.SerialNumber.cbData = (UInt32)SerialNumber.Length;
					CertInfo.SerialNumber.pbData = mgr.AllocData(SerialNumber);
				}

				CertInfo.SignatureAlgorithm.pszObjId = SignAlgOID;
				if (!string.IsNullOrEmpty(SelfContainerName))
					CertInfo.Issuer = RequestInfo.Subject;
				else
					CertInfo.Issuer = IssuerInfo.Subject;

				CertInfo.NotBefore = ToFileTimeUtc(dtNotBefore);
				CertInfo.NotAfter = ToFileTimeUtc(dtNotAfter);

				CertInfo.Subject = RequestInfo.Subject;
				CertInfo.SubjectPublicKeyInfo = RequestInfo.SubjectPublicKeyInfo;

				if (!string.IsNullOrEmpty(SelfContainerName))
				{
					if (SubjectUniqueId != null)
					{
						CertInfo.IssuerUniqueId.cbData = (UInt32)SubjectUniqueId.Length;
						CertInfo.IssuerUniqueId.pbData = mgr.AllocData(SubjectUniqueId);
					}
				}
				else
				{
					CertInfo.IssuerUniqueId = IssuerInfo.SubjectUniqueId;
				}

				if (SubjectUniqueId != null)
				{
					CertInfo.SubjectUniqueId.cbData = (UInt32)SubjectUniqueId.Length;
					CertInfo.SubjectUniqueId.pbData = mgr.AllocData(SubjectUniqueId);
				}

				if (Extensions != null)
				{
					foreach (var Extension in Extensions)
					{
						for (int i = 0; i < Exts.Count; i++)
						{
							if (Exts[i].pszObjId == Extension.Key)
								Exts.RemoveAt(i--);
						}
						var Extension1 = new CERT_EXTENSION() { pszObjId = Extension.Key };
						if (Extension.Key == _OID.szOID_CRL_DIST_POINTS)
						{
							string[] Arr = Extension.Value as string[];
							if (Arr == null || Arr.Length == 0)
								throw new NotImplementedException("Неверный тип данных для расширения " + Extension.Key);
							var DPI = new CRL_DIST_POINTS_INFO()
							{
								cDistPoint = (uint)Arr.Length,
								rgDistPoint = mgr.Alloc(Arr.Length * Marshal.SizeOf(typeof(CRL_DIST_POINT)))
							};
							for (int i = 0; i < Arr.Length; i++)
							{
								var DP = new CRL_DIST_POINT();
								DP.DistPointName.dwDistPointNameChoice = (uint)CRL_DIST_POINT_CHOICE.FULL_NAME;
								var AE = new CERT_ALT_NAME_ENTRY();
								AE.dwAltNameChoice = unchecked((uint)CERT_ALT_NAME_CHOICE.URL_NAME);
								AE.Value.pwszURL = mgr.AllocData(Arr[i], true);

								DP.DistPointName.FullName.cAltEntry = 1;
								DP.DistPointName.FullName.rgAltEntry = mgr.AllocData(AE);
								Marshal.StructureToPtr(DP, new IntPtr(DPI.rgDistPoint.ToInt64() + i * Marshal.SizeOf(typeof(CRL_DIST_POINT))), false);
							}
							IntPtr DPIP = mgr.AllocData(DPI);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, DPIP, IntPtr.Zero, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
							Extension1.Value.pbData = mgr.Alloc(Extension1.Value.cbData);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, DPIP, Extension1.Value.pbData, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
						}
						else if (Extension.Key == _OID.szOID_AUTHORITY_INFO_ACCESS)
						{
							string[] Arr = Extension.Value as string[];
							if (Arr == null || Arr.Length == 0)
								throw new NotImplementedException("Неверный тип данных для расширения " + Extension.Key);
							var AIA = new CERT_AUTHORITY_INFO_ACCESS()
							{
								cAccDescr = (uint)Arr.Length,
								rgAccDescr = mgr.Alloc(Arr.Length * Marshal.SizeOf(typeof(CERT_ACCESS_DESCRIPTION)))
							};
							for (int i = 0; i < Arr.Length; i++)
							{
								var ACD = new CERT_ACCESS_DESCRIPTION() { pszAccessMethod = "1.3.6.1.5.5.7.48.2" };
								ACD.AccessLocation.dwAltNameChoice = unchecked((uint)CERT_ALT_NAME_CHOICE.URL_NAME);
								ACD.AccessLocation.Value.pwszURL = mgr.AllocData(Arr[i], true);
								Marshal.StructureToPtr(ACD, new IntPtr(AIA.rgAccDescr.ToInt64() + i * Marshal.SizeOf(typeof(CERT_ACCESS_DESCRIPTION))), false);
							}
							IntPtr AIAP = mgr.AllocData(AIA);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, AIAP, IntPtr.Zero, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
							Extension1.Value.pbData = mgr.Alloc(Extension1.Value.cbData);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, AIAP, Extension1.Value.pbData, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
						}
						else if (Extension.Key == _OID.szOID_CERT_POLICIES)
						{
							var Dict = Extension.Value as Dictionary<string, Dictionary<string, string>>;
							if (Dict == null || Dict.Count == 0)
								throw new NotImplementedException("Неверный тип данных для расширения " + Extension.Key);
							var CPI = new CERT_POLICIES_INFO()
							{
								cPolicyInfo = (uint)Dict.Count,
								rgPolicyInfo = mgr.Alloc(Dict.Count * Marshal.SizeOf(typeof(CERT_POLICY_INFO)))
							};
							int j = -1;
							foreach (var kP in Dict)
							{
								j++;
								var PI = new CERT_POLICY_INFO()
								{
									pszPolicyIdentifier = kP.Key,
									cPolicyQualifier = (uint)kP.Value.Count,
									rgPolicyQualifier = mgr.Alloc(kP.Value.Count * Marshal.SizeOf(typeof(CERT_POLICY_QUALIFIER_INFO)))
								};
								int i = -1;
								foreach (var kQ in kP.Value)
								{
									i++;
									var PQI = new CERT_POLICY_QUALIFIER_INFO() {pszPolicyQualifierId = kQ.Key};

									byte[] PQIQRaw = Encoding.Unicode.GetBytes(kQ.Value);
								
									var PQIQValue = new CERT_NAME_VALUE()
									{
										dwValueType = (uint)CERT_RDN_TYPE.CERT_RDN_UNICODE_STRING
									};
									PQIQValue.Value.cbData = (uint)PQIQRaw.Length;
									PQIQValue.Value.pbData = mgr.AllocData(PQIQRaw);

									var PQIQ = mgr.AllocData(PQIQValue);

									uint cbqdata = 0;
									if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_UNICODE_ANY_STRING, PQIQ, IntPtr.Zero, ref cbqdata))
									{
										throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
									}
									var qdata = mgr.Alloc(cbqdata);
									if (!NativeMethods.CryptEncodeObject(X509_ASN_ENCODING, X509_UNICODE_ANY_STRING, PQIQ, qdata, ref cbqdata))
									{
										throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
									}

									PQI.Qualifier.cbData = cbqdata;
									PQI.Qualifier.pbData = qdata;

									Marshal.StructureToPtr(PQI, new IntPtr(PI.rgPolicyQualifier.ToInt64() + i * Marshal.SizeOf(typeof(CERT_POLICY_QUALIFIER_INFO))), false);
								}
								Marshal.StructureToPtr(PI, new IntPtr(CPI.rgPolicyInfo.ToInt64() + j * Marshal.SizeOf(typeof(CERT_POLICY_INFO))), false);
							}
							IntPtr CPIP = mgr.AllocData(CPI);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, CPIP, IntPtr.Zero, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
							Extension1.Value.pbData = mgr.Alloc(Extension1.Value.cbData);
							if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Extension.Key, CPIP, Extension1.Value.pbData, ref Extension1.Value.cbData))
							{
								throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
							}
						}
						else
						{
							var EData = Extension.Value as byte[];
							if (EData == null)
							{
								throw new NotImplementedException("Расширение не поддерживается: " + Extension.Key);
							}
							Extension1.Value.cbData = (uint)EData.Length;
							Extension1.Value.pbData = mgr.AllocData(EData);
						}
						Exts.Add(Extension1);
					}
				}
				///////Sub Parent Certificate Information Extension///
				for (int i = 0; i < Exts.Count; i++)
				{
					if (Exts[i].pszObjId == _OID.szOID_AUTHORITY_KEY_IDENTIFIER2)
						Exts.RemoveAt(i--);
				}
				var CAKI2 = new CERT_AUTHORITY_KEY_ID2_INFO();
				if (string.IsNullOrEmpty(SelfContainerName))
					CAKI2.AuthorityCertSerialNumber = IssuerInfo.SerialNumber;
				var AE1 = new CERT_ALT_NAME_ENTRY();
				AE1.dwAltNameChoice = unchecked((uint)CERT_ALT_NAME_CHOICE.DIRECTORY_NAME);
				if (!string.IsNullOrEmpty(SelfContainerName))
				{
					AE1.Value.DirectoryName = RequestInfo.Subject;
				}
				else
				{
					AE1.Value.DirectoryName = IssuerInfo.Subject;
				}
				CAKI2.AuthorityCertIssuer.cAltEntry = 1;
				CAKI2.AuthorityCertIssuer.rgAltEntry = mgr.AllocData(AE1);

				if (!string.IsNullOrEmpty(SelfContainerName))
				{
					foreach (var Ext in Exts)
					{
						if (Ext.pszObjId == _OID.szOID_SUBJECT_KEY_IDENTIFIER)
						{
							CAKI2.KeyId = Ext.Value;
						}
					}
				}
				else
				{
					for (int i = 0; i < IssuerInfo.cExtension; i++)
					{
						CERT_EXTENSION Ext = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(IssuerInfo.rgExtension.ToInt64() + i * Marshal.SizeOf(typeof(CERT_EXTENSION))), typeof(CERT_EXTENSION));
						if (Ext.pszObjId == _OID.szOID_SUBJECT_KEY_IDENTIFIER)
						{
							CAKI2.KeyId = Ext.Value;
						}
					}
				}
				// The extension value is a DER OCTET STRING; its 2-byte header is dropped.
				if (CAKI2.KeyId.cbData > 2)
				{
					CAKI2.KeyId.cbData -= 2;
					CAKI2.KeyId.pbData = new IntPtr(CAKI2.KeyId.pbData.ToInt64() + 2);
				}
				IntPtr AKII2 = mgr.AllocData(CAKI2);
				var Ext1 = new CERT_EXTENSION() { pszObjId = _OID.szOID_AUTHORITY_KEY_IDENTIFIER2 };
				if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Ext1.pszObjId, AKII2, IntPtr.Zero, ref Ext1.Value.cbData))
				{
					throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
				}
				Ext1.Value.pbData = mgr.Alloc(Ext1.Value.cbData);
				if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType, Ext1.pszObjId, AKII2, Ext1.Value.pbData, ref Ext1.Value.cbData))
				{
					throw new CryptoException("Ошибка при преобразовании расширения", new Win32Exception(Marshal.GetLastWin32Error()));
				}
				Exts.Add(Ext1);

				CertInfo.cExtension = (uint)Exts.Count;
				CertInfo.rgExtension = mgr.Alloc(Exts.Count * Marshal.SizeOf(typeof(CERT_EXTENSION)));
				for (int i = 0; i < Exts.Count; i++)
				{
					Marshal.StructureToPtr(Exts[i], new IntPtr(CertInfo.rgExtension.ToInt64() + i * Marshal.SizeOf(typeof(CERT_EXTENSION))), false);
				}

				IntPtr CertInfoP = mgr.AllocData(CertInfo);

				/////Sub Signature Algorithm Identifier Structure///
				var SignatureAlg = new CRYPT_ALGORITHM_IDENTIFIER()
				{
					pszObjId = SignAlgOID,
				};

				if (!string.IsNullOrEmpty(SelfContainerName))
				{
					var SysTimeNotBefore = ToSystemTime(dtNotBefore.ToUniversalTime());
					var SysTimeNotAfter = ToSystemTime(dtNotAfter.ToUniversalTime());
					var KPI = FillKPIByContainer(hProv, SelfContainerName);
					var CertExtz = new CERT_EXTENSIONS()
					{
						cExtension = CertInfo.cExtension,
						rgExtension = CertInfo.rgExtension,
					};
					var Certr = NativeMethods.CertCreateSelfSignCertificate(hProv, ref CertInfo.Subject, 0, ref KPI, ref SignatureAlg, ref SysTimeNotBefore, ref SysTimeNotAfter, ref CertExtz);
					if (Certr == IntPtr.Zero)
					{
						throw new CryptoException("Ошибка при создании сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
					}
					var CertContext = (CERT_CONTEXT)Marshal.PtrToStructure(Certr, typeof(CERT_CONTEXT));
					byte[] CertRaw = new byte[CertContext.cbCertEncoded];
					for (int i = 0; i < CertContext.cbCertEncoded; i++)
					{
						CertRaw[i] = Marshal.ReadByte(CertContext.pbCertEncoded, i);
					}
					NativeMethods.CertFreeCertificateContext(Certr);
					NativeMethods.CryptReleaseContext(hProv, 0);
					return CertRaw;
				}
				else
				{
					IntPtr SignatureAlgP = mgr.AllocData(SignatureAlg);
					uint SignedCertSize = 0;
					// AT_KEYEXCHANGE or AT_SIGNATURE, as CryptAcquireCertificatePrivateKey gave it
					if (!NativeMethods.CryptSignAndEncodeCertificate(hProv, KeySpec, _DefaultEncodingType,
						X509_CERT_TO_BE_SIGNED, CertInfoP, SignatureAlgP, IntPtr.Zero, IntPtr.Zero, ref SignedCertSize))
					{
						throw new CryptoException("Ошибка при создании сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
					}

					IntPtr SignedCertificate = mgr.Alloc(SignedCertSize);
					if (!NativeMethods.CryptSignAndEncodeCertificate(hProv, KeySpec, _DefaultEncodingType, 
						X509_CERT_TO_BE_SIGNED, CertInfoP, SignatureAlgP, IntPtr.Zero, SignedCertificate, ref SignedCertSize))
					{
						throw new CryptoException("Ошибка при создании сертификата", new Win32Exception(Marshal.GetLastWin32Error()));
					}

					var CertRaw = new byte[SignedCertSize];
					for (int i = 0; i < SignedCertSize; i++)
					{
						CertRaw[i] = Marshal.ReadByte(SignedCertificate, i);
					}
					return CertRaw;//Certificat
				} }
		}

		CRYPTOAPI_BLOB _ConvertSubjectToBlob(MemoryManager mm,string DN)
		{
			var SubjectStrL = ParseSubjectLKVP(DN);
			var Name = new CERT_NAME_INFO();
			Name.cRDN = (uint)SubjectStrL.Count;
			Name.rgRDN = SubjectStrL.Count == 0 ? IntPtr.Zero : mm.Alloc(SubjectStrL.Count * Marshal.SizeOf(typeof(CERT_RDN)));
			for (int i = 0; i < SubjectStrL.Count; i++)
			{
				var RDN = new CERT_RDN();
				var s = new CERT_RDN_ATTR() { pszObjId = SubjectStrL[i].Key };
				Encoding fmt;
				switch (s.pszObjId)
				{
					case _OID.szOID_INN:
					case "1.2.643.100.4":
					case _OID.szOID_OGRN:
					case _OID.szOID_OGRNIP:
					case _OID.szOID_SNILS:
						s.dwValueType = (uint)CERT_RDN_TYPE.CERT_RDN_NUMERIC_STRING;
						fmt = Encoding.ASCII;
						break;
					case _OID.szOID_COUNTRY_NAME:
						s.dwValueType = (uint)CERT_RDN_TYPE.CERT_RDN_PRINTABLE_STRING;
						fmt = Encoding.ASCII;
						break;
					case szOID_RSA_emailAddr:
						s.dwValueType = (uint)CERT_RDN_TYPE.CERT_RDN_IA5_STRING;
						fmt = Encoding.ASCII;
						break;
					default:
						s.dwValueType = (uint)CERT_RDN_TYPE.CERT_RDN_UTF8_STRING;
						fmt = Encoding.Unicode;
						break;
				}
				byte[] val = fmt.GetBytes(SubjectStrL[i].Value);
				s.Value.cbData = (uint)val.Length;
				s.Value.pbData = mm.Alloc(val.Length);
				Marshal.Copy(val, 0, s.Value.pbData, (int)s.Value.cbData);

				RDN.cRDNAttr = 1;
				RDN.rgRDNAttr = mm.AllocData(s);
				Marshal.StructureToPtr(RDN, new IntPtr(Name.rgRDN.ToInt64() + i * Marshal.SizeOf(typeof(CERT_RDN))), false);
			}
			IntPtr Subjectz = mm.AllocData(Name);
			var SubjectBlob = new CRYPTOAPI_BLOB();
			if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType,
				X509_NAME, Subjectz, IntPtr.Zero, ref SubjectBlob.cbData))
			{
				throw new CryptoException("Ошибка при преобразовании имени", new Win32Exception(Marshal.GetLastWin32Error()));
			}
			SubjectBlob.pbData = mm.Alloc(SubjectBlob.cbData);
			if (!NativeMethods.CryptEncodeObject(_DefaultEncodingType,
				X509_NAME, Subjectz, SubjectBlob.pbData, ref SubjectBlob.cbData))
			{
				throw new CryptoException("Ошибка при преобразовании имени", new Win32Exception(Marshal.GetLastWin32Error()));
			}
			return SubjectBlob;
		}
		#endregion
	}
}
