/*
 * Carries the outcome of a CRL check: whether a CRL was present and valid, whether the certificate
 * is listed with its date and reason, CRL publication times, a text log and raw CRLs.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public class CRLUpdateResult
    {
        public bool CRLValid = false;
        public bool CRLPresent = false;
        public bool CertInCRL = false;
        public DateTime? RevokeDate = null;
        public CRLReason? RevokeReason = null;
        public DateTime? dtCRLNextPublish = null;
        public DateTime dtCRLExpire = DateTime.MinValue;
        public DateTime dtCRLUpdate = DateTime.MinValue;
        public string CRLUpdateLog = "";

        /// <summary>
        /// Maps string keys to raw CRL bytes, and starts empty rather than null.
        /// </summary>
        public Dictionary<string, byte[]> CRLs = new Dictionary<string, byte[]>();
    }
}
