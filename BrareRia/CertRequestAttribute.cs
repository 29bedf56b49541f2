/*
 * Holds one certificate request attribute: its OID, raw value bytes and display text.
 */
using System.Security.Cryptography;

namespace BrareRia
{
    public class CertRequestAttribute
    {
        public Oid Id { get; set; }
        public byte[] Value { get; set; }
        public string PrintableValue { get; set; }
    }
}
