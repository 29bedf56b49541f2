using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public partial class CPCrypto_PInvoke : CPCrypto_Base, ICPCrypto
    {
        public TimeRequestInfo ParseTimeRequest(byte[] Request)
        {
            throw new NotImplementedException();
        }

        public byte[] CreateTimeRequest(TimeRequestInfo tsi)
        {
            throw new NotImplementedException();
        }

        public TimeStampTokenInfo ParseTimeStampToken(byte[] timestamp)
        {
            throw new NotImplementedException();
        }

        TimeStampTokenInfo ParseTimeStampToken(byte[] timestamp, bool checkSign)
        {
            throw new NotImplementedException();
        }

        public byte[] CreateTimeStampToken(TimeStampTokenInfo tsi, SignCertIncludeMode mode)
        {
            throw new NotImplementedException();
        }

        public TimeStampResponseInfo ParseTimeStampResponse(byte[] timestamp)
        {
            throw new NotImplementedException();
        }

        public byte[] CreateTimeStampResponse(TimeStampResponseInfo tsi, SignCertIncludeMode mode)
        {
            throw new NotImplementedException();
        }

        TimeStampResponseInfo GetTimestampForData(string url, int timeout, byte[] data, bool certReq)
        {
            throw new NotImplementedException();
        }

        public int AddTimeStamp(Stream sign, int Signer, string TimeStampURL, int Timeout, string Policy)
        {
            throw new NotImplementedException();
        }
    }
}
