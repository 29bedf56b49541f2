/*
 * Holds the provider-selection part of a P/Invoke crypto wrapper. The constructor resolves a
 * provider type, choosing one by the current year when Auto is given, and sets CurrentProvider
 * from the InstalledProviders dictionary. It throws only when the caller named a type or provider.
 * The SwitchProvider overloads keep CurrentProvider if it already fits the requested algorithm OID
 * or type; otherwise they search all installed providers, clear _Version and log
 * CryptoProviderVersion. SetSelfCertificate stores the certificate and container data, then picks
 * a provider by the certificate's key algorithm.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;

namespace BrareRia
{
　　public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
　　{
    /// <summary>
    /// Pointer-sized numeric structure-type identifiers, named after the wincrypt constants, in the
    /// form CryptoAPI encode/decode calls accept in place of an OID string.
    /// </summary>
    private readonly IntPtr X509_CERT = new IntPtr(1);
    private readonly IntPtr X509_CERT_TO_BE_SIGNED = new IntPtr(2);
    private readonly IntPtr X509_CERT_CRL_TO_BE_SIGNED = new IntPtr(3);
    private readonly IntPtr X509_CERT_REQUEST_TO_BE_SIGNED = new IntPtr(4);
    private readonly IntPtr X509_EXTENSIONS = new IntPtr(5);
    private readonly IntPtr X509_PUBLIC_KEY_INFO = new IntPtr(8);
    private readonly IntPtr X509_UNICODE_ANY_STRING = new IntPtr(24);
    private readonly IntPtr X509_OBJECT_IDENTIFIER = new IntPtr(73);
    private readonly IntPtr X509_ENHANCED_KEY_USAGE = new IntPtr(36);
    private readonly IntPtr X509_ALTERNATE_NAME = new IntPtr(12);
    private readonly IntPtr X509_BASIC_CONSTRAINTS = new IntPtr(13);
    private readonly IntPtr X509_BASIC_CONSTRAINTS2 = new IntPtr(15);
    private readonly IntPtr X509_KEY_USAGE = new IntPtr(14);
    private readonly IntPtr X509_INTEGER = new IntPtr(27);
    private readonly IntPtr X509_SEQUENCE_OF_ANY = new IntPtr(34);
    private readonly IntPtr X509_BITS = new IntPtr(26);
    private readonly IntPtr PKCS_ATTRIBUTE = new IntPtr(22);
    private readonly IntPtr PKCS_ATTRIBUTES = new IntPtr(48);
    private readonly IntPtr PKCS7_SIGNER_INFO = new IntPtr(500);
    private readonly IntPtr CMC_DATA = new IntPtr(59);

    private readonly IntPtr OCSP_SIGNED_REQUEST = new IntPtr(65);
    private readonly IntPtr OCSP_REQUEST = new IntPtr(66);
    private readonly IntPtr OCSP_RESPONSE = new IntPtr(67);
    private readonly IntPtr OCSP_BASIC_SIGNED_RESPONSE = new IntPtr(68);
    private readonly IntPtr OCSP_BASIC_RESPONSE = new IntPtr(69);

    /// <summary>
    /// Maps distinguished-name attribute labels, both Latin short names and Russian labels, to OID
    /// strings. Several keys share one OID, for example "ИНН" and "INN", or "ИННЮЛ", "ИНН ЮЛ" and
    /// "INNLE". Lookups use the default case-sensitive comparer.
    /// </summary>
    private static Dictionary<string, string> dOIDConvert = new Dictionary<string, string>()
    {
      {   "E", "1.2.840.113549.1.9.1"}, 
      {   "C",   "2.5.4.6"}, 
      {   "S",   "2.5.4.8"}, 
      {   "STREET",   "2.5.4.9"}, 
      {   "L",   "2.5.4.7"}, 
      {   "O",   "2.5.4.10"}, 
      {   "OU",   "2.5.4.11"}, 
      {   "CN",   "2.5.4.3"}, 
      {   "DC",   "0.9.2342.19200300.100.1.25"}, 
      {   "T",   "2.5.4.12"}, 
      {   "I",   "2.5.4.43"}, 
      {   "G",   "2.5.4.42"}, 
      {   "SN",   "2.5.4.4"}, 
      {   "ИНН",   "1.2.643.3.131.1.1"}, 
      {   "ИННЮЛ",   "1.2.643.100.4"}, 
      {   "ИНН ЮЛ",   "1.2.643.100.4"}, 
      {   "ОГРН",   "1.2.643.100.1"}, 
      {   "ОГРНИП",   "1.2.643.100.5"}, 
      {   "СНИЛС",   "1.2.643.100.3"}, 
      {   "INN",   "1.2.643.3.131.1.1"}, 
      {   "INNLE",   "1.2.643.100.4"}, 
      {   "OGRN",   "1.2.643.100.1"}, 
      {   "OGRNIP",   "1.2.643.100.5"}, 
      {   "SNILS",   "1.2.643.100.3"}, 
      {   "Неструктурированный адрес",   "1.2.840.113549.1.9.8"}, 
      { "РНС ФСС", "1.2.643.3.141.1.1" },
      { "КП ФСС", "1.2.643.3.141.1.2" }
    };

        #region Object & Destructor
 
     private List<ContainerNames> ContainerNamesCache = new List<ContainerNames>();
 
     public CPCrypto_PInvoke(KnownProviders providerType = KnownProviders.Auto, string providerName = null)
     {
      Silent = false;
      storeLocation = StoreLocation.CurrentUser;
      CurrentProvider = null;
      // True when the caller asked for an explicit type or a non-empty name. With Auto and no
      // name, every failure below just leaves CurrentProvider null instead of throwing.
      bool mustCheck = (providerType != KnownProviders.Auto) || (!string.IsNullOrEmpty(providerName));
       
      // Auto resolves by the clock: before 2019 it picks CryptoPro2001, otherwise CryptoPro2012. A
      // run in 2024, for example, gets CryptoPro2012.
      if (providerType == KnownProviders.Auto)
      {
        // Default provider chosen by year
        if (DateTime.Now.Year < 2019)
        {
          providerType = KnownProviders.CryptoPro2001;
        }
        else
        {
          providerType = KnownProviders.CryptoPro2012;
 
        }
 
      }
 
      // InstalledProviders is keyed by the provider type cast to uint, and each value holds the
      // providers of that type.
      if (!InstalledProviders.ContainsKey((uint)providerType))
      {
        if (mustCheck) throw new Exception($"Неизвестный тип криптопровайдера: {providerType}. Установлены: {string.Join(", ", InstalledProviders.Select(a => a.Key))}");
        return;
      }
      var currentProviders = InstalledProviders[(uint)providerType];
 
      // A null name takes the first provider of the type. Any other name is matched
      // case-insensitively with invariant culture. An empty name matches only an empty provider
      // name, and since mustCheck ignores empty names, a miss returns silently.
      if (providerName == null)
       CurrentProvider = currentProviders.FirstOrDefault();
      else
       CurrentProvider = currentProviders.FirstOrDefault(a => String.Compare(a.CryptoProviderName, providerName, StringComparison.InvariantCultureIgnoreCase) == 0);
      if (CurrentProvider == null)
      {
        // The error lists the installed type keys, not provider names.
        if (mustCheck) throw new Exception($"Неизвестный криптопровайдер: {providerType} ({(providerName ?? "null")}). Установлены: {string.Join(", ", InstalledProviders.Select(a => a.Key))}");
        return;
      }
 
     }
 
     ~CPCrypto_PInvoke() { }

        #endregion
 
     /// <summary>
     /// Switches to a provider that supports the given algorithm, e.g. between GOST2001 and GOST2012
     /// </summary>
     public void SwitchProvider(string AlgOID, SwitchProviderAlg AlgType = SwitchProviderAlg.Key)
     {
 
      // Fast path: if the current provider already lists the OID, an exact ordinal string match,
      // in the list chosen by AlgType, nothing changes and nothing is logged.
      if (CurrentProvider != null)
      {
        var suitable = false;
        switch (AlgType)
        {
          case SwitchProviderAlg.Key:
            {
              suitable = CurrentProvider.KeyAlgs.Any(a => a.pszOID == AlgOID);
              break;
            }
          case SwitchProviderAlg.Hash:
            {
              suitable = CurrentProvider.HashAlgs.Any(a => a.pszOID == AlgOID);
              break;
            }
          case SwitchProviderAlg.Sign:
            {
              suitable = CurrentProvider.SignAlgs.Any(a => a.pszOID == AlgOID);
              break;
            }
          case SwitchProviderAlg.Encrypt:
            {
              suitable = CurrentProvider.EncAlgs.Any(a => a.pszOID == AlgOID);
              break;
            }
        }
        if (suitable) return;

      }
      // Searches providers of every installed type in dictionary enumeration order and takes the
      // first one listing the OID. An AlgType outside the four cases leaves this null and ends in
      // the exception below.
      ProviderInfo suitableProvider = null;
      switch (AlgType)
      {
        case SwitchProviderAlg.Key:
          {
            suitableProvider = InstalledProviders.SelectMany(a => a.Value).Where(a => a.KeyAlgs.Any(b => b.pszOID == AlgOID)).FirstOrDefault();
            break;
          }
        case SwitchProviderAlg.Hash:
          {
            suitableProvider = InstalledProviders.SelectMany(a => a.Value).Where(a => a.HashAlgs.Any(b => b.pszOID == AlgOID)).FirstOrDefault();
            break;
          }
        case SwitchProviderAlg.Sign:
          {
            suitableProvider = InstalledProviders.SelectMany(a => a.Value).Where(a => a.SignAlgs.Any(b => b.pszOID == AlgOID)).FirstOrDefault();
            break;
          }
        case SwitchProviderAlg.Encrypt:
          {
            suitableProvider = InstalledProviders.SelectMany(a => a.Value).Where(a => a.EncAlgs.Any(b => b.pszOID == AlgOID)).FirstOrDefault();
            break;
          }
      }
      if(suitableProvider == null) 
        throw new Exception($"Неизвестный криптопровайдер для алгоритма: {AlgOID}");

       
       
       // Runs both when the current provider lacked the algorithm and when CurrentProvider was
       // null.
       CurrentProvider = suitableProvider;
       _Version = null;
       LastLog += $"Выбран криптопровайдер {CryptoProviderVersion}\n";
      
     }
 
     /// <summary>
     /// Selects by numeric provider type. It returns early if the current provider already has that
     /// type; otherwise it takes the first provider listed under that key.
     /// </summary>
     public void SwitchProvider(uint provType)
     {
       if (CurrentProvider != null && CurrentProvider.CryptoProviderType == provType)
       {
         return;

       }
       var suitableProvider = InstalledProviders.Where(a=>a.Key==provType).SelectMany(a => a.Value, (entry, provider) => provider).FirstOrDefault();

 
 
       if (suitableProvider == null) 
         throw new Exception($"Неизвестный криптопровайдер: {provType}");



      CurrentProvider = suitableProvider;
      _Version = null;
      LastLog += $"Выбран криптопровайдер {CryptoProviderVersion}\n";
 
     }
 
     /// <summary>
     /// Установка собственного сертификата и выбор криптопровайдера по алгоритму его ключа
     /// </summary>
     public bool SetSelfCertificate(X509Certificate2 cert, System.Security.SecureString ContainerPassword = null, string ContainerName = null)
     {
      // Resetting the log here means it describes only this certificate and the provider switch
      // that follows.
      LastLog = "";
      this.cert = cert;
      this._ContPass = ContainerPassword;
      this._ContName = ContainerName;
      // A null certificate still overwrites the stored certificate, password and name with null,
      // then returns false without touching the provider.
      if (cert != null)
      {
        //занести в лог информацию о сертификате
        var l = $"Сертификат #{cert.Thumbprint} ({cert.Subject}) от {cert.NotBefore} до {cert.NotAfter}";
        LastLog += l + "\n";
        System.Diagnostics.Trace.TraceInformation(l);
        // A missing private key is only logged as a warning. Processing continues, and the final
        // return reports false.
        if (!cert.HasPrivateKey)
        {
          l = "нет закрытого ключа!";
          LastLog += l + "\n";
          System.Diagnostics.Trace.TraceWarning(l);
        }
        if (!string.IsNullOrEmpty(ContainerName))
        {
          // SetCertContainerName is called only for a non-empty container name, with IntPtr.Zero
          // as its first argument, before the provider is chosen.
          SetCertContainerName(IntPtr.Zero, cert, ContainerName);
        }

        // GetKeyAlgorithm yields the public-key algorithm OID string. If no installed provider
        // lists it, SwitchProvider throws, and the fields assigned above stay set.
        SwitchProvider(cert.GetKeyAlgorithm(), SwitchProviderAlg.Key);
        return this.cert.HasPrivateKey;
      }
       return false;
     }

   }
   
}
