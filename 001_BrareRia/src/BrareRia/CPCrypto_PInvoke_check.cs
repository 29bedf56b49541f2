using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        public override bool CheckHash(Stream file, Stream hash)
        {
            throw new NotImplementedException();
        }

        public SignInfo LowCheck(byte[] hash, byte[] value, X509Certificate2 certSign)
        {
            throw new NotImplementedException();
        }

        public List<string> GetSignerInfos(Stream sign)
        {
            throw new NotImplementedException();
        }

        public bool MergeSigns(Stream output, bool OnlyUnique, params Stream[] input)
        {
            throw new NotImplementedException();
        }

        public bool UnmergeSign(Stream input, int signNum, Stream output)
        {
            throw new NotImplementedException();
        }

        public void RemoveSignature(Stream sign, int SignNumber)
        {
            throw new NotImplementedException();
        }

        public void RemoveCertificate(Stream sign, int CertificateNumber)
        {
            throw new NotImplementedException();
        }
    }
}
