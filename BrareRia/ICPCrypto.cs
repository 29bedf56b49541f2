using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security;
using System.Security.AccessControl;

namespace BrareRia
{
	/// <summary>
	/// Custom certificate validate function.
	/// </summary>
	/// <param name="Serial">Serial number of certificate.</param>
	/// <param name="Issuer">Distinguished name of certificate issuer.</param>
	/// <returns>Returns certificate if it exist in local store.</returns>
	public delegate X509Certificate2	LoadCertificate(string Serial, string Issuer);

	/// <summary>
	/// Custom check of a certificate before it is taken for signing.
	/// </summary>
	public delegate bool ValidateCertificate(X509Certificate2 cert);

	/// <summary>
	/// Which certificates of the chain go into a signature.
	/// </summary>
	public enum SignCertIncludeMode
	{
		/// <summary>The chain without its root.</summary>
		ExcludeRoot,
		/// <summary>The signer's certificate alone.</summary>
		OnlyLast
	}

	/// <summary>
	/// How deep a signature is checked.
	/// </summary>
	public enum SignCheckMode
	{
		/// <summary>The signature value alone.</summary>
		Base,
		/// <summary>The signature value and the signer's certificate chain.</summary>
		Full
	}

	/// <summary>
	/// World interface to CryptoPro engine.
	/// </summary>
	public interface ICPCrypto
	{
		#region Service functions

		/// <summary>
		/// Engine version.
		/// </summary>
		string Version									 { get; }
		/// <summary>
		/// Software ID
		/// </summary>
		string SoftwareID
		{
			// Both readable and writable, so implementations must accept a new value at any time.
			set;
			get;
		}
		/// <summary>
		/// Location of certificate store.
		/// </summary>
		StoreLocation storeLocation
		{
			// Writable, so the store location used for later certificate lookups can change
			// between calls.
			set;
			get;
		}
		/// <summary>
		/// Don't show users dialoge frames if private key need to enter password.
		/// </summary>
		bool Silent
		{
			// When true, implementations should not show a password dialog for a private key.
			get;
			set;
		}

		/// <summary>
		/// Set certificate to sign function.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		/// <param name="ContainerPassword">Password for key container.</param>
		/// <param name="Container">Custom key container name.</param>
		/// <returns>True if success</returns>
		bool SetSelfCertificate(X509Certificate2 cert, SecureString ContainerPassword = null, string Container = null);
		/// <summary>
		/// Set certificate to sign function.
		/// </summary>
		/// <param name="storeLocation">Location of certificate store.</param>
		/// <param name="storeName">Name of certificate store.</param>
		/// <param name="findType">Search type.</param>
		/// <param name="findValue">Parameter value of search.</param>
		/// <param name="val">Validate certificate with specified OID of Key Enhanced Usage.</param>
		/// <param name="load">Custom certificate store if certificate is not found in local store.</param>
		/// <param name="ContainerPassword">Password for key container.</param>
		/// <returns>True if success</returns>
		bool SetSelfCertificate(StoreLocation storeLocation, StoreName storeName, X509FindType findType, object findValue, ValidateCertificate val = null, LoadCertificate load = null, SecureString ContainerPassword = null);
		/// <summary>
		/// Clear cached password of certificate.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		void ClearCachedPIN(X509Certificate2 cert = null);
		/// <summary>
		/// Certificate to sign files or check signs.
		/// </summary>
		X509Certificate2 cert							 { get; }
		/// <summary>
		/// Result of last call or null if success.
		/// </summary>
		string LastLog									 { get; }

		#endregion

		#region Hash functions

		/// <summary>
		/// Create hash of file.
		/// </summary>
		/// <param name="file">File stream.</param>
		/// <param name="hash">Result hash stream.</param>
		void Hash(Stream file, Stream hash);
		/// <summary>
		/// Create hash of file.
		/// </summary>
		/// <param name="fileName">File path.</param>
		/// <param name="signName">Result hash file path.</param>
		void Hash(string fileName, string signName);
		/// <summary>
		/// Create hash of byte array.
		/// </summary>
		/// <param name="data">Source data.</param>
		/// <returns>Result hash.</returns>
		byte[] Hash(byte[] data);

