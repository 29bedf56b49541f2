/*
 * Holds the decoded fields of a certificate request: version, subject, public key algorithm with
 * parameters and key bytes, extensions, request attributes, requester details, enrollment
 * name-value pairs, signature algorithm with parameters, signature bytes, any attached signer
 * details and the raw request. Every member is a settable property with no logic.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrareRia
{
    public class ParsedCertRequest
    {
        public uint Version { get; set; }
        public Oid PubKeyAlg { get; set; }
        public Oid[] PubKeyAlgParams { get; set; }
        public byte[] PubKey { get; set; }
        public string Subject { get; set; }
        public X509Extension[] CertificateExtensions { get; set; }
        public CertRequestAttribute[] RequestAttributes { get; set; }
        public CertRequestUserInfo UserInfo { get; set; }
        public Dictionary<string, string> Enrollment { get; set; }
        public Oid SignAlg { get; set; }
        public Oid[] SignAlgParams { get; set; }
        public byte[] Sign { get; set; }
        public List<SignInfo> Signatures { get; set; }
        public byte[] RawRequest { get; set; }
    }
}
