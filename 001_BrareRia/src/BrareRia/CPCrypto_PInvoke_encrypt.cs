using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        public override void Encrypt(Stream plain, Stream encrypted, X509Certificate2[] sRcptCerts)
        {
            throw new NotImplementedException();
        }

        public override void Decrypt(Stream encrypted, Stream plain)
        {
            throw new NotImplementedException();
        }
    }
}
