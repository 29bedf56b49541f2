/*
 * Pairs a certificate's revocation date with its CRL reason code.
 */
using System;

namespace BrareRia
{
    public class CertificateRevokeInfo
    {
        public DateTime Date { get; set; }
        public CRLReason Reason { get; set; }
    }
}
