/*
 * Reads a CMS enveloped message through CryptoAPI and turns a recipient's encrypted session key
 * into a key blob protected by a password. GetRecipientsData streams the input into a decoder in 1
 * KB chunks and stops once the envelope header has been parsed or the stream ends. It checks that
 * the message is enveloped and has at least one recipient, then returns the bytes it read.
 * DecryptKey decodes those bytes again and walks the recipients until one has a certificate and
 * private key available. It rebuilds the provider key blobs from the ASN.1 encrypted key, imports
 * the session key, and exports it wrapped under a key derived from the hashed exchange password.
 * Both methods run inside a logical trace operation and clear the shared writeStream field when
 * they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;

using ASN1;
using ASN1.Types;

namespace BrareRia
{

	public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
	{
		// ------------------------------------------------
		// методы
		// ------------------------------------------------

		public byte[] GetRecipientsData(Stream encrypted)
		{
			// Returns only the leading bytes of the stream that the decoder needed to expose the
			// recipient list, not the whole message. These bytes are the input DecryptKey expects.
			// A failed decoder call or a message that is not enveloped, or has no recipients,
			// throws CryptoException.
			Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
			IntPtr hMsg = IntPtr.Zero;
			try
			{
				using ( var mem = new MemoryManager() )
				{
					// move to start
					try { if ( encrypted.CanSeek ) encrypted.Seek(0, SeekOrigin.Begin); }
					catch { }

					// open
					var decode_info = new CMSG_STREAM_INFO() { cbContent = CMSG_INDEFINITE_LENGTH };

					var pDecodeInfo = mem.AllocData(decode_info);
					hMsg = NativeMethods.CryptMsgOpenToDecode(
						(uint)(EncodingType.X509_ASN_ENCODING | EncodingType.PKCS_7_ASN_ENCODING), 0, 0,
						IntPtr.Zero, IntPtr.Zero, pDecodeInfo
						);
					// A zero handle means the decoder could not be opened; the Win32 error is read
					// right away so later calls cannot overwrite it.
					if ( hMsg == IntPtr.Zero ) throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					// decode
					var inputBuffer = new Byte[1024];
					// One unmanaged buffer of the same size as inputBuffer is reused for every
					// chunk, and each read is copied into it before CryptMsgUpdate.
					var pInput = mem.Alloc(inputBuffer.Length, false);

					List<byte> inputContent = new List<byte>();
					int inputBufferLength;
					uint localLength;

					do
					{
						// Read may return fewer than 1024 bytes, so only inputBufferLength bytes
						// are copied, fed to the decoder and kept.
						inputBufferLength = encrypted.Read(inputBuffer, 0, inputBuffer.Length);
						Marshal.Copy(inputBuffer, 0, pInput, inputBufferLength);

						// The final flag is true only once Read returns 0, so the decoder is told
						// the message has ended only after the stream is exhausted. Example: a
						// 500-byte stream takes one pass with 500 bytes and final false, then a
						// second pass with 0 bytes and final true.
						if ( !NativeMethods.CryptMsgUpdate(hMsg, pInput, (uint)inputBufferLength, inputBufferLength == 0) )
							throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

						// Collects exactly the bytes handed to the decoder, so the returned array
						// matches what produced the recipient information.
						for ( int p = 0; p < inputBufferLength; p++ ) inputContent.Add(inputBuffer[p]);

						// Reset before each size query, because the loop condition passes
						// localLength by reference with a null buffer.
						localLength = 0;
					}
					while ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref localLength) && inputBufferLength != 0 );

					// get recipient list
					uint buffSize = 4;
					// One 4-byte unmanaged buffer holds each DWORD parameter in turn; buffSize is
					// set back to 4 before every query because the call overwrites it.
					var buffer = mem.Alloc(buffSize, false);
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_TYPE_PARAM, 0, buffer, ref buffSize) )
						throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					// Anything other than an enveloped message is rejected before the recipient
					// count is read.
					if ( Marshal.ReadInt32(buffer) != (int)CryptMsgType.CMSG_ENVELOPED ) throw new CryptoException("Файл не зашифрован");

					buffSize = 4;
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_RECIPIENT_COUNT_PARAM, 0, buffer, ref buffSize) )
						throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));

					// A count of zero leaves DecryptKey nothing to search, so it is rejected here.
					if ( Marshal.ReadInt32(buffer) == 0 ) throw new CryptoException("Сообщение зашифровано без получателей!");

					// Returns when the envelope header is available, even though the rest of the
					// stream was not read. For a 3000-byte stream whose header fits in the first
					// chunk, 1024 bytes come back.
					return inputContent.ToArray();
				}
			}
			finally
			{
				// The message handle is closed on every path, including throws, and only if the
				// open call succeeded.
				if ( hMsg != IntPtr.Zero ) NativeMethods.CryptMsgClose(hMsg);
				this.writeStream = null;
				Trace.CorrelationManager.StopLogicalOperation();
			}
		}

		/// <summary>
		/// Expects RecipientsData from GetRecipientsData. Each failure for a single recipient is
		/// recorded and the loop moves to the next one. Failures after the private key has been
		/// acquired throw right away. The first recipient that gets all the way through returns its
		/// exported key blob.
		/// </summary>
		public byte[] DecryptKey(byte[] RecipientsData, string ExchangePassword)
		{
			Trace.CorrelationManager.StartLogicalOperation("Расшифровка");
			// All native handles are declared outside the try block so the finally block can
			// release whatever was obtained before a throw.
			IntPtr hMsg = IntPtr.Zero;
			X509Store store = null, machineStore = null;
			IntPtr pCert = IntPtr.Zero, hKey = IntPtr.Zero, ephemPubKeyDescr = IntPtr.Zero, sessionKeyDescr = IntPtr.Zero, hash = IntPtr.Zero, hPasswordKey = IntPtr.Zero;
			bool bPresetCert = false;
			try
			{
				using ( var mem = new MemoryManager() )
				{
					// open
					var decode_info = new CMSG_STREAM_INFO() { cbContent = CMSG_INDEFINITE_LENGTH };

					var pDecodeInfo = mem.AllocData(decode_info);
					hMsg = NativeMethods.CryptMsgOpenToDecode(
						(uint)(EncodingType.X509_ASN_ENCODING | EncodingType.PKCS_7_ASN_ENCODING), 0, 0,
						IntPtr.Zero, IntPtr.Zero, pDecodeInfo
						);
					if ( hMsg == IntPtr.Zero ) throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					// получение структуры
					var pbMsgEncrypted = mem.AllocData(RecipientsData);
					// The buffer is passed with final set to false because it holds only the
					// message prefix that GetRecipientsData returned.
					if ( !NativeMethods.CryptMsgUpdate(hMsg, pbMsgEncrypted, (uint)RecipientsData.Length, false) )
						throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					uint buffSize = 0;
					// Size query with a null buffer. It succeeds only if the decoder has already
					// parsed the envelope header from RecipientsData.
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_ENVELOPE_ALGORITHM_PARAM, 0, IntPtr.Zero, ref buffSize) )
						throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					// Second call of the size-then-fill pattern: the buffer is allocated to the
					// size just reported.
					var pEnvelopeAlgorithm = mem.Alloc(buffSize, false);
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_ENVELOPE_ALGORITHM_PARAM, 0, pEnvelopeAlgorithm, ref buffSize) )
						throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					// чтение списка получателей
					buffSize = 4;
					var buffer = mem.Alloc(buffSize, false);
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_TYPE_PARAM, 0, buffer, ref buffSize) )
						throw new CryptoException("Ошибка при расшифровке", new Win32Exception(Marshal.GetLastWin32Error()));

					int nType = Marshal.ReadInt32(buffer);
					if ( nType != (int)CryptMsgType.CMSG_ENVELOPED ) throw new CryptoException("Файл не зашифрован");

					buffSize = 4;
					if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_RECIPIENT_COUNT_PARAM, 0, buffer, ref buffSize) )
						throw new CryptoException("Не удалось получить информацию о получателях", new Win32Exception(Marshal.GetLastWin32Error()));

					int recipientCount = Marshal.ReadInt32(buffer);
					// An empty recipient list would leave the loop with nothing to try and
					// strErrors empty, so it is rejected first.
					if ( recipientCount == 0 ) throw new CryptoException("Сообщение зашифровано без получателей!");

					// поиск сертификата
					store = new X509Store(StoreName.My, this.storeLocation);
					// The certificate is first looked up in the My store at the configured
					// location.
					store.Open(OpenFlags.ReadOnly);

					// When that location is CurrentUser, the LocalMachine My store is also opened
					// as a second place to look.
					if ( storeLocation == StoreLocation.CurrentUser )
					{
						machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
						machineStore.Open(OpenFlags.ReadOnly);
					}

					// Gathers one line per skipped recipient; the text is thrown at the end if no
					// recipient succeeds.
					string strErrors = "";
					for ( int nRecipientIndex = 0; nRecipientIndex < recipientCount; nRecipientIndex++ )
					{
						// получение размера битовой последовательности с информацией о получателе
						buffSize = 0;
						// Each recipient index is read with the same size query, then fill
						// pattern, so the record's variable length is known before it is
						// allocated.
						if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)nRecipientIndex, IntPtr.Zero, ref buffSize) )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
							continue;
						}
						var pRecipientInfo = mem.Alloc(buffSize, true);

						// чтение информации о получателе
						if ( !NativeMethods.CryptMsgGetParam(hMsg, (uint)CryptMsgParamType.CMSG_CMS_RECIPIENT_INFO_PARAM, (uint)nRecipientIndex, pRecipientInfo, ref buffSize) )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Не удалось получить информацию о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
							continue;
						}

						var recipInfo = (CMSG_CMS_RECIPIENT_INFO)Marshal.PtrToStructure(pRecipientInfo, typeof(CMSG_CMS_RECIPIENT_INFO));
						// Only key-transport recipients are handled; other recipient kinds are
						// recorded and skipped.
						if ( recipInfo.dwRecipientChoice != CMSG_KEY_TRANS_RECIPIENT )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Неподдерживаемая информация о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
							continue;
						}

						var recip = (CMSG_KEY_TRANS_RECIPIENT_INFO)Marshal.PtrToStructure(recipInfo.pRecipientInfo, typeof(CMSG_KEY_TRANS_RECIPIENT_INFO));
						// The certificate is looked up by issuer and serial number, so recipients
						// identified in any other way are skipped.
						if ( recip.RecipientId.dwIdChoice != CERT_ID_ISSUER_SERIAL_NUMBER )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Неподдерживаемая информация о получателе #{0}: {1}\n", nRecipientIndex, err.Message);
							continue;
						}

						var SerialNumberBlob = new byte[recip.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData];
						Marshal.Copy(recip.RecipientId.Value.IssuerSerialNumber.SerialNumber.pbData, SerialNumberBlob, 0, (int)recip.RecipientId.Value.IssuerSerialNumber.SerialNumber.cbData);

						string recipientSerialNumber = "";
						// The serial bytes are read in reverse while being hex-encoded, so they
						// match the X509Certificate.SerialNumber text. Example: bytes 01 AB become
						// "AB01".
						foreach ( var b in SerialNumberBlob ) recipientSerialNumber = b.ToString("X2") + recipientSerialNumber;

						pCert = IntPtr.Zero;
						bPresetCert = false;
						// A preset certificate whose serial matches, ignoring case, is used
						// directly. Its handle is borrowed, and bPresetCert keeps it from being
						// freed here.
						if ( cert != null && string.Compare(cert.SerialNumber, recipientSerialNumber, true) == 0 )
						{
							pCert = cert.Handle;
							bPresetCert = true;
						}

						// Only the serial number and issuer are filled in, and these are the
						// fields the store lookup below matches on.
						var certInfo = new CERT_INFO()
						{
							SerialNumber = recip.RecipientId.Value.IssuerSerialNumber.SerialNumber,
							Issuer = recip.RecipientId.Value.IssuerSerialNumber.Issuer
						};
						var pCertInfo = mem.AllocData(certInfo);

						// The store search runs only when no preset certificate matched, and the
						// LocalMachine store is tried only after the first store fails.
						if ( pCert == IntPtr.Zero )
						{
							pCert = NativeMethods.CertGetSubjectCertificateFromStore(store.StoreHandle, (uint)(EncodingType.X509_ASN_ENCODING | EncodingType.PKCS_7_ASN_ENCODING), pCertInfo);
						}
						if ( pCert == IntPtr.Zero && machineStore != null )
						{
							pCert = NativeMethods.CertGetSubjectCertificateFromStore(machineStore.StoreHandle, (uint)(EncodingType.X509_ASN_ENCODING | EncodingType.PKCS_7_ASN_ENCODING), pCertInfo);
						}

						if ( pCert == IntPtr.Zero )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Сертификата ключа '{0}' нет в хранилище My: {1}\n", recipientSerialNumber, err.Message);
							continue;
						}

						IntPtr hProv = IntPtr.Zero;
						uint keySpec = 0;
						bool bShouldDestroy = true;

						// Caching ties the provider handle to the certificate context, so hProv is
						// not released separately. The compare flag checks that the private key
						// matches the certificate's public key.
						uint flags = (uint)AcquireCertPrivateKeyFlags.CRYPT_ACQUIRE_CACHE_FLAG |
							(uint)AcquireCertPrivateKeyFlags.CRYPT_ACQUIRE_COMPARE_KEY_FLAG;
						// Silent adds the flag that tells the provider not to show any user
						// interface.
						if ( Silent ) flags |= CRYPT_ACQUIRE_SILENT_FLAG;

						if ( !NativeMethods.CryptAcquireCertificatePrivateKey(pCert, flags, IntPtr.Zero, ref hProv, ref keySpec, ref bShouldDestroy) )
						{
							var err = new Win32Exception(Marshal.GetLastWin32Error());
							strErrors += string.Format("Не удалось получить закрытый ключ сертификата {0}: {1}\n", recipientSerialNumber, err.Message);
							// A certificate found in a store is freed and pCert is cleared before
							// moving on, so finally does not free it a second time.
							if ( !bPresetCert ) NativeMethods.CertFreeCertificateContext(pCert);
							pCert = IntPtr.Zero;
							continue;
						}

						// The container password is set only for the preset certificate. It is
						// applied as both the key-exchange PIN and the signature PIN.
						if ( bPresetCert && this._ContPass != null )
						{
							var passwd = mem.AllocData(_ContPass);
							try
							{
								if ( !NativeMethods.CryptSetProvParam(hProv, (uint)ProvParamId.PP_KEYEXCHANGE_PIN, passwd, 0) )
									throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));

								if ( !NativeMethods.CryptSetProvParam(hProv, (uint)ProvParamId.PP_SIGNATURE_PIN, passwd, 0) )
									throw new CryptoException("Не удалось установить пароль криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
							}
							finally
							{
								// The unmanaged copy of the password is freed as soon as the PINs
								// are set, whether or not setting them succeeded.
								mem.Free(passwd);
							}
						}

						// The private key of the acquired keySpec becomes the key used to import
						// the public key blob built below.
						if ( !NativeMethods.CryptGetUserKey(hProv, keySpec, out hKey) )
							throw new CryptoException("Не удалось!", new Win32Exception(Marshal.GetLastWin32Error()));

						// получение ключа обмена
						var keyTransportBlob = new byte[recip.EncryptedKey.cbData];
						// Copies the recipient's encrypted key into managed memory so the ASN.1
						// parser can read it as a stream.
						Marshal.Copy(recip.EncryptedKey.pbData, keyTransportBlob, 0, keyTransportBlob.Length);

						using ( var keyTransportStream = new MemoryStream(keyTransportBlob) )
						{
							// The first byte is passed to Base.NewClass to choose the root node,
							// and Load then parses the whole blob into a tree.
							var inp = Base.NewClass(null, keyTransportBlob[0]);
							inp.Load(keyTransportStream, true, int.MaxValue, int.MaxValue);

							// Each field is taken from a fixed child position in the tree. [0][0]
							// and [0][1] hold the encrypted key and MAC, and [1][0] is the raw
							// algorithm. [1][1][0][1] holds the raw params and [1][2] the UKM.
							// [1][1][1] holds the public key bytes, whose first three bytes are
							// dropped.
							var ephemPubKey = inp.m_aChilds[1].m_aChilds[1].m_aChilds[1].m_aByteValue; ephemPubKey.RemoveRange(0, 3);
							var paramsObjId = inp.m_aChilds[1].m_aChilds[1].m_aChilds[0].m_aChilds[1].m_aRaw.ToArray();
							var sessionEncryptedKey = inp.m_aChilds[0].m_aChilds[0].m_aByteValue.ToArray();
							var ukm = inp.m_aChilds[1].m_aChilds[2].m_aByteValue.ToArray();
							var macKey = inp.m_aChilds[0].m_aChilds[1].m_aByteValue.ToArray();
							var encryptedKeyAlg = inp.m_aChilds[1].m_aChilds[0].m_aRaw.ToArray();

							var pubBlob = new List<byte>() {
						0x06, 0x20, 0x00, 0x00,					// PUBLICKEYBLOB, версия, Reserved(0x0000)
						0x23, 0x2E, 0x00, 0x00,					// алгоритм ключа
						0x4D, 0x41, 0x47, 0x31,					// magic
						0x00, 0x02, 0x00, 0x00,					// длина ключа в битах
					};
							// The public key blob is the fixed header followed by the raw params
							// and then the stripped public key bytes.
							pubBlob.AddRange(paramsObjId);
							pubBlob.AddRange(ephemPubKey.ToArray());

							// получение ключа с публичным ключом
							if ( !NativeMethods.CryptImportKey(hProv, mem.AllocData(pubBlob.ToArray()), (uint)pubBlob.Count, hKey, 0, out ephemPubKeyDescr) )
							{
								throw new CryptoException("Не удалось получить контекст ключа согласования!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// указываем тип сессионного ключа
							if ( !NativeMethods.CryptSetKeyParam(ephemPubKeyDescr, (uint)KeyParamId.KP_ALGID, mem.AllocData(CALG_PRO_EXPORT), 0) )
							{
								// The imported public key handle then serves as the unwrapping key
								// for the session key blob.
								throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// The SIMPLEBLOB is built as header, then UKM, encrypted session key,
							// MAC key, and finally a SEQUENCE with a hard-coded length of 9
							// wrapping the key algorithm; the provider reads these fields in this
							// order, so they cannot be reordered.
							var simpleBlob = new List<byte>() {
						0x01, 0x20, 0x00, 0x00,         //SIMPLEBLOB, версия, Reserved(0x0000)
						0x1e, 0x66, 0x00, 0x00,         //алгоритм ключа, Reserved
						0xFD, 0x51, 0x4A, 0x37,			//magic
						0x1e, 0x66, 0x00, 0x00          //алгоритм шифрования ключа
					};
							simpleBlob.AddRange(ukm);				//UKM
							simpleBlob.AddRange(sessionEncryptedKey);

							simpleBlob.AddRange(macKey);
							simpleBlob.Add(0x30);					//ASN.1: SEQUENCE, S=9
							simpleBlob.Add(0x09);
							simpleBlob.AddRange(encryptedKeyAlg);

							// CRYPT_EXPORTABLE is required here, because the session key is
							// exported again further down.
							if ( !NativeMethods.CryptImportKey(hProv, mem.AllocData(simpleBlob.ToArray()), (uint)simpleBlob.Count, ephemPubKeyDescr, (uint)ImportFlags.CRYPT_EXPORTABLE, out sessionKeyDescr) )
							{
								throw new CryptoException("Не удалось получить контекст сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// создание хэша
							if ( !NativeMethods.CryptCreateHash(hProv, this.HashAlgID, IntPtr.Zero, 0, out hash) )
							{
								throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// хэширование пароля
							var passwordArray = System.Text.Encoding.UTF8.GetBytes(ExchangePassword);
							// The exchange password is hashed as UTF-8 bytes with the class's
							// HashAlgID, and the key is then derived with EncryptAlgID.
							var pbExchangePassword = mem.AllocData(passwordArray);
							if ( !NativeMethods.CryptHashData(hash, pbExchangePassword, (uint)passwordArray.Length, 0) )
							{
								throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// обнуление пароля в памяти
							for ( int cp = 0; cp < passwordArray.Length; cp++ ) passwordArray[cp] = 0;

							// создание ключа из вычисленного хэша
							if ( !NativeMethods.CryptDeriveKey(hProv, this.EncryptAlgID, hash, CRYPT_EXPORTABLE, ref hPasswordKey) )
							{
								throw new CryptoException("Не удалось создать сессионный ключ!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// The export algorithm ID set on the password key depends on the
							// provider type. Provider types other than these three keep the
							// provider default.
							if ( this.CryptoProviderType == PROV_GOST_2001_DH )
							{
								// указываем тип ключа выравнивания при экспорте
								var pdwParam = mem.AllocData(CALG_PRO_EXPORT);
								if ( !NativeMethods.CryptSetKeyParam(hPasswordKey, (uint)KeyParamId.KP_ALGID, pdwParam, 0) )
								{
									throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
								}
							}
							else if ( this.CryptoProviderType == PROV_GOST_2012 || this.CryptoProviderType == PROV_GOST_2012_Strong )
							{
								// указываем тип ключа выравнивания при экспорте
								var pdwParam = mem.AllocData(CALG_PRO12_EXPORT);
								if ( !NativeMethods.CryptSetKeyParam(hPasswordKey, (uint)KeyParamId.KP_ALGID, pdwParam, 0) )
								{
									throw new CryptoException("Не удалось установить тип сессионного ключа!", new Win32Exception(Marshal.GetLastWin32Error()));
								}
							}

							// экспортируем сессионный ключ
							var dwBlobLength = default(uint);
							// Size query with a null buffer; dwBlobLength receives the size the
							// export needs.
							if ( !NativeMethods.CryptExportKey(sessionKeyDescr, hPasswordKey, (uint)SessionKeyType.SIMPLEBLOB, 0, IntPtr.Zero, ref dwBlobLength) )
							{
								throw new CryptoException("Не удалось экспортировать сессионный ключ!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							var pbKeyBlob = mem.Alloc(dwBlobLength, false);
							if ( !NativeMethods.CryptExportKey(sessionKeyDescr, hPasswordKey, (uint)SessionKeyType.SIMPLEBLOB, 0, pbKeyBlob, ref dwBlobLength) )
							{
								throw new CryptoException("Не удалось экспортировать ключ обмена!", new Win32Exception(Marshal.GetLastWin32Error()));
							}

							// The returned bytes are the session key as a SIMPLEBLOB wrapped under
							// the password-derived key, copied out before the unmanaged buffer is
							// released.
							var sessionKey = new byte[dwBlobLength];
							Marshal.Copy(pbKeyBlob, sessionKey, 0, (int)dwBlobLength);
							return sessionKey;
						}
					}
					// Reached only after every recipient was skipped. Each skip adds one line, so
					// the message names at least one reason.
					throw new CryptoException(strErrors);
				}
			}
			finally
			{
				// The keys, the hash, the certificate found in a store (which owns the cached
				// provider), the stores and the message are released on every path, including
				// when the loop throws.
				if ( hPasswordKey != IntPtr.Zero ) NativeMethods.CryptDestroyKey(hPasswordKey);
				if ( hash != IntPtr.Zero ) NativeMethods.CryptDestroyHash(hash);
				if ( sessionKeyDescr != IntPtr.Zero ) NativeMethods.CryptDestroyKey(sessionKeyDescr);
				if ( ephemPubKeyDescr != IntPtr.Zero ) NativeMethods.CryptDestroyKey(ephemPubKeyDescr);
				if ( hKey != IntPtr.Zero ) NativeMethods.CryptDestroyKey(hKey);
				// Only a certificate found in a store is freed; a preset certificate belongs to
				// the cert field.
				if ( pCert != IntPtr.Zero && !bPresetCert ) NativeMethods.CertFreeCertificateContext(pCert);
				if ( machineStore != null ) machineStore.Close();
				if ( store != null ) store.Close();
				// Closed last, after the keys and certificate that were read from the decoded
				// message have been released.
				NativeMethods.CryptMsgClose(hMsg);
				this.writeStream = null;
				Trace.CorrelationManager.StopLogicalOperation();
			}
		}
	}
}
