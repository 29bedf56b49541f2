using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        public byte[] CreateCertRequest(ref string ContainerName, string ContainerPassword,
                                string DN, string EKUs, int KeySpec, int KeyUsage, int CALength, string AltName,
                                string Template, Dictionary<string, Dictionary<string, string>> policy, Dictionary<string, string> enrollment,
                                Dictionary<string, byte[]> Extensions, bool Exportable, bool IncludeDetails)
        {
            throw new NotImplementedException();
        }

        public CertRequestUserInfo ParseCertRequest(byte[] Request, out byte[] PubKey, out string PubKeyAlg, out string DN, out string EKUs, out int KeyUsage, out string AltName, out string DNTypeErrors)
        {
            throw new NotImplementedException();
        }

        public byte[] ExportContainer(X509Certificate2 cert, string ContainerName, string ContainerPassword, string ExchangePassword, bool ExportPFX)
        {
            throw new NotImplementedException();
        }

        public void DeleteContainer(string ContainerName)
        {
            throw new NotImplementedException();
        }
    }
}
