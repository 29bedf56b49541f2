/*
 * Parses DER certificate requests and certificates through CryptoAPI's CryptDecodeObject, and
 * binds a certificate to a key container by setting its key-provider property. ParseCertRequest
 * first strips an optional signed envelope, then decodes the outer signed content, the inner
 * request info, the subject name and every request attribute into a ParsedCertRequest.
 * ParseCertificate pulls only the key, algorithm and subject name from a certificate. Each decode
 * uses the same two-call pattern: a call with a null buffer returns the size, then a second call
 * fills a buffer from a MemoryManager. The decoded structures point into those buffers, so every
 * read has to finish before the MemoryManager is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Linq;
using System.Diagnostics;

namespace BrareRia
{
	public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
	{
        /// <summary>
        /// Returns signature results from CheckA plus the fields of the request, which may be bare
        /// or wrapped. Any failed decode throws CryptoException carrying the Win32 error. Attribute
        /// values are copied out into managed arrays and strings, so the result stays valid after
        /// the native buffers are freed.
        /// </summary>
        public ParsedCertRequest ParseCertRequest(byte[] bRequest)
		{
			ParsedCertRequest res = new ParsedCertRequest();
            byte[] pkcs7Raw;
            // CheckA reports the signatures and hands back the content it unwrapped from the
            // envelope in pkcs7Raw.
            res.Signatures = CheckA(bRequest, SignCheckMode.Base, out pkcs7Raw);
            // No unwrapped content means the input was not an envelope: the request itself is
            // parsed and no signature results are reported.
            if (pkcs7Raw == null || !pkcs7Raw.Any())
            {
                pkcs7Raw = bRequest;
                res.Signatures = null;
            }
            res.RawRequest = pkcs7Raw;
            // Every Alloc and AllocData below belongs to m, so native pointers taken from decoded
            // structures are only valid inside this block.
            using (MemoryManager m = new MemoryManager())
			{
				IntPtr ipRequest = m.AllocData(pkcs7Raw);

				//читаем CertSignedContent. Открываем разобранную в Asn.1 в виде последовательности структуру
				UInt32 DecodedDataLen = 0;
				// First pass: a null output buffer makes CryptDecodeObject write only the required
				// size into DecodedDataLen.
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT, ipRequest, (UInt32)pkcs7Raw.Length, 0, (IntPtr)0, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				// Second pass: the buffer gets exactly the reported size, and the same call now
				// decodes into it.
				IntPtr ipDecoded = m.Alloc(DecodedDataLen, false);
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT, ipRequest, (UInt32)pkcs7Raw.Length, 0, ipDecoded, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				// The signed wrapper holds three parts: the to-be-signed bytes, the signature
				// algorithm and the signature. The last two are read at the end of the method.
				CERT_SIGNED_CONTENT_INFO CertSignedContent = (CERT_SIGNED_CONTENT_INFO)Marshal.PtrToStructure(ipDecoded, typeof(CERT_SIGNED_CONTENT_INFO));

				//читаем ToBeSigned. Открываем разобранную в Asn.1 в виде последовательности структуру
				DecodedDataLen = 0;
				// The to-be-signed bytes are decoded a second time, this time as the request body.
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT_REQUEST_TO_BE_SIGNED, CertSignedContent.ToBeSigned.pbData, CertSignedContent.ToBeSigned.cbData, 0, (IntPtr)0, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				// ipDecoded is reassigned rather than freed, so CertSignedContent keeps pointing
				// into the first buffer, which is still owned by m.
				ipDecoded = m.Alloc(DecodedDataLen, false);
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT_REQUEST_TO_BE_SIGNED, CertSignedContent.ToBeSigned.pbData, CertSignedContent.ToBeSigned.cbData, 0, ipDecoded, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				CERT_REQUEST_INFO CertRequestInfo = (CERT_REQUEST_INFO)Marshal.PtrToStructure(ipDecoded, typeof(CERT_REQUEST_INFO));

				// dwVersion is stored zero-based, so an encoded 0 is reported as version 1.
				res.Version = CertRequestInfo.dwVersion + 1;

				//Открыли запрос, собираем структуру
				res.PubKeyAlg = GetOid(CertRequestInfo.SubjectPublicKeyInfo.Algorithm.pszObjId);

				//чтение параметров алгоритма
				if (CertRequestInfo.SubjectPublicKeyInfo.Algorithm.Parameters.cbData > 0)
				{
					//Разбираем по asn1
					byte[] parameters = new byte[CertRequestInfo.SubjectPublicKeyInfo.Algorithm.Parameters.cbData];
					// Raw algorithm parameters are copied out of native memory before
					// ParseAlgParameters reads them, because the native buffer is freed when m is
					// disposed.
					Marshal.Copy(CertRequestInfo.SubjectPublicKeyInfo.Algorithm.Parameters.pbData, parameters, 0, parameters.Length);
					res.PubKeyAlgParams = ParseAlgParameters(parameters);
				}

				//теперь ключ
				res.PubKey = new byte[CertRequestInfo.SubjectPublicKeyInfo.PublicKey.cbData];
				// The key bytes are copied as stored in the bit string, with no further decoding.
				Marshal.Copy(CertRequestInfo.SubjectPublicKeyInfo.PublicKey.pbData, res.PubKey, 0, (int)CertRequestInfo.SubjectPublicKeyInfo.PublicKey.cbData);

				//Получить имя субъекта
				DecodedDataLen = 0;
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_NAME, CertRequestInfo.Subject.pbData, CertRequestInfo.Subject.cbData, 0, (IntPtr)0, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				IntPtr ipSubject = m.Alloc(DecodedDataLen, false);
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_NAME, CertRequestInfo.Subject.pbData, CertRequestInfo.Subject.cbData, 0, ipSubject, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				// The subject is decoded twice: first to its DER form inside the request, then
				// here to a CERT_NAME_INFO, which ConvertCertNameInfoToString turns into text.
				CERT_NAME_INFO NameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(ipSubject, typeof(CERT_NAME_INFO));

				string dnOIDs, dnTypeErrors;
				// A request has no validity date, so the current time is passed where
				// ParseCertificate passes the certificate's NotBefore. The OID list output is
				// discarded here.
				res.Subject = ConvertCertNameInfoToString(NameInfo, DateTime.Now, out dnOIDs, out dnTypeErrors);

				//получаем атрибуты
				List<CertRequestAttribute> attributes = new List<CertRequestAttribute>();

				// rgAttribute is a native array of CRYPT_ATTRIBUTE, so element i is at base + i *
				// struct size. For example, with a 24-byte struct, element 2 is at base + 48.
				for (int i = 0; i < CertRequestInfo.cAttribute; i++)
				{
					CRYPT_ATTRIBUTE attribute = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(new IntPtr(CertRequestInfo.rgAttribute.ToInt64() + i * Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE))), typeof(CRYPT_ATTRIBUTE));

					string oid = attribute.pszObjId;

					// Extension attributes fill CertificateExtensions and are left out of
					// RequestAttributes. Every other attribute is added to the list.
					switch (oid)
					{
						case _OID.szOID_RSA_certExtensions:
						case _OID.szOID_CERT_EXTENSIONS:
							// Only the first value of the extensions attribute is read. The
							// attribute OID itself is passed as the decode type, and both OIDs
							// accepted here decode to a CERT_EXTENSIONS.
							CRYPTOAPI_BLOB Extensions = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attribute.rgValue, typeof(CRYPTOAPI_BLOB));

							DecodedDataLen = 0;
							if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, attribute.pszObjId, Extensions.pbData, Extensions.cbData, 0, (IntPtr)0, ref DecodedDataLen))
							{
								throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
							}
							IntPtr pExtensions = m.Alloc(DecodedDataLen, false);
							if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, attribute.pszObjId, Extensions.pbData, Extensions.cbData, 0, pExtensions, ref DecodedDataLen))
							{
								throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
							}

							CERT_EXTENSIONS CertExtensions = (CERT_EXTENSIONS)Marshal.PtrToStructure(pExtensions, typeof(CERT_EXTENSIONS));
							// The array is allocated fresh for each extensions attribute, so if a
							// request carries both OIDs, the extensions decoded last are the ones
							// kept.
							res.CertificateExtensions = new X509Extension[(int)CertExtensions.cExtension];

							for (int x = 0; x < CertExtensions.cExtension; x++)
							{
								CERT_EXTENSION CertExtension = (CERT_EXTENSION)Marshal.PtrToStructure(new IntPtr(CertExtensions.rgExtension.ToInt64() + x * Marshal.SizeOf(typeof(CERT_EXTENSION))), typeof(CERT_EXTENSION));

								byte[] raw = new byte[CertExtension.Value.cbData];
								Marshal.Copy(CertExtension.Value.pbData, raw, 0, (int)CertExtension.Value.cbData);

								// The typed .NET extension classes are built from an
								// AsnEncodedData that pairs the extension OID with its raw DER
								// value.
								AsnEncodedData ed = new System.Security.Cryptography.AsnEncodedData(CertExtension.pszObjId, raw);
								X509Extension e;

								switch (CertExtension.pszObjId)
								{
									case szOID_KEY_USAGE:
                                        e = new X509KeyUsageExtension(ed, CertExtension.fCritical);
                                        break;
									case szOID_ENHANCED_KEY_USAGE:
                                        e = new X509EnhancedKeyUsageExtension(ed, CertExtension.fCritical);
                                        break;
									// This OID is matched as a literal and given the
									// basic-constraints wrapper.
									case "2.5.29.19":
                                        e = new X509BasicConstraintsExtension(ed, CertExtension.fCritical);
                                        break;
									case szOID_SUBJECT_KEY_IDENTIFIER:
                                        e = new X509SubjectKeyIdentifierExtension(ed, CertExtension.fCritical);
                                        break;
									default:
                                        // Unrecognised OIDs keep their raw bytes in the generic
                                        // X509Extension, so no extension is dropped.
                                        e = new X509Extension(CertExtension.pszObjId, raw, CertExtension.fCritical);
                                        break;
								}

								res.CertificateExtensions[x] = e;
							}
							break;

						default:
							// The attribute is added to the list before it is filled in. Cases
							// that break out early still leave it in the list, with Id and Value
							// set but PrintableValue unset.
							CertRequestAttribute CurAttribute = new CertRequestAttribute();

							attributes.Add(CurAttribute);

							CurAttribute.Id = GetOid(attribute.pszObjId);

							// Only the first value blob's raw DER bytes go into Value. The
							// enrollment-pair case below is the only one that walks all of cValue.
							CRYPTOAPI_BLOB CurAttributeBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(attribute.rgValue, typeof(CRYPTOAPI_BLOB));

							CurAttribute.Value = new byte[CurAttributeBlob.cbData];

							Marshal.Copy(CurAttributeBlob.pbData, CurAttribute.Value, 0, (int)(CurAttributeBlob.cbData));



							switch (oid)
							{
								// This attribute's value is decoded as a sequence of DER items,
								// each item left as an undecoded blob in rgAttr.
								case "1.3.6.1.4.1.311.13.2.2":
									DecodedDataLen = 0;
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_SEQUENCE_OF_ANY, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, (IntPtr)0, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									IntPtr ipCsp = m.Alloc(DecodedDataLen, false);
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_SEQUENCE_OF_ANY, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, ipCsp, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									CRYPT_ATTRIBUTES csp = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(ipCsp, typeof(CRYPT_ATTRIBUTES));

									// Exactly three items are required. With any other count, the
									// attribute keeps its raw Value and gets no PrintableValue.
									if (csp.cAttr != 3)
									{
										break;
									}

									// Item 0 is decoded as an integer and item 1 as a string. Item
									// 2 is read from the array but not decoded.
									for (int j = 0; j < csp.cAttr; j++)
									{
										CRYPTOAPI_BLOB val = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(csp.rgAttr.ToInt64() + j * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));
										CRYPTOAPI_BLOB val_decoded = new CRYPTOAPI_BLOB();

										switch (j)
										{
											case 0:
												// The ref size goes straight into
												// val_decoded.cbData, so the same field holds the
												// needed size and then the written size.
												if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_INTEGER, val.pbData, val.cbData, 0, (IntPtr)0, ref val_decoded.cbData))
												{
													throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
												}

												val_decoded.pbData = m.Alloc(val_decoded.cbData, false);
												if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_INTEGER, val.pbData, val.cbData, 0, val_decoded.pbData, ref val_decoded.cbData))
												{
													throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
												}

												// The decoded integer is read as a 32-bit value from
												// the start of its buffer.
												CurAttribute.PrintableValue = string.Format("KeySpec = {0}", Marshal.ReadInt32(val_decoded.pbData));
												break;
											case 1:
												if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, val.pbData, val.cbData, 0, (IntPtr)0, ref val_decoded.cbData))
												{
													throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
												}

												val_decoded.pbData = m.Alloc(val_decoded.cbData, false);
												if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, val.pbData, val.cbData, 0, val_decoded.pbData, ref val_decoded.cbData))
												{
													throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
												}

												CERT_NAME_VALUE name_val = (CERT_NAME_VALUE)Marshal.PtrToStructure(val_decoded.pbData, typeof(CERT_NAME_VALUE));
												// The text is appended with +=, which depends on
												// case 0 having set PrintableValue first. The loop's
												// fixed order guarantees this.
												CurAttribute.PrintableValue += "\nКриптопровайдер = " + name_val.ToString();

												break;
											default:
												break;
										}
									}

									break;

								case "1.3.6.1.4.1.311.13.2.3":
									DecodedDataLen = 0;
									// This attribute holds a single string, decoded as any Unicode
									// string into a CERT_NAME_VALUE.
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, (IntPtr)0, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									IntPtr ipOsVersion = m.Alloc(DecodedDataLen, false);
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, ipOsVersion, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									CERT_NAME_VALUE osVersion = (CERT_NAME_VALUE)Marshal.PtrToStructure(ipOsVersion, typeof(CERT_NAME_VALUE));

									// The text shown for this attribute comes from
									// CERT_NAME_VALUE.ToString.
									CurAttribute.PrintableValue = osVersion.ToString();

									break;

								case "1.3.6.1.4.1.311.21.20":
									DecodedDataLen = 0;
									// This attribute is decoded as a sequence that must contain
									// four items.
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_SEQUENCE_OF_ANY, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, (IntPtr)0, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									IntPtr ipCID = m.Alloc(DecodedDataLen, false);
									if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_SEQUENCE_OF_ANY, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, ipCID, ref DecodedDataLen))
									{
										throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
									}

									CRYPT_ATTRIBUTES CID = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(ipCID, typeof(CRYPT_ATTRIBUTES));

									// If the count is not exactly four, the attribute gets no
									// PrintableValue and UserInfo stays as it was.
									if (CID.cAttr != 4)
									{
										break;
									}


									// UserInfo is created only after the count check, so a
									// malformed attribute leaves the earlier value in place.
									res.UserInfo = new CertRequestUserInfo();

									for (int j = 0; j < 4; j++)
									{
										CRYPTOAPI_BLOB CIDItem = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(CID.rgAttr.ToInt64() + j * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));

										CRYPTOAPI_BLOB ItemVal = new CRYPTOAPI_BLOB();

										// Item 0 is an integer. Items 1 to 3 are strings, stored
										// by position as machine name, user name and process.
										if (j == 0)
										{
											if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_INTEGER, CIDItem.pbData, CIDItem.cbData, 0, (IntPtr)0, ref ItemVal.cbData))
											{
												throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
											}

											ItemVal.pbData = m.Alloc(ItemVal.cbData, false);
											if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_INTEGER, CIDItem.pbData, CIDItem.cbData, 0, ItemVal.pbData, ref ItemVal.cbData))
											{
												throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
											}

											res.UserInfo.ClientId = Marshal.ReadInt32(ItemVal.pbData);
										}
										else
										{
											if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, CIDItem.pbData, CIDItem.cbData, 0, (IntPtr)0, ref ItemVal.cbData))
											{
												throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
											}

											ItemVal.pbData = m.Alloc(ItemVal.cbData, false);
											if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_UNICODE_ANY_STRING, CIDItem.pbData, CIDItem.cbData, 0, ItemVal.pbData, ref ItemVal.cbData))
											{
												throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
											}

											CERT_NAME_VALUE nameValue = (CERT_NAME_VALUE)Marshal.PtrToStructure(ItemVal.pbData, typeof(CERT_NAME_VALUE));

											byte[] buf = new byte[nameValue.Value.cbData];
											// The decoded string's bytes are read as UTF-16LE
											// (Encoding.Unicode). For example, the bytes 41 00 42
											// 00 give "AB".
											Marshal.Copy(nameValue.Value.pbData, buf, 0, (int)nameValue.Value.cbData);

											switch (j)
											{
												case 1:
													res.UserInfo.MachineName = System.Text.Encoding.Unicode.GetString(buf);
													break;
												case 2:
													res.UserInfo.UserName = System.Text.Encoding.Unicode.GetString(buf);
													break;
												case 3:
													res.UserInfo.Process = System.Text.Encoding.Unicode.GetString(buf);
													break;
												default:
													break;
											}
										}
									}

									// This summary is built from the UserInfo fields just filled
									// in. A string item the decoder left empty shows up as an
									// empty value.
									CurAttribute.PrintableValue = string.Format("Код клиента: {0}", res.UserInfo.ClientId);
									CurAttribute.PrintableValue += "\nКомпьютер: " + res.UserInfo.MachineName;
									CurAttribute.PrintableValue += "\nПользователь: " + res.UserInfo.UserName;
									CurAttribute.PrintableValue += "\nПроцесс: " + res.UserInfo.Process;
									break;

								case NativeMethods.szOID_ENROLLMENT_NAME_VALUE_PAIR:
									// Enrollment is created on first use. Every value of every
									// such attribute goes into the same dictionary.
									if (res.Enrollment == null)
									{
										res.Enrollment = new Dictionary<string, string>();
									}
									for (int j = 0; j < attribute.cValue; j++)
									{
										// CurAttributeBlob is reused to step through every value
										// blob of the attribute, not just the first.
										CurAttributeBlob = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(new IntPtr(attribute.rgValue.ToInt64() + j * Marshal.SizeOf(typeof(CRYPTOAPI_BLOB))), typeof(CRYPTOAPI_BLOB));

										DecodedDataLen = 0;
										if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, NativeMethods.szOID_ENROLLMENT_NAME_VALUE_PAIR, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, (IntPtr)0, ref DecodedDataLen))
										{
											throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
										}

										IntPtr ipCertEnr = m.Alloc(DecodedDataLen, false);
										if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, NativeMethods.szOID_ENROLLMENT_NAME_VALUE_PAIR, CurAttributeBlob.pbData, CurAttributeBlob.cbData, 0, ipCertEnr, ref DecodedDataLen))
										{
											throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
										}

										CRYPT_ENROLLMENT_NAME_VALUE_PAIR pair = (CRYPT_ENROLLMENT_NAME_VALUE_PAIR)Marshal.PtrToStructure(ipCertEnr, typeof(CRYPT_ENROLLMENT_NAME_VALUE_PAIR));

										string key = Marshal.PtrToStringUni(pair.pwszName);
										string value = Marshal.PtrToStringUni(pair.pwszValue);
										// The indexer assignment means a repeated name keeps the
										// last value seen and never throws.
										res.Enrollment[key] = value;
									}
									break;

								default:
									// Attributes with no decoder are shown as space-separated
									// uppercase hex. For example, bytes 0A FF 03 become "0A FF
									// 03".
									CurAttribute.PrintableValue = string.Join(" ", CurAttribute.Value.Select(a => a.ToString("X2")));
									break;
							}
							break;
					}
				}

				// The list holds every non-extension attribute, in the order they appear in the
				// request.
				res.RequestAttributes = attributes.ToArray();

				//чтение алгоритма подписи
				res.SignAlg = GetOid(CertSignedContent.SignatureAlgorithm.pszObjId);

				//чтение параметров алгоритма
				if (CertSignedContent.SignatureAlgorithm.Parameters.cbData > 0)
				{
					//Разбираем по asn1
					byte[] parameters = new byte[CertSignedContent.SignatureAlgorithm.Parameters.cbData];
					Marshal.Copy(CertSignedContent.SignatureAlgorithm.Parameters.pbData, parameters, 0, parameters.Length);
					res.SignAlgParams = ParseAlgParameters(parameters);
				}

				//читаем подпись
				res.Sign = new byte[CertSignedContent.Signature.cbData];
				Marshal.Copy(CertSignedContent.Signature.pbData, res.Sign, 0, (int)(CertSignedContent.Signature.cbData));
			}

			return res;

		}

		/// <summary>
		/// Returns the public key bytes, the raw key algorithm OID string and the subject DN text.
		/// DNTypeErrors receives whatever ConvertCertNameInfoToString reports.
		/// </summary>
		public void ParseCertificate(byte[] bCertificate, out byte[] PubKey, out string PubKeyAlg, out string DN, out string DNTypeErrors)
		{
			// Each out parameter gets an initial value before any native call.
			PubKeyAlg = DN = null;
			DNTypeErrors = "";
			PubKey = null;
			using (MemoryManager m = new MemoryManager())
			{
				IntPtr ipCert = m.AllocData(bCertificate);

				//читаем ToBeSigned. Открываем разобранную в Asn.1 в виде последовательности структуру
				UInt32 DecodedDataLen = 0;
				// The certificate bytes are passed straight to the X509_CERT_TO_BE_SIGNED decode,
				// without the separate signed-content pass that ParseCertRequest makes.
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT_TO_BE_SIGNED, ipCert, (UInt32)bCertificate.Length, 0, (IntPtr)0, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				IntPtr CertDecoded = m.Alloc(DecodedDataLen, false);
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_CERT_TO_BE_SIGNED, ipCert, (UInt32)bCertificate.Length, 0, CertDecoded, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				CERT_INFO CertInfo = (CERT_INFO)Marshal.PtrToStructure(CertDecoded, typeof(CERT_INFO));

				//Получить алгоритм
				PubKeyAlg = CertInfo.SubjectPublicKeyInfo.Algorithm.pszObjId;

				//Получить ключ
				PubKey = new byte[CertInfo.SubjectPublicKeyInfo.PublicKey.cbData];
				Marshal.Copy(CertInfo.SubjectPublicKeyInfo.PublicKey.pbData, PubKey, 0, PubKey.Length);

				//Получить имя субъекта
				DecodedDataLen = 0;
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_NAME, CertInfo.Subject.pbData, CertInfo.Subject.cbData, 0, (IntPtr)0, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				IntPtr ipSubject = m.Alloc(DecodedDataLen, false);
				if (!NativeMethods.CryptDecodeObject(NativeMethods.MY_ENCODING_TYPE, X509_NAME, CertInfo.Subject.pbData, CertInfo.Subject.cbData, 0, ipSubject, ref DecodedDataLen))
				{
					throw new CryptoException("Ошибка при открытии запроса на сертификат", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				CERT_NAME_INFO NameInfo = (CERT_NAME_INFO)Marshal.PtrToStructure(ipSubject, typeof(CERT_NAME_INFO));

				string dnOIDs;
				// The certificate's NotBefore FILETIME is converted to a date and passed as the
				// date argument. ParseCertRequest passes the current time here.
				DN = ConvertCertNameInfoToString(NameInfo, FromFileTimeUtc(CertInfo.NotBefore), out dnOIDs, out DNTypeErrors);
			}
		}

		/// <summary>
		/// Builds a CRYPT_KEY_PROV_INFO for a container: the configured provider type and location
		/// flags, the provider name reported by the open context, and the key type found in the
		/// container. A zero handle makes the method open and later release its own context. A
		/// non-zero handle is used and left open for the caller.
		/// </summary>
		private CRYPT_KEY_PROV_INFO FillKPIByContainer(IntPtr hCryptProv, string ContainerName)
		{
            CRYPT_KEY_PROV_INFO keyProvInfo = new CRYPT_KEY_PROV_INFO()
            {
                pwszContainerName = ContainerName,
                dwProvType = CryptoProviderType,
                pwszProvName = CryptoProviderName,
                dwFlags = storeLocation == StoreLocation.LocalMachine ? NativeMethods.CRYPT_MACHINE_KEYSET : 0
            };
            // Set only when this method opens the context, so the finally block releases only a
            // handle it owns.
            bool releaseProvider = false;

			//Получение криптографического контекста
			if (hCryptProv == IntPtr.Zero)
			{
				if (!NativeMethods.CryptAcquireContext(out hCryptProv, ContainerName, CryptoProviderName, keyProvInfo.dwProvType, keyProvInfo.dwFlags))
				{
					throw new CryptoException("Не удалось получить контекст криптопровайдера!", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}
				releaseProvider = true;
			}
			try
			{
				//Обработка имени
				UInt32 dwFlags = 0;
				UInt32 pcbDataLen = 0;
				// The same two-call pattern: the first CryptGetProvParam gets the length of the
				// provider name, and the second fills the buffer.
				if (!NativeMethods.CryptGetProvParam(hCryptProv, NativeMethods.PP_NAME, IntPtr.Zero, ref pcbDataLen, dwFlags))  //определение длины провайдера
				{
					throw new CryptoException("Ошибка при получении имени криптопровайдера", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
				}

				using (var m = new MemoryManager())
				{

					IntPtr Name = m.Alloc(pcbDataLen);
					if (!NativeMethods.CryptGetProvParam(hCryptProv, NativeMethods.PP_NAME, Name, ref pcbDataLen, dwFlags)) //Перехват имени провайдера
					{
						throw new CryptoException("Ошибка при получении имени криптопровайдера", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
					}

					// The name is read as an ANSI string and replaces the configured
					// CryptoProviderName set in the initializer.
					keyProvInfo.pwszProvName = Marshal.PtrToStringAnsi(Name);
				}
				// No extra provider parameters are attached.
				keyProvInfo.cProvParam = 0;
				keyProvInfo.rgProvParam = IntPtr.Zero;

				//Определение типа ключа
                if (NativeMethods.CryptGetUserKey (hCryptProv, NativeMethods.AT_KEYEXCHANGE, out var keyhandle))
                {
                    // A key-exchange key takes priority. The signature key is tried only when no
                    // exchange key is found, and 0 is stored when the container has neither.
                    keyProvInfo.dwKeySpec = NativeMethods.AT_KEYEXCHANGE;
                }
                else if (NativeMethods.CryptGetUserKey (hCryptProv, NativeMethods.AT_SIGNATURE, out keyhandle))
                {
                    keyProvInfo.dwKeySpec = NativeMethods.AT_SIGNATURE;
                }
                else
                {
                    keyProvInfo.dwKeySpec = 0;
                }
                // keyhandle holds whichever CryptGetUserKey call ran last, and it is destroyed
                // only if that call returned a handle.
                if (keyhandle != IntPtr.Zero) NativeMethods.CryptDestroyKey(keyhandle);

                return keyProvInfo;
			}
			finally
			{
				// A caller-supplied handle is never released here. Only a context opened by this
				// method is closed.
				if(releaseProvider)
                    NativeMethods.CryptReleaseContext(hCryptProv, 0);
			}
		}


        //заметить! Контекст сертификата НЕ КЛОНИРУЕТСЯ!
        public void SetCertContainerName(IntPtr hCryptProv, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string ContainerName)
		{
            // Tracks whether this method opened the context, so that only that context is released
            // in the finally block.
            bool releaseProvider = false;
            if (hCryptProv == IntPtr.Zero)
            {
                if (!NativeMethods.CryptAcquireContext(out hCryptProv, ContainerName, CryptoProviderName, CryptoProviderType, 
                    storeLocation == StoreLocation.LocalMachine ? NativeMethods.CRYPT_MACHINE_KEYSET : 0))
                {
                    throw new CryptoException("Не удалось получить контекст криптопровайдера!", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
                }
                releaseProvider = true;
            }

			try
			{
                // A non-zero handle is always passed, so FillKPIByContainer reuses this context
                // and does not open a second one.
                var kpi = FillKPIByContainer(hCryptProv, ContainerName);

                using (MemoryManager m = new MemoryManager())
				{
					// The structure is marshalled into native memory owned by m, which is freed
					// when the using block ends, right after the property call.
					var pbData = m.AllocData(kpi);
					// The property is set on cert.Handle, so it applies to the certificate context
					// this X509Certificate2 wraps.
					if (!NativeMethods.CertSetCertificateContextProperty(cert.Handle, NativeMethods.CERT_KEY_PROV_INFO_PROP_ID, 0, pbData))
					{
						throw new CryptoException("Ошибка при привязке сертификата", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
					}
				}
			}
			finally
            {
                // The handle is checked for non-zero before release. The release happens only when
                // this method acquired the context.
                if (releaseProvider && hCryptProv != IntPtr.Zero)
                    NativeMethods.CryptReleaseContext(hCryptProv, 0);
            }
		}
	}
}