		/// <summary>
		/// Calculate hash of stream.
		/// </summary>
		/// <param name="file">Stream to calculate hash from.</param>
		/// <param name="hashOID">O.I.D. of hash service.</param>
		/// <returns>Hash of stream.</returns>
		byte[] LowHash(string file, string hashOID = null);
		/// <summary>
		/// Calculate hash of stream.
		/// </summary>
		/// <param name="data">Stream to calculate hash from.</param>
		/// <param name="hashOID">O.I.D. of hash service.</param>
		/// <returns>Hash of stream.</returns>
		byte[] LowHash(Stream data, string hashOID = null);
		/// <summary>
		/// Calculate hash of byte array.
		/// </summary>
		/// <param name="data">Array to calculate hash from.</param>
		/// <param name="hashOID">O.I.D. of hash service.</param>
		/// <returns>Hash of byte array.</returns>
		byte[] LowHash(byte[] data, string hashOID = null);

		#endregion
		
		#region Sign service functions

		/// <summary>
		/// Create sign for stream.
		/// </summary>
		/// <param name="file">Source stream.</param>
		/// <param name="sign">Result sign stream.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		void Sign(Stream file, Stream sign, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for file.
		/// </summary>
		/// <param name="fileName">Source file path.</param>
		/// <param name="signName">Result sign file path.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		void Sign(string fileName, string signName, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for byte array.
		/// </summary>
		/// <param name="data">Source data.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		/// <returns>Result sign data.</returns>
		byte[] Sign(byte[] data, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for byte array.
		/// </summary>
		/// <param name="data">Source data.</param>
		/// <param name="sign">Result with sign data (if null used data).</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		/// <returns>Result sign data.</returns>
		byte[] Sign(byte[] data, byte[] sign, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for hash.
		/// </summary>
		/// <param name="digest">Source data.</param>
		/// <param name="existingSign">Sign SingerInfo to add to.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <returns>Result sign data.</returns>
		byte[] DigestSign(byte[] digest, byte[] existingSign, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null);
		/// <summary>
		/// Create sign for byte array.
		/// </summary>
		/// <param name="hash">Hash of source data.</param>
		/// <returns>Result sign data.</returns>
		byte[] LowSign(byte[] hash);

		/// <summary>
		/// Create sign for stream.
		/// </summary>
		/// <param name="file">Source stream.</param>
		/// <param name="sign">Result sign stream.</param>
		/// <param name="Append">Append sign to sign package.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		void SignA(Stream file, Stream sign, bool Append = false, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for file.
		/// </summary>
		/// <param name="fileName">Source file path.</param>
		/// <param name="signName">Result sign file path.</param>
		/// <param name="Append">Append sign to sign package.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		void SignA(string fileName, string signName, bool Append = false, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);
		/// <summary>
		/// Create sign for byte array.
		/// </summary>
		/// <param name="data">Source data.</param>
		/// <param name="Append">Append sign to sign package.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="FileName">File name to save (optional).</param>
		/// <param name="SignComment">Sign comment max 255 chars (optional).</param>
		/// <param name="TimeStampURL">Add timestamp to sign.</param>
		/// <param name="AllowDuplicateSign">If true you can create sign from sign by same certificate.</param>
		/// <returns>Result sign data.</returns>
		byte[] SignA(byte[] data, bool Append = false, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, string TimeStampURL = null, string FileName = null, string SignComment = null, bool AllowDuplicateSign = true);


		/// <summary>
		/// Create counter sign into first SignInfo of files.
		/// </summary>
		/// <param name="sign">Sign stream.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="Signer">Signer number, if -1 then counter signs all signers.</param>
		void CounterSign(Stream sign, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, int Signer = -1);
		/// <summary>
		/// Create counter sign into first SignInfo of files.
		/// </summary>
		/// <param name="signName">Result sign file path.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="Signer">Signer number, if -1 then counter signs all signers.</param>
		void CounterSign(string signName, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, int Signer = -1);
		/// <summary>
		/// Create counter sign into byte array.
		/// </summary>
		/// <param name="data">Result sign data.</param>
		/// <param name="mode">Include certificates chain in sign.</param>
		/// <param name="Signer">Signer number, if -1 then counter signs all signers.</param>
		/// <returns>Sign data with counter signs.</returns>
		byte[] CounterSign(byte[] data, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot, int Signer = -1);
		/// <summary>
		/// Create sign for hash.
		/// </summary>
		/// <param name="hash">Source data.</param>
		/// <param name="value">Data from SignedHashValue property of SignInfo</param>
		/// <param name="certSign">Signer's certificate.</param>
		/// <returns>Sign.</returns>
		SignInfo LowCheck(byte[] hash, byte[] value, X509Certificate2 certSign);

		/// <summary>
		/// Merge two signs into one signpackage.
		/// </summary>
		/// <param name="file">First sign.</param>
		/// <param name="sign">Second sign.</param>
		/// <param name="merge">Result sing.</param>
		void Merge(Stream file, Stream sign, Stream merge);
		#endregion

		#region Sign check functions

		/// <summary>
		/// Check sign of stream with SignCheckMode.
		/// </summary>
		/// <param name="file">Source stream.</param>
		/// <param name="sign">Sign stream.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="load">Custom certificate load function.</param>
		/// <returns>Result sign info.</returns>
		List<SignInfo> Check(Stream file, Stream sign, SignCheckMode CheckMode, LoadCertificate load = null);
		/// <summary>
		/// Check sign of file with SignCheckMode.
		/// </summary>
		/// <param name="fileName">Source file path.</param>
		/// <param name="signName">Result sign file path.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="TryDecode">Try decode sign file, if not decode sign file, compare source file with sign.</param>
		/// <param name="load">Custom certificate load function.</param>
		/// <returns>Result sign info.</returns>
		List<SignInfo> Check(string fileName, string signName, SignCheckMode CheckMode, bool TryDecode = true, LoadCertificate load = null);
		/// <summary>
		/// Check sign of byte array with SignCheckMode.
		/// </summary>
		/// <param name="file">Source data.</param>
		/// <param name="sign">Result sign data.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="load">Custom certificate load function.</param>
		/// <returns>Result sign info.</returns>
		List<SignInfo> Check(byte[] file, byte[] sign, SignCheckMode CheckMode, LoadCertificate load = null);
		/// <summary>
		/// Check sign of stream with SignCheckMode.
		/// </summary>
		/// <param name="filesign">File with sign stream.</param>
		/// <param name="CheckMode">Check mode.</param>
		/// <param name="data">Result unsigned stream to stream.</param>
		/// <param name="signs">Result sign stream.</param>
		/// <param name="load">Custom certificate load function.</param>
		/// <returns>Sign result info.</returns>
		List<SignInfo> CheckA(Stream filesign, SignCheckMode CheckMode, Stream data, Stream signs = null, LoadCertificate load = null);
		/// <summary>
		/// Check sign of files with SignCheckMode.
		/// </summary>
		/// <param name="fileSignName">Result sign file path.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="dataName">Source file path.</param>
		/// <param name="signsName">Result signs file path.</param>
		/// <returns>Sign result info.</returns>
		List<SignInfo> CheckA(string fileSignName, SignCheckMode CheckMode, string dataName, string signsName = null);
		/// <summary>
		/// Check sign of byte array with SignCheckMode.
		/// </summary>
		/// <param name="filesign">Result sign data.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="data">Source data.</param>
		/// <returns>Sign result info.</returns>
		List<SignInfo> CheckA(byte[] filesign, SignCheckMode CheckMode, out byte[] data);
		/// <summary>
		/// Check sign of byte array with SignCheckMode.
		/// </summary>
		/// <param name="filesign">Result sign data.</param>
		/// <param name="CheckMode">Sign check mode.</param>
		/// <param name="data">Source data.</param>
		/// <param name="signs">Result signs.</param>
		/// <returns>Sign result info.</returns>
		List<SignInfo> CheckA(byte[] filesign, SignCheckMode CheckMode, out byte[] data, out byte[] signs);

		/// <summary>
		/// Check XML XmlDSig sign.
		/// </summary>
		/// <param name="SignedXmlContent">Signed XmlDSig.</param>
		/// <param name="InnerXMLMessage">Inner object of sign without sign.</param>
		/// <returns>Sign check result info.</returns>
		List<SignInfo> CheckXml(string SignedXmlContent, out string InnerXMLMessage);
		/// <summary>
		/// Get description of signers.
		/// </summary>
		/// <param name="sign">Signed data.</param>
		/// <returns>Description of signers.</returns>
		List<string> GetSignerInfos(Stream sign);
		/// <summary>
		/// Merge signs of files.
		/// </summary>
		/// <param name="output">Output sign.</param>
		/// <param name="OnlyUnique">If true remove all signers with same certificate (counter signs to).</param>
		/// <param name="input">Input signs.</param>
		/// <returns>True if success.</returns>
		bool MergeSigns(Stream output, bool OnlyUnique, params Stream[] input);
		/// <summary>
		/// Unmerge sign.
		/// </summary>
		/// <param name="input">Input sign.</param>
		/// <param name="signNum">Sign number to unmerge.</param>
		/// <param name="output">Output sign.</param>
		/// <returns>True if success.</returns>
		bool UnmergeSign(Stream input, int signNum, Stream output);

		/// <summary>
		/// Check source file and his hash file.
		/// </summary>
		/// <param name="file">Source file.</param>
		/// <param name="hash">Hash file.</param>
		/// <returns>True if success.</returns>
		bool CheckHash(Stream file, Stream hash);
		/// <summary>
		/// Check source file and his hash file.
		/// </summary>
		/// <param name="fileName">Source file path.</param>
		/// <param name="hashName">Hash file path.</param>
		/// <returns>True if success.</returns>
		bool CheckHash(string fileName, string hashName);
		/// <summary>
		/// Check source data and his hash.
		/// </summary>
		/// <param name="file">Source data.</param>
		/// <param name="hash">Hash data.</param>
		/// <returns>True if success.</returns>
		bool CheckHash(byte[] file, byte[] hash);

		#endregion

		#region Encrypt functions

		/// <summary>
		/// Encrypt file with certificates from SubjectKeyIDs.
		/// </summary>
		/// <param name="plainName">Source file path.</param>
		/// <param name="encryptedName">Result file path.</param>
		/// <param name="sRcptThumbprints">Array of SubjectKeyIDs.</param>
		void Encrypt(string plainName, string encryptedName, string[] sRcptThumbprints);
		/// <summary>
		/// Encrypt file with specified certificates.
		/// </summary>
		/// <param name="plainName">Source file path.</param>
		/// <param name="encryptedName">Result file path.</param>
		/// <param name="sRcptCerts">Array of certificates.</param>
		void Encrypt(string plainName, string encryptedName, X509Certificate2[] sRcptCerts);
		/// <summary>
		/// Encrypt stream with certificates from SubjectKeyIDs.
		/// </summary>
		/// <param name="plain">Source stream.</param>
		/// <param name="encrypted">Result stream.</param>
		/// <param name="sRcptThumbprints">Array of SubjectKeyIDs.</param>
		void Encrypt(Stream plain, Stream encrypted, string[] sRcptThumbprints);
		/// <summary>
		/// Encrypt stream with specified certificates.
		/// </summary>
		/// <param name="plain">Source stream.</param>
		/// <param name="encrypted">Result stream.</param>
		/// <param name="sRcptCerts">Array of certificates.</param>
		void Encrypt(Stream plain, Stream encrypted, X509Certificate2[] sRcptCerts);
		/// <summary>
		/// Encrypt data with certificates from SubjectKeyIDs.
		/// </summary>
		/// <param name="bPack">Source data.</param>
		/// <param name="sRcptThumbprints">Array of SubjectKeyIDs.</param>
		/// <returns>Encrypted data.</returns>
		byte[] Encrypt(byte[] bPack, string[] sRcptThumbprints);
		/// <summary>
		/// Encrypt data with specified certificates.
		/// </summary>
		/// <param name="bPack">Source data.</param>
		/// <param name="sRcptCerts">Array of certificates.</param>
		/// <returns>Encrypted data.</returns>
		byte[] Encrypt(byte[] bPack, X509Certificate2[] sRcptCerts);

		/// <summary>
		/// Decrypt stream.
		/// </summary>
		/// <param name="encryptedName">Encrypted file.</param>
		/// <param name="plainName">Decrypted file.</param>
		void Decrypt(string encryptedName, string plainName);
		/// <summary>
		/// Decrypt stream.
		/// </summary>
		/// <param name="encrypted">Encrypted stream.</param>
		/// <param name="plain">Decrypted stream.</param>
		void Decrypt(Stream encrypted, Stream plain);
		/// <summary>
		/// Decrypt byte array.
		/// </summary>
		/// <param name="bPack">Encrypted data.</param>
		/// <returns>Decrypted data.</returns>
		byte[] Decrypt(byte[] bPack);
		#endregion

		#region Timestamp functions

		/// <summary>
		/// Parse timestamp request.
		/// </summary>
		/// <param name="Request">Request data.</param>
		/// <returns>TimeRequestInfo description.</returns>
		TimeRequestInfo ParseTimeRequest(byte[] Request);
		/// <summary>
		/// Create timestamp request from TimeRequestInfo.
		/// </summary>
		/// <param name="tsi">Source TimeRequestInfo.</param>
		/// <returns>Result timestamp request data.</returns>
		byte[] CreateTimeRequest(TimeRequestInfo tsi);

		/// <summary>
		/// Parse timestamp from SignInfo timestamp attribute.
		/// </summary>
		/// <param name="timestamp">Timestamp data.</param>
		/// <returns>TimeStampTokenInfo description.</returns>
		TimeStampTokenInfo ParseTimeStampToken(byte[] timestamp);
		/// <summary>
		/// Create timestamp attribute blob from TimeStampTokenInfo.
		/// </summary>
		/// <param name="tsi">Source TimeStampTokenInfo.</param>
		/// <param name="mode">Property to save certificates chain.</param>
		/// <returns>Result timestamp attribute blob data.</returns>
		byte[] CreateTimeStampToken(TimeStampTokenInfo tsi, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot);

		/// <summary>
		/// Parse timestamp response from TSA authority.
		/// </summary>
		/// <param name="timestamp">Timestamp data.</param>
		/// <returns>TimeStampResponseInfo description.</returns>
		TimeStampResponseInfo ParseTimeStampResponse(byte[] timestamp);
		/// <summary>
		/// Create timestamp response.
		/// </summary>
		/// <param name="tsi">Source TimeStampResponseInfo.</param>
		/// <param name="mode">Property to save certificates chain.</param>
		/// <returns>Result timestamp response.</returns>
		byte[] CreateTimeStampResponse(TimeStampResponseInfo tsi, SignCertIncludeMode mode = SignCertIncludeMode.ExcludeRoot);

		/// <summary>
		/// Add timestamp to sign attribute.
		/// </summary>
		/// <param name="sign">Sign to add timestamp.</param>
		/// <param name="Signer">Signer number.</param>
		/// <param name="TimeStampURL">URL of TSA authority.</param>
		/// <param name="Timeout">Timeout in seconds.</param>
		/// <param name="Policy">Request extension object O.I.D.</param>
		/// <returns>Number of newly added attribute.</returns>
		int AddTimeStamp(Stream sign, int Signer, string TimeStampURL, int Timeout, string Policy);
		/// <summary>
		/// Remove attribute.
		/// </summary>
		/// <param name="sign">Sign to remove attribute.</param>
		/// <param name="Signer">Signer number.</param>
		/// <param name="Attribute">Attribute number (-1 - Timestamp, -2 - first Countersign).</param>
		/// <returns>Removed attribute number.</returns>
		int RemoveUnauthAttr(Stream sign, int Signer, int Attribute);
		#endregion

		#region CRL functions

		/// <summary>
		/// Add CRL to sign.
		/// </summary>
		/// <param name="sign">Sign stream.</param>
		/// <param name="CRLData">CRL data (if null then load CRL file).</param>
		/// <returns>True if success.</returns>
		bool AddCRL(Stream sign, byte[] CRLData = null);
		/// <summary>
		/// Get CRL from sign.
		/// </summary>
		/// <param name="sign">Sign stream.</param>
		/// <returns>Array of CRLs in sign.</returns>
		byte[][] GetCRLs(Stream sign);
		/// <summary>
		/// Remove CRL from sign.
		/// </summary>
		/// <param name="sign">Sign stream.</param>
		/// <param name="CRLNumber">CRL number.</param>
		void RemoveCRL(Stream sign, int CRLNumber);
		#endregion

		#region Certificate functions

		/// <summary>
		/// Add certificate to sign.
		/// </summary>
		/// <param name="sign">Sign to add certificate.</param>
		/// <param name="Certificate">Adding certificate.</param>
		/// <returns>True if success.</returns>
		bool AddCertificate(Stream sign, byte[] Certificate);
		/// <summary>
		/// Get certificates from sign.
		/// </summary>
		/// <param name="sign">Sign to get certificates.</param>
		/// <returns>Array of certificates in sign.</returns>
		byte[][] GetCertificates(Stream sign);
		/// <summary>
		/// Remove certificate from sign.
		/// </summary>
		/// <param name="sign">Sign to remove certificate.</param>
		/// <param name="CertificateNumber">Certificate number.</param>
		void RemoveCertificate(Stream sign, int CertificateNumber);

		/// <summary>
		/// Remove CMS SignedData SignerInfo from sign.
		/// </summary>
		/// <param name="sign">Sign to remove SignerInfo.</param>
		/// <param name="SignNumber">Signer number.</param>
		void RemoveSignature(Stream sign, int SignNumber);

		/// <summary>
		/// Get certificate signature of serial number and issuer DN.
		/// </summary>
		/// <param name="cert">Certificate to get signature.</param>
		/// <returns>Certificate signature in hex.</returns>
		string GetCertSignature(X509Certificate2 cert);
		/// <summary>
		/// Get key dates from certificate extension.
		/// </summary>
		/// <param name="ext">Certificate extension.</param>
		/// <param name="dtFrom">Date from.</param>
		/// <param name="dtTo">Date to.</param>
		/// <returns>True if success.</returns>
		bool GetKeyDates(X509Extension ext, out DateTime dtFrom, out DateTime dtTo);

		/// <summary>
		/// Compare two X.509 certificate subjects.
		/// </summary>
		/// <param name="Subject1">First subject.</param>
		/// <param name="Subject2">Second subject.</param>
		/// <param name="IgnoreDNOrder">Ignore relative distinguished name.</param>
		/// <param name="IgnoreCase">Ignore case in values.</param>
		/// <returns>True if subject are same.</returns>
		bool CompareSubjects(string Subject1, string Subject2, bool IgnoreDNOrder = true, bool IgnoreCase = false);
		/// <summary>
		/// Compare two X.509 certificate enhanced key usages.
		/// </summary>
		/// <param name="EKU1">First EKU.</param>
		/// <param name="EKU2">Second EKU.</param>
		/// <returns>True if EKU are same.</returns>
		bool CompareEKUs(string EKU1, string EKU2);
		/// <summary>
		/// Create certificate request.
		/// </summary>
		/// <param name="ContainerName">Name of key container.</param>
		/// <param name="ContainerPassword">Password of key container.</param>
		/// <param name="DN">Distinguished name of new certificate.</param>
		/// <param name="EKUs">Enhanced key usages of new certificate.</param>
		/// <param name="KeySpec">1 for sign key and 2 for exchange key.</param>
		/// <param name="KeyUsage">Key usages X509KeyUsageFlags.</param>
		/// <param name="CALength">Length of certificate chain of new certificate.</param>
		/// <param name="AltName">Subject Alternative Name of new certificate.</param>
		/// <param name="Template">Described in Microsoft CA.</param>
		/// <param name="policy">Described in Microsoft CA.</param>
		/// <param name="enrollment">Described in Microsoft CA.</param>
		/// <param name="Extensions">New certificate extensions (O.I.D -> DER).</param>
		/// <param name="Exportable">New created key are exportable.</param>
		/// <param name="IncludeDetails">Include details in request.</param>
		/// <returns>Certificate request.</returns>
		byte[] CreateCertRequest(ref string ContainerName, string ContainerPassword,
								string DN, string EKUs, int KeySpec, int KeyUsage = 0, int CALength = 0, string AltName = null,
								string Template = null, Dictionary<string, Dictionary<string, string>> policy = null, Dictionary<string, string> enrollment = null,
								Dictionary<string, byte[]> Extensions = null, bool Exportable = true, bool IncludeDetails = true);

		/// <summary>
		/// Sign certificate request.
		/// </summary>
		/// <param name="bRequest">Certificate request.</param>
		/// <param name="SerialNumber">Certificate serial number.</param>
		/// <param name="dtNotBefore">Not before.</param>
		/// <param name="dtNotAfter">Not after.</param>
		/// <param name="SubjectUniqueId">Part of cert request.</param>
		/// <param name="Extensions">New certificate extensions (O.I.D -> parameter).</param>
		/// <param name="SelfContainerName">Name of key container to sign new certificate.</param>
		/// <returns>New signed certificate.</returns>
		byte[] CreateCertificate(byte[] bRequest, byte[] SerialNumber, DateTime dtNotBefore, DateTime dtNotAfter,
								byte[] SubjectUniqueId, Dictionary<string, object> Extensions,
								string SelfContainerName = null);

		/// <summary>
		/// Delete key container.
		/// </summary>
		/// <param name="ContainerName">Container name.</param>
		void DeleteContainer(string ContainerName);

		/// <summary>
		/// Info from certificate request.
		/// </summary>
		/// <param name="Request">Certificate request.</param>
		/// <param name="PubKey">Public key of certificate.</param>
		/// <param name="PubKeyAlg">Public key algorithm.</param>
		/// <param name="DN">Distinguished name of certificate subject.</param>
		/// <param name="EKUs">Enhanced key usages of certificate.</param>
		/// <param name="KeyUsage">Key usages.</param>
		/// <param name="AltName">Subject Alternative Name</param>
		/// <param name="DNTypeErrors">Errors in parsing DN</param>
		/// <returns>Request info.</returns>
		CertRequestUserInfo ParseCertRequest(byte[] Request, out byte[] PubKey, out string PubKeyAlg, out string DN, out string EKUs, out int KeyUsage, out string AltName, out string DNTypeErrors);

		/// <summary>
		/// Info from certificate.
		/// </summary>
		/// <param name="Certificate">Certificate.</param>
		/// <param name="PubKey">Public key of certificate.</param>
		/// <param name="PubKeyAlg">Public key algorithm.</param>
		/// <param name="DN">Distinguished name of certificate subject.</param>
		/// <param name="DNTypeErrors">Errors in parsing DN</param>
		void ParseCertificate(byte[] Certificate, out byte[] PubKey, out string PubKeyAlg, out string DN, out string DNTypeErrors);

		/// <summary>
		/// Save certificate into store.
		/// </summary>
		/// <param name="ContainerName">Name of certificate key container.</param>
		/// <param name="ContainerPassword">Password of key.</param>
		/// <param name="Cert">Certificate.</param>
		/// <param name="InstallToStore">Install to My-store.</param>
		/// <param name="InstallToContainer">Name certificate into key container.</param>
		void InstallCertificate(string ContainerName, string ContainerPassword, byte[] Cert, bool InstallToStore = true, bool InstallToContainer = true);

		/// <summary>
		/// Get container name of certificate.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		/// <returns>Container name.</returns>
		string GetCertContainerName(X509Certificate2 cert);
		/// <summary>
		/// Set container name of certificate.
		/// </summary>
		/// <param name="hCryptProv">Handle of crypto provider.</param>
		/// <param name="cert">Certificate.</param>
		/// <param name="ContainerName">Name for container.</param>
		void SetCertContainerName(IntPtr hCryptProv, X509Certificate2 cert, string ContainerName);

		/// <summary>
		/// Export certificate and its key to exchange format.
		/// </summary>
		/// <param name="cert">Certificate with key.</param>
		/// <param name="ContainerName">Certificate key container name.</param>
		/// <param name="ContainerPassword">Certificate key password.</param>
		/// <param name="ExchangePassword">Result container password.</param>
		/// <param name="ExportPFX">True is PFX format else PRIVATELIST.</param>
		/// <returns>Export container data.</returns>
		byte[] ExportContainer(X509Certificate2 cert, string ContainerName, string ContainerPassword, string ExchangePassword, bool ExportPFX);
		/// <summary>
		/// Import certificate and its key from exchange format.
		/// </summary>
		/// <param name="ContainerName">Source key container name.</param>
		/// <param name="ContainerPassword">Source key container password.</param>
		/// <param name="ExchangePassword">Pfx file password.</param>
		/// <param name="data">Exchange container data.</param>
		/// <param name="Exportable">Import container is exportable.</param>
		/// <returns>Result certificate.</returns>
		X509Certificate2 ImportContainer(string ContainerName, string ContainerPassword, string ExchangePassword, byte[] data, bool Exportable = true);
		/// <summary>
		/// Create certificate which placed in exchange container.
		/// </summary>
		/// <param name="data">Exchange container data.</param>
		/// <returns>Result certificate.</returns>
		X509Certificate2 GetCertificateFromExchangeContainer(byte[] data);

		/// <summary>
		/// Check exist key container.
		/// </summary>
		/// <param name="ContainerName">Container name.</param>
		/// <returns>True if exist.</returns>
		bool CheckContainerExist(string ContainerName);
		/// <summary>
		/// Check key container and its name.
		/// </summary>
		/// <param name="ContainerName">Container name.</param>
		/// <param name="ContainerPassword">Container password.</param>
		/// <param name="Error">Result.</param>
		/// <returns>True if no error.</returns>
		bool TestContainer(string ContainerName, string ContainerPassword, out string Error);
		/// <summary>
		/// Get security ACE for container.
		/// </summary>
		/// <param name="ContainerName">Container name.</param>
		/// <returns>Container ACE.</returns>
		CryptoKeySecurity GetContainerSecurity(string ContainerName);
		/// <summary>
		/// Set security ACE for container.
		/// </summary>
		/// <param name="ContainerName">Container name.</param>
		/// <param name="security">Container ACE.</param>
		void SetContainerSecurity(string ContainerName, CryptoKeySecurity security);
		/// <summary>
		/// Parse subject in condensed format with escapings of slash.
		/// </summary>
		/// <param name="Subject">Subject in condensed format.</param>
		/// <returns>Subject parts in order.</returns>
		List<KeyValuePair<string, string>> ParseSubject(string Subject);
		/// <summary>
		/// Get O.I.D. from distinguished name.
		/// </summary>
		/// <param name="DNName">Distinguished name.</param>
		/// <returns>O.I.D.</returns>
		string GetDNOID(string DNName);
		/// <summary>
		/// Get distinguished name from O.I.D.
		/// </summary>
		/// <param name="DNOID">O.I.D.</param>
		/// <returns>Distinguished name.</returns>
		string GetDNName(string DNOID);
		/// <summary>
		/// Get O.I.D. value string.
		/// </summary>
		/// <param name="ext">Extension of O.I.D.</param>
		/// <returns>Content of O.I.D. extension.</returns>
		string GetOIDValue(X509Extension ext);

		/// <summary>
		/// Validate certificate in context.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		/// <param name="sEKU">Validate certificate with specified OID of Key Enhanced Usage.</param>
		/// <returns>Context error value.</returns>
		X509ChainStatusFlags ValidateCertificate(X509Certificate2 cert, string sEKU = null);
		/// <summary>
		/// CRL update result.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		/// <param name="CRLCachePath">Download CRLs to folder</param>
		/// <returns>CRL update result.</returns>
		CRLUpdateResult UpdateCRLForCert(X509Certificate2 cert, string CRLCachePath = null);
		/// <summary>
		/// Find container name of certificate.
		/// </summary>
		/// <param name="cert">Certificate.</param>
		/// <returns>Container name.</returns>
		string FindContainerName(X509Certificate2 cert);
		/// <summary>
		/// Verify work of CryptoPro.
		/// </summary>
		/// <param name="Result">String representation of verification.</param>
		/// <returns>True if success.</returns>
		bool Test(out string Result);
		/// <summary>
		/// Verify work of CryptoPro.
		/// </summary>
		/// <param name="testSign">Test of sign.</param>
		/// <param name="testEncrypt">Test of encrypt.</param>
		/// <param name="Result">String representation of verification.</param>
		/// <returns>True if success.</returns>
		bool Test(bool testSign, bool testEncrypt, out string Result);
		#endregion
	}
}
