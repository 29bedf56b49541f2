/*
 * Decodes three kinds of CMS signed attribute into readable text and data, hashes data with the
 * native provider's CALG_GR3411 algorithm, and declares the structures used to marshal CryptoAPI
 * certificate, name, policy, CMC and recipient data. The two reference attributes copy the native
 * blob into RawData and parse it with the ASN1 type tree. They append one "\n* " line per accepted
 * entry to Value, and a parse failure replaces Value with an error text instead of throwing. The
 * countersignature attribute decodes the countersigner with CryptDecodeObject, looks up its
 * certificate, verifies the countersignature and parses the countersigner's attributes through
 * _GetAttributes. The structs mirror native layouts, so their field order and types must keep
 * matching.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using Microsoft.Win32;

namespace BrareRia
{
  public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
  {
    /// <summary>
    /// Builds Value as one text line per CRL reference that carries a crlIdentifier, giving its
    /// optional number, issue time, issuer and hash.
    /// </summary>
    public class SignCompleteRevocationRefsAttribute : SignAttribute
    {
      /// <summary>
      /// caBlob must point at cbData readable bytes for the duration of the call. The copy runs
      /// before the try block, so a failing copy propagates to the caller instead of becoming error
      /// text.
      /// </summary>
      internal SignCompleteRevocationRefsAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
        : base(crypto, Key)
      {
        RawData = new byte[caBlob.cbData];
        System.Runtime.InteropServices.Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);
        using (MemoryStream currStream = new MemoryStream(RawData))
        {
          try
          {
            // NewClass picks the ASN1 node type from the first byte, which is the outer tag, and
            // Load then reads the whole tree from the stream. An empty blob makes RawData[0]
            // throw, and the catch turns that into the error text.
            ASN1.Types.Base id_aa_ets_revocationRefs = ASN1.Types.Base.NewClass(null, RawData[0]);
            id_aa_ets_revocationRefs.Load(currStream, true);
            if (!(id_aa_ets_revocationRefs is ASN1.Types.Sequence))
              throw new Exception("Неверный формат CompleteRevocationRefs: " + id_aa_ets_revocationRefs.GetType().Name);
            // Value starts empty and every accepted reference is appended with a leading "\n* ". A
            // non-empty Value therefore begins with a newline, and an empty outer sequence leaves
            // Value as "".
            Value = "";
            foreach (var id_aa_ets_crlOcspRef in id_aa_ets_revocationRefs.m_aChilds)
            {
              if (!(id_aa_ets_crlOcspRef is ASN1.Types.Sequence))
                throw new Exception("Неверный формат CrlOcspRef: " + id_aa_ets_crlOcspRef.GetType().Name);
              // Each CrlOcspRef must have one or two children; any other count aborts the whole
              // attribute.
              if (id_aa_ets_crlOcspRef.m_aChilds.Count < 1 || id_aa_ets_crlOcspRef.m_aChilds.Count > 2)
                throw new Exception(string.Format("Неверный формат CrlOcspRef: {0}", id_aa_ets_crlOcspRef.m_aChilds.Count));
              // Only the child whose tag byte is 0xA0 (context-specific, constructed, number 0) is
              // read as the CRL list; any other child is ignored.
              var crlids = id_aa_ets_crlOcspRef.m_aChilds.FirstOrDefault(a => a.m_iType == 0xA0);
              if (crlids != null)
              {
                // Three levels are walked without type checks. Each idSeq is taken as one CRL
                // reference whose first child is the hash and whose optional second child is the
                // crlIdentifier; an idSeq with no children throws at the index and the whole
                // attribute becomes error text.
                foreach (var ids in crlids.m_aChilds)
                {
                  foreach (var id in ids.m_aChilds)
                  {
                    foreach (var idSeq in id.m_aChilds)
                    {
                      ASN1.Types.Base child = idSeq.m_aChilds[0];
                      string sHashValue;
                      ASN1.Types.OctetString oshHashValue;
                      // A bare OCTET STRING carries no algorithm, so it is labelled as SHA-1
                      // without any check.
                      if (child is ASN1.Types.OctetString)
                      {
                        sHashValue = "хэш (SHA-1): ";
                        oshHashValue = child as ASN1.Types.OctetString;
                      }
                      else if (child is ASN1.Types.Sequence)
                      {
                        // The SEQUENCE form must hold exactly two children: the algorithm
                        // identifier and the hash value.
                        if (child.m_aChilds.Count != 2)
                          throw new Exception(string.Format("Неверный формат otherCertHash: {0}", child.m_aChilds.Count));
                        var hashAlgorithm = child.m_aChilds[0];
                        if (!(hashAlgorithm is ASN1.Types.Sequence))
                          throw new Exception("Неверный формат hashAlgorithm: " + hashAlgorithm.GetType().Name);
                        // The algorithm identifier holds the OID and at most one parameter; the
                        // parameter is never read.
                        if (hashAlgorithm.m_aChilds.Count < 1 || hashAlgorithm.m_aChilds.Count > 2)
                          throw new Exception(string.Format("Неверный формат hashAlgorithm: {0}", hashAlgorithm.m_aChilds.Count));
                        var oidHashAlgorithm = hashAlgorithm.m_aChilds[0] as ASN1.Types.ObjectIdentifier;
                        if (oidHashAlgorithm == null)
                          throw new Exception("Неверный формат hashAlgorithm OID: " + hashAlgorithm.m_aChilds[0].GetType().Name);
                        // GetOid resolves the dotted OID. Its Value and, when known, its
                        // FriendlyName go into the label, e.g. "хэш (<oid> - <name>): ".
                        Oid hashOid = CPCrypto_PInvoke.GetOid(oidHashAlgorithm.sValue);
                        sHashValue = "хэш (" + hashOid.Value;
                        if (!string.IsNullOrEmpty(hashOid.FriendlyName))
                          sHashValue += " - " + hashOid.FriendlyName;
                        sHashValue += "): ";
                        oshHashValue = child.m_aChilds[1] as ASN1.Types.OctetString;
                        if (oshHashValue == null)
                          throw new Exception("Неверный формат hashValue OID: " + child.m_aChilds[1].GetType().Name);
                      }
                      else
                        throw new Exception("Неверный формат crlHash: " + child.GetType().Name);
                      // Hash bytes are printed as lower-case two-digit hex separated by spaces, so
                      // bytes 0x0A, 0xFF give "0a ff".
                      sHashValue += String.Join(" ", oshHashValue.m_aByteValue.Select(a => a.ToString("x2")));
                      // A reference holding only a hash adds nothing to Value; only references
                      // with a crlIdentifier produce a line.
                      if (idSeq.m_aChilds.Count > 1)
                      {
                        var crlIdentifier = idSeq.m_aChilds[1];
                        if (!(crlIdentifier is ASN1.Types.Sequence))
                          throw new Exception("Неверный формат crlIdentifier: " + crlIdentifier.GetType().Name);
                        // The crlIdentifier is read as issuer, issue time and an optional CRL
                        // number, in that order.
                        if (crlIdentifier.m_aChilds.Count < 1 || crlIdentifier.m_aChilds.Count > 3)
                          throw new Exception(string.Format("Неверный формат crlIdentifier: {0}", crlIdentifier.m_aChilds.Count));
                        var crlissuer = crlIdentifier.m_aChilds[0] as ASN1.Types.Sequence;
                        if (crlissuer == null)
                          throw new Exception("Неверный формат crlissuer: " + crlIdentifier.m_aChilds[0].GetType().Name);
                        // The issue time must be a UTCTime node; any other time type is rejected
                        // with an error.
                        var crlIssuedTime = crlIdentifier.m_aChilds[1] as ASN1.Types.UTCTime;
                        if (crlIssuedTime == null)
                          throw new Exception("Неверный формат crlIssuedTime: " + crlIdentifier.m_aChilds[1].GetType().Name);
                        // crlnumber stays null when there are only two children, but a third child
                        // of a non-Integer type is an error rather than being skipped.
                        var crlnumber = (crlIdentifier.m_aChilds.Count > 2) ? crlIdentifier.m_aChilds[2] as ASN1.Types.Integer : null;
                        if (crlIdentifier.m_aChilds.Count > 2 && crlnumber == null)
                          throw new Exception("Неверный формат crlNumber: " + crlIdentifier.m_aChilds[2].GetType().Name);
                        string strLine = "Список отозванных сертификатов";
                        if (crlnumber != null)
                          strLine += string.Format(" #{0}", crlnumber.iValue);
                        // dtValue is converted to UTC before formatting, so the printed time
                        // matches the "UTC" suffix whatever the node's DateTimeKind.
                        strLine += string.Format(", выпущен {0} UTC", crlIssuedTime.dtValue.ToUniversalTime());
                        string sIssuer = "";
                        // i starts at -1 so that the increment at the top of the loop gives index
                        // 0 for the first RDN in the error messages.
                        int i = -1;
                        foreach (var rdn in crlissuer.m_aChilds)
                        {
                          i++;
                          if (rdn.m_aChilds.Count == 0)
                            throw new Exception(string.Format("Неверный формат crlissuer.child[{0}]: no childs", i));
                          // Only the first attribute of each RDN is printed, and it must have both
                          // an OID and a value. Further attributes of a multi-valued RDN are
                          // ignored.
                          if (rdn.m_aChilds[0].m_aChilds.Count < 2)
                            throw new Exception(string.Format("Неверный формат crlissuer.child[{0}]: no subchilds", i));
                          ASN1.Types.ObjectIdentifier oidObj = rdn.m_aChilds[0].m_aChilds[0] as ASN1.Types.ObjectIdentifier;
                          // The value must be an ASN1.Types.OctetString or a type derived from it;
                          // anything else fails the null check below.
                          ASN1.Types.OctetString osValue = rdn.m_aChilds[0].m_aChilds[1] as ASN1.Types.OctetString;
                          if (oidObj == null)
                            throw new Exception(string.Format("Неверный формат crlissuer.child[{0}]: oid is null", i));
                          if (osValue == null)
                            throw new Exception(string.Format("Неверный формат crlissuer.child[{0}]: value is null", i));
                          // Issuer parts are joined as "OID=value, OID=value" in encoded order,
                          // with no separator before the first.
                          if (!string.IsNullOrEmpty(sIssuer)) sIssuer += ", ";
                          sIssuer += oidObj.sValue + "=" + osValue.GetPrintableValue(false);
                        }
                        strLine += ", издатель " + sIssuer;
                        strLine += ", " + sHashValue;
                        // Each line becomes "* " + CRL text, optional "#number", issue time,
                        // issuer and hash label, so one attribute can yield several lines.
                        Value += "\n* " + strLine;
                      }
                    }
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            // Any exception in the try block replaces everything accumulated in Value with this
            // message, so partial results are discarded while RawData stays filled.
            Value = "Ошибка при разборе атрибута: " + ex.Message;
          }
        }
      }
    }
    /// <summary>
    /// Parses a CompleteCertificateRefs value into a list of hash references (Values) and a text
    /// Value with one line per reference.
    /// </summary>
    public class SignCompleteCertificateRefsAttribute : SignAttribute
    {
      /// <summary>
      /// Receives one CertRefInfo per OtherCertID parsed before a failure. On error, the earlier
      /// entries stay in the list while Value is overwritten with the error text.
      /// </summary>
      public List<CertRefInfo> Values { get; private set; }

      /// <summary>
      /// This constructor fills only HashAlgOid and HashValue of each entry.
      /// </summary>
      public class CertRefInfo
      {
        public string HashAlgOid { get; set; }
        public byte[] HashValue { get; set; }
        public string IssuerName { get; set; }
        public string IssuerSerial { get; set; }
      }

      internal SignCompleteCertificateRefsAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlob)
        : base(crypto, Key)
      {
        Values = new List<CertRefInfo>();
        RawData = new byte[caBlob.cbData];
        System.Runtime.InteropServices.Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);
        using (MemoryStream currStream = new MemoryStream(RawData))
        {
          try
          {
            ASN1.Types.Base id_aa_ets_certificateRefs = ASN1.Types.Base.NewClass(null, RawData[0]);
            id_aa_ets_certificateRefs.Load(currStream, true);
            if (!(id_aa_ets_certificateRefs is ASN1.Types.Sequence))
              throw new Exception("Неверный формат CompleteCertificateRefs: " + id_aa_ets_certificateRefs.GetType().Name);
            Value = "";
            foreach (var otherCertID in id_aa_ets_certificateRefs.m_aChilds)
            {
              if (!(otherCertID is ASN1.Types.Sequence))
                throw new Exception("Неверный формат otherCertID: " + otherCertID.GetType().Name);
              // An OtherCertID has one or two children; only the first, the hash, is read here.
              if (otherCertID.m_aChilds.Count < 1 || otherCertID.m_aChilds.Count > 2)
                throw new Exception(string.Format("Неверный формат otherCertID: {0}", otherCertID.m_aChilds.Count));
              string sIssuer = "";
              string sHashValue = "";
              var otherCertHash = otherCertID.m_aChilds[0];
              ASN1.Types.OctetString oshHashValue;
              var info = new CertRefInfo();
              if (otherCertHash is ASN1.Types.OctetString)
              {
                // This fixed OID is used for the bare OCTET STRING form, the same case the
                // revocation parser labels SHA-1. It keeps HashAlgOid non-null so that GetOid
                // below can label it.
                info.HashAlgOid = "1.3.14.3.2.26";
                oshHashValue = otherCertHash as ASN1.Types.OctetString;
              }
              else if (otherCertHash is ASN1.Types.Sequence)
              {
                if (otherCertHash.m_aChilds.Count != 2)
                  throw new Exception(string.Format("Неверный формат otherCertHash: {0}", otherCertHash.m_aChilds.Count));
                var hashAlgorithm = otherCertHash.m_aChilds[0];
                if (!(hashAlgorithm is ASN1.Types.Sequence))
                  throw new Exception("Неверный формат hashAlgorithm: " + hashAlgorithm.GetType().Name);
                if (hashAlgorithm.m_aChilds.Count < 1 || hashAlgorithm.m_aChilds.Count > 2)
                  throw new Exception(string.Format("Неверный формат hashAlgorithm: {0}", hashAlgorithm.m_aChilds.Count));
                var oidHashAlgorithm = hashAlgorithm.m_aChilds[0] as ASN1.Types.ObjectIdentifier;
                if (oidHashAlgorithm == null)
                  throw new Exception("Неверный формат hashAlgorithm OID: " + hashAlgorithm.m_aChilds[0].GetType().Name);
                // In the SEQUENCE form, the dotted OID string is stored as given, without
                // resolving it.
                info.HashAlgOid = oidHashAlgorithm.sValue;
                oshHashValue = otherCertHash.m_aChilds[1] as ASN1.Types.OctetString;
                if (oshHashValue == null)
                  throw new Exception("Неверный формат hashValue OID: " + otherCertHash.m_aChilds[1].GetType().Name);
              }
              else
                throw new Exception("Неверный формат otherCertHash: " + otherCertHash.GetType().Name);
              // ToArray gives each CertRefInfo its own array, separate from the parsed ASN1 node.
              info.HashValue = oshHashValue.m_aByteValue.ToArray();
              Oid hashOid = CPCrypto_PInvoke.GetOid(info.HashAlgOid);
              sHashValue = "хэш (" + hashOid.Value;
              if (!string.IsNullOrEmpty(hashOid.FriendlyName))
                sHashValue += " - " + hashOid.FriendlyName;
              sHashValue += "): ";
              // The hash label uses the same lower-case spaced hex format as the revocation
              // references, e.g. "0a ff".
              sHashValue += String.Join(" ", oshHashValue.m_aByteValue.Select(a => a.ToString("x2")));
              Values.Add(info);
              // The Where filter drops empty parts before joining, so a line never starts with a
              // stray ", ".
              Value += "\n* " + string.Join(", ", new[] { sIssuer, sHashValue }.Where(a => !string.IsNullOrEmpty(a)));
            }
          }
          catch (Exception ex)
          {
            // Unlike Value, Values keeps the entries added before the failure.
            Value = "Ошибка при разборе атрибута: " + ex.Message;
          }
        }
      }
    }

    /// <summary>
    /// Verifies one countersignature found in a signed message and exposes the outcome, the signer
    /// certificate and the countersigner's own attributes through signInfo and Value.
    /// </summary>
    public class SignCountersignAttribute : SignAttribute, ISignCountersignAttribute, ISignAttribute
    {
      public SignInfo signInfo { get; private set; }

      /// <summary>
      /// caBlobSign is the encoded signature that was countersigned, caBlob is the encoded
      /// countersigner SignerInfo, and hMsg is the open message. hMsg supplies both the certificate
      /// store and the attribute parsing, so the caller must keep it and both blobs valid during
      /// the constructor.
      /// </summary>
      internal SignCountersignAttribute(CPCrypto_PInvoke crypto, string Key, CRYPTOAPI_BLOB caBlobSign, CRYPTOAPI_BLOB caBlob, IntPtr hMsg)
        : base(crypto, Key)
      {
        // Opens a read-only store over the certificates carried inside the message itself.
        var store = NativeMethods.CertOpenStore(CERT_STORE_PROV_MSG, PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING, IntPtr.Zero, CERT_STORE_READONLY_FLAG, hMsg);
        if (store == IntPtr.Zero)
          throw new CryptoException("Ошибка при открытии сертификатов в подписи", new Win32Exception(Marshal.GetLastWin32Error()));
        RawData = new byte[caBlob.cbData];
        System.Runtime.InteropServices.Marshal.Copy(caBlob.pbData, RawData, 0, (int)caBlob.cbData);
        uint cbCounterSigner = 0;
        // The first decode passes a null buffer and only reports the required size in
        // cbCounterSigner; the second call below fills a buffer of that size.
        if (!NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, CMS_SIGNER_INFO, caBlob.pbData, caBlob.cbData, 0, IntPtr.Zero, ref cbCounterSigner))
          throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));
        using (MemoryManager mmCounterSigner = new MemoryManager())
        {
          // The decoded CMSG_CMS_SIGNER_INFO holds pointers into this buffer, so csinfo, pSignerId and
          // the attribute reads below must all stay inside this using block.
          IntPtr pbCounterSigner = mmCounterSigner.Alloc(cbCounterSigner, false);
          if (!NativeMethods.CryptDecodeObject(CRYPT_ASN_ENCODING, CMS_SIGNER_INFO, caBlob.pbData, caBlob.cbData, 0, pbCounterSigner, ref cbCounterSigner))
            throw new CryptoException("Ошибка при открытии подписи", new Win32Exception(Marshal.GetLastWin32Error()));
          // signInfo is created before the certificate lookup so that both the not-found path and
          // the verified path report through it. Present is true even when no certificate is
          // found.
          this.signInfo = new SignInfo(false) { Present = true };
          var csinfo = (CMSG_CMS_SIGNER_INFO)Marshal.PtrToStructure(pbCounterSigner, typeof(CMSG_CMS_SIGNER_INFO));
          // CERT_FIND_CERT_ID takes a pointer to a CERT_ID, so the SignerId struct is copied into
          // memory owned by mmCounterSigner.
          IntPtr pSignerId = mmCounterSigner.AllocData(csinfo.SignerId);
          var pCertContext = NativeMethods.CertFindCertificateInStore(store, PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING, 0u, CERT_FIND_CERT_ID, pSignerId, IntPtr.Zero);
          // A found context stays valid after its store is closed.
          NativeMethods.CertCloseStore(store, 0);
          // The lookup order is the message's own certificates, then the current user's
          // AddressBook store, then the local machine's; the first match wins.
          if (pCertContext == IntPtr.Zero)
          {
            var hAddrBook = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
            hAddrBook.Open(OpenFlags.ReadOnly);
            pCertContext = NativeMethods.CertFindCertificateInStore(hAddrBook.StoreHandle, PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING, 0u, CERT_FIND_CERT_ID, pSignerId, IntPtr.Zero);
            hAddrBook.Close();
          }
          if (pCertContext == IntPtr.Zero)
          {
            var hAddrBook = new X509Store(StoreName.AddressBook, StoreLocation.LocalMachine);
            hAddrBook.Open(OpenFlags.ReadOnly);
            pCertContext = NativeMethods.CertFindCertificateInStore(hAddrBook.StoreHandle, PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING, 0u, CERT_FIND_CERT_ID, pSignerId, IntPtr.Zero);
            hAddrBook.Close();
          }
          // Without a certificate no verification is attempted: Valid is false, the attributes are
          // not parsed, and the constructor returns early.
          if (pCertContext == IntPtr.Zero)
          {
            signInfo.Valid = false;
            signInfo.Error = "Ошибка при получении сертификата подписанта";
            Value = signInfo.ToString();
            return;
          }
          // The CERT_CONTEXT header is read only to reach pCertInfo, whose public key the
          // verification call uses.
          var certContext = (CERT_CONTEXT)System.Runtime.InteropServices.Marshal.PtrToStructure(pCertContext, typeof(CERT_CONTEXT));
          signInfo.cert = new X509Certificate2(pCertContext);
          // The countersigner blob is verified against the countersigned signature using the
          // certificate's CERT_INFO; the result is kept in bError before the context is freed.
          bool bError = !NativeMethods.CryptMsgVerifyCountersignatureEncoded(IntPtr.Zero, PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING, caBlobSign.pbData, caBlobSign.cbData, caBlob.pbData, caBlob.cbData, certContext.pCertInfo);
          // signInfo.cert holds its own copy of the context; the found one is freed.
          NativeMethods.CertFreeCertificateContext(pCertContext);
          if (bError)
          {
            signInfo.Valid = false;
            // The Win32Exception built from the last error supplies both the numeric code and the
            // message stored in signInfo.
            var ex = new Win32Exception(Marshal.GetLastWin32Error());
            signInfo.SignErrorCode = ex.NativeErrorCode;
            signInfo.Error = ex.Message;
          }
          else
          {
            signInfo.Valid = true;
          }
          // Both attribute sets come from the decoded csinfo, so they must be read while
          // mmCounterSigner's buffer is still alive.
          signInfo.AAttrs = crypto._GetAttributes(hMsg, null, caBlob, 0, csinfo.AuthAttrs);
          signInfo.UAttrs = crypto._GetAttributes(hMsg, null, caBlob, 0, csinfo.UnauthAttrs);
          // Value is set on the success and failure paths alike, so the attribute text always
          // reflects the verification result.
          Value = signInfo.ToString();
        }
      }
    }

    private class SignHashInfo
    {
      public string Hash { get; set; }
      public string Serial { get; set; }
      public string Issuer { get; set; }
      public string Alg { get; set; }
    }
    private class ContainerNames
    {
      public string Name { get; set; }
      public string Unique { get; set; }
      public string FQCN { get; set; }
    }
    /// <summary>
    /// One status entry keyed by issuer hashes and serial. The revocation fields stay null unless
    /// they are set.
    /// </summary>
    public class OCSPResponseEntry
    {
      public uint state = 2;
      public byte[] issuerNameSha1;
      public byte[] issuerKeySha1;
      public string serial;
      /// <summary>
      /// stateDate defaults to the local time at which the entry is constructed, not UTC.
      /// </summary>
      public DateTime stateDate = DateTime.Now;
      public DateTime? nextStateDate;
      public CRLReason? revokeReason = null;
      public DateTime? revokeDate = null;
    }

#region GOST3411_1994 support

    /// <summary>
    /// Adapts a CryptoAPI hash object to HashAlgorithm. Each instance owns one provider context and
    /// one hash handle, and these are replaced on every Initialize.
    /// </summary>
    public sealed class Gost341194CSP : HashAlgorithm
    {
      /// <summary>
      /// Owns the temporary native buffers used by HashCore and HashFinal.
      /// </summary>
      MemoryManager mm = new MemoryManager();
      IntPtr hCryptProv = IntPtr.Zero;
      IntPtr hHash = IntPtr.Zero;

      public Gost341194CSP()
      {
        // HashSizeValue is in bits, so 256 means a 32-byte result.
        HashSizeValue = 256;
        // Initialize runs here so a new instance can hash at once. HashAlgorithm also calls it
        // again after completing a hash, which is why Initialize first frees the old handles.
        Initialize();
      }

      protected override void Dispose(bool disposing)
      {
        // Each handle is zeroed after release, so a second Dispose skips the native calls.
        if (hHash != IntPtr.Zero) NativeMethods.CryptDestroyHash(hHash); hHash = IntPtr.Zero;
        if (hCryptProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hCryptProv, 0); hCryptProv = IntPtr.Zero;
        mm.Dispose();
      }

      public override void Initialize()
      {
        // The hash is destroyed before its provider context is released, since the hash handle
        // belongs to that context.
        if (hHash != IntPtr.Zero) NativeMethods.CryptDestroyHash(hHash); hHash = IntPtr.Zero;
        if (hCryptProv != IntPtr.Zero) NativeMethods.CryptReleaseContext(hCryptProv, 0); hCryptProv = IntPtr.Zero;
        // CRYPT_VERIFYCONTEXT gives a context without a key container, which is enough for
        // hashing; a failure here leaves hHash zero.
        if (!NativeMethods.CryptAcquireContext(out hCryptProv, null, null, PROV_GOST_2001_DH, CRYPT_VERIFYCONTEXT))
          throw new CryptoException("Не удалось получить контекст криптопровайдера!", new Win32Exception(Marshal.GetLastWin32Error()));
        if (!NativeMethods.CryptCreateHash(hCryptProv, CALG_GR3411, IntPtr.Zero, 0, out hHash))
          throw new CryptoException("Не удалось создать хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
      }

      protected override void HashCore(byte[] array, int ibStart, int cbSize)
      {
        // Only the cbSize bytes from ibStart are copied to native memory, and freed once hashed.
        IntPtr pbData = mm.AllocData(array, ibStart, cbSize);
        try
        {
          // Data is fed into the native hash incrementally, so HashCore may run many times before
          // HashFinal.
          if (!NativeMethods.CryptHashData(hHash, pbData, (uint)cbSize, 0))
            throw new CryptoException("Не удалось вычислить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        finally
        {
          mm.Free(pbData);
        }
      }

      protected override byte[] HashFinal()
      {
        uint cbHash = 0;
        // Same two-call pattern as the decode: the first call reports the size and the second
        // fills the buffer.
        if (!NativeMethods.CryptGetHashParam(hHash, HP_HASHVAL, IntPtr.Zero, ref cbHash, 0))
          throw new CryptoException("Не удалось получить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
        var pbHash = mm.Alloc(cbHash, false);
        try
        {
          if (!NativeMethods.CryptGetHashParam(hHash, HP_HASHVAL, pbHash, ref cbHash, 0))
            throw new CryptoException("Не удалось получить хэш!", new Win32Exception(Marshal.GetLastWin32Error()));
          // The returned length is whatever the provider reports, not a value derived from
          // HashSizeValue.
          byte[] hash = new byte[cbHash];
          Marshal.Copy(pbHash, hash, 0, hash.Length);
          return hash;
        }
        finally
        {
          mm.Free(pbHash);
        }
      }
    }
#endregion

#region struct CERT_*
    /// <summary>
    /// pCertInfo points at the CERT_INFO owned by the native context and is only usable while that
    /// context is alive.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CERT_CONTEXT
    {
      public uint dwCertEncodingType;
      public IntPtr pbCertEncoded;
      public uint cbCertEncoded;
      public IntPtr pCertInfo;
      public IntPtr hCertStore;
    }

    /// <summary>
    /// pszObjId is marshaled as an ANSI string pointer, and fCritical uses the default 4-byte BOOL
    /// marshaling for bool fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_EXTENSION
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszObjId;
      public bool fCritical;
      public CRYPTOAPI_BLOB Value;
    }

    /// <summary>
    /// rgExtension points to cExtension consecutive CERT_EXTENSION structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_EXTENSIONS
    {
      public uint cExtension;
      public IntPtr rgExtension;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CERT_ISSUER_SERIAL_NUMBER
    {
      public CRYPTOAPI_BLOB Issuer;
      public CRYPTOAPI_BLOB SerialNumber;
    }

    /// <summary>
    /// dwIdChoice tells which member of the Value union is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_ID
    {
      public uint dwIdChoice;
      public CERT_ID_UNION Value;
    }
    /// <summary>
    /// Explicit layout places every member at offset 0, matching the native union. Its size follows
    /// the largest member, the two-blob issuer and serial number.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct CERT_ID_UNION
    {
      [FieldOffset(0)]
      public CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
      [FieldOffset(0)]
      public CRYPTOAPI_BLOB KeyId;
      [FieldOffset(0)]
      public CRYPTOAPI_BLOB HashId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CERT_PUBLIC_KEY_INFO
    {
      public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
      public CRYPT_BIT_BLOB PublicKey;
    }

    /// <summary>
    /// Field order must match the native CERT_INFO exactly, because instances are read from native
    /// memory with PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_INFO
    {
      public uint dwVersion;
      public CRYPTOAPI_BLOB SerialNumber;
      public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
      public CRYPTOAPI_BLOB Issuer;
      public System.Runtime.InteropServices.ComTypes.FILETIME NotBefore;
      public System.Runtime.InteropServices.ComTypes.FILETIME NotAfter;
      public CRYPTOAPI_BLOB Subject;
      public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
      public CRYPT_BIT_BLOB IssuerUniqueId;
      public CRYPT_BIT_BLOB SubjectUniqueId;
      public uint cExtension;
      public IntPtr rgExtension;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_RDN
    {
      public uint cRDNAttr;
      public IntPtr rgRDNAttr;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_REQUEST_INFO
    {
      public uint dwVersion;
      public CRYPTOAPI_BLOB Subject;
      public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
      public uint cAttribute;
      public IntPtr rgAttribute;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_SIGNED_CONTENT_INFO
    {
      public CRYPTOAPI_BLOB ToBeSigned;
      public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
      public CRYPT_BIT_BLOB Signature;
    }

    /// <summary>
    /// pszObjId is left as a raw pointer, so its string has to be read manually; fMinorVersion is
    /// marshaled as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CERT_TEMPLATE_EXT
    {
      public IntPtr pszObjId;
      public uint dwMajorVersion;
      [MarshalAs(UnmanagedType.Bool)]
      public bool fMinorVersion;
      public uint dwMinorVersion;
    }
    #endregion

#region struct CERT_AUTHORITY_INFO_ACCESS
    /// <summary>
    /// rgAccDescr points to cAccDescr consecutive CERT_ACCESS_DESCRIPTION entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_AUTHORITY_INFO_ACCESS
    {
      public uint cAccDescr;
      public IntPtr rgAccDescr;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CERT_ACCESS_DESCRIPTION
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszAccessMethod;
      public CERT_ALT_NAME_ENTRY AccessLocation;
    }

    /// <summary>
    /// dwAltNameChoice tells which member of the union below is valid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_ALT_NAME_ENTRY
    {
      public uint dwAltNameChoice;
      public CERT_ALT_NAME_ENTRY_UNION Value;
    }
    /// <summary>
    /// All members overlap at offset 0. String members are raw pointers that must be read according
    /// to the choice value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    struct CERT_ALT_NAME_ENTRY_UNION
    {
      [FieldOffset(0)]
      internal IntPtr pOtherName;
      [FieldOffset(0)]
      internal IntPtr pwszRfc822Name;
      [FieldOffset(0)]
      internal IntPtr pwszDNSName;
      [FieldOffset(0)]
      internal CRYPTOAPI_BLOB DirectoryName;
      [FieldOffset(0)]
      internal IntPtr pwszURL;
      [FieldOffset(0)]
      internal CRYPTOAPI_BLOB IPAddress;
      [FieldOffset(0)]
      internal IntPtr pszRegisteredID;
    }
    /// <summary>
    /// rgAltEntry points to cAltEntry consecutive CERT_ALT_NAME_ENTRY structures.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_ALT_NAME_INFO
    {
      public uint cAltEntry;
      public IntPtr rgAltEntry;
    }
#endregion

#region struct CERT_NAME_INFO
    /// <summary>
    /// rgRDN points to cRDN CERT_RDN entries, each of which in turn points to its CERT_RDN_ATTR
    /// array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_NAME_INFO
    {
      public uint cRDN;
      public IntPtr rgRDN;
    }

    /// <summary>
    /// dwValueType tells how the bytes in Value are to be interpreted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_RDN_ATTR
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszObjId;
      public uint dwValueType;
      public CRYPTOAPI_BLOB Value;
    }
#endregion

#region struct CERT_POLICIES_INFO
    /// <summary>
    /// rgPolicyInfo points to cPolicyInfo CERT_POLICY_INFO entries, each with its own qualifier
    /// array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_POLICIES_INFO
    {
      public uint cPolicyInfo;
      public IntPtr rgPolicyInfo;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CERT_POLICY_INFO
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszPolicyIdentifier;
      public uint cPolicyQualifier;
      public IntPtr rgPolicyQualifier;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_POLICY_QUALIFIER_INFO
    {
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszPolicyQualifierId;
      public CRYPTOAPI_BLOB Qualifier;
    }
#endregion

#region struct CERT_AUTHORITY_KEY_ID2_INFO
    /// <summary>
    /// AuthorityCertIssuer is embedded by value, so its count and pointer sit inline between the
    /// two blobs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_AUTHORITY_KEY_ID2_INFO
    {
      public CRYPTOAPI_BLOB KeyId;
      public CERT_ALT_NAME_INFO AuthorityCertIssuer;
      public CRYPTOAPI_BLOB AuthorityCertSerialNumber;
    }
#endregion

#region struct CERT_BASIC_CONSTRAINTS2_INFO
    /// <summary>
    /// Both flags are 4-byte BOOLs; dwPathLenConstraint is meaningful only when fPathLenConstraint
    /// is true.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CERT_BASIC_CONSTRAINTS2_INFO
    {
      [MarshalAs(UnmanagedType.Bool)]
      public bool fCA;
      [MarshalAs(UnmanagedType.Bool)]
      public bool fPathLenConstraint;
      public uint dwPathLenConstraint;
    }
#endregion

#region struct CMC_*
    /// <summary>
    /// Holds four independent count-and-pointer pairs, one for each kind of tagged body part.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CMC_DATA_INFO
    {
      public uint cTaggedAttribute;
      public IntPtr rgTaggedAttribute;
      public uint cTaggedRequest;
      public IntPtr rgTaggedRequest;
      public uint cTaggedContentInfo;
      public IntPtr rgTaggedContentInfo;
      public uint cTaggedOtherMsg;
      public IntPtr rgTaggedOtherMsg;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct CMC_TAGGED_ATTRIBUTE
    {
      public uint dwBodyPartID;
      public CRYPT_ATTRIBUTE Attribute;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CMC_TAGGED_CERT_REQUEST
    {
      public uint dwBodyPartID;
      public CRYPTOAPI_BLOB SignedCertRequest;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CMC_TAGGED_CONTENT_INFO
    {
      public uint dwBodyPartID;
      public CRYPTOAPI_BLOB EncodedContentInfo;
    }

    /// <summary>
    /// CharSet is Unicode, but the explicit LPStr on pszObjId overrides it, so the OID stays an
    /// ANSI string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CMC_TAGGED_OTHER_MSG
    {
      public uint dwBodyPartID;
      [MarshalAs(UnmanagedType.LPStr)]
      public string pszObjId;
      public CRYPTOAPI_BLOB Value;
    }

    /// <summary>
    /// dwTaggedRequestChoice tells what kind of structure pTaggedCertRequest points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CMC_TAGGED_REQUEST
    {
      public uint dwTaggedRequestChoice;
      public IntPtr pTaggedCertRequest;
    }
#endregion

    /// <summary>
    /// dwRecipientChoice tells which recipient structure pRecipientInfo points to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CMSG_CMS_RECIPIENT_INFO
    {
      public uint dwRecipientChoice;
      public IntPtr pRecipientInfo;
    }
  }
}
