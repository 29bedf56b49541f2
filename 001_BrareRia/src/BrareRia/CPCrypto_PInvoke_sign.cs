using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        void _Sign(Stream data, Stream sign, string requiredEKU, SignCertIncludeMode mode, bool attached, bool append, string timeStampURL, string contentOID, Dictionary<string, object> signedAttrs, Dictionary<string, object> unsignedAttrs, bool allowDuplicate)
        {
            throw new NotImplementedException();
        }

        public byte[] DigestSign(byte[] digest, byte[] existingSign, SignCertIncludeMode mode, string TimeStampURL, string FileName, string SignComment)
        {
            throw new NotImplementedException();
        }

        public byte[] LowSign(byte[] hash)
        {
            throw new NotImplementedException();
        }

        public override void CounterSign(Stream sign, SignCertIncludeMode mode, int Signer)
        {
            throw new NotImplementedException();
        }
    }
}
