/*
 * Checks the distinguished name helpers of CPCrypto_PInvoke: splitting a subject string into OID
 * and value pairs, comparing two subjects under order and case options, mapping names to OIDs and
 * back, and comparing lists of extended key usage OIDs.
 */
using System.Collections.Generic;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    public class SubjectTests
    {
        private readonly CPCrypto_PInvoke crypto = new CPCrypto_PInvoke();

        [Fact]
        public void ParseSubjectSplitsOutsideQuotesAndMapsNamesToOids()
        {
            // Commas inside quotes do not split, doubled quotes become one and the outer quotes
            // go; CN and O become OIDs, the OID. prefix is dropped and the unknown name X stays as
            // written.
            var parts = crypto.ParseSubject("CN=Иванов, O=\"ООО \"\"Рога, копыта\"\"\", OID.1.2.643.100.1=1027700000000, X=y");

            Assert.Equal(new[]
            {
                new KeyValuePair<string, string>("2.5.4.3", "Иванов"),
                new KeyValuePair<string, string>("2.5.4.10", "ООО \"Рога, копыта\""),
                new KeyValuePair<string, string>("1.2.643.100.1", "1027700000000"),
                new KeyValuePair<string, string>("X", "y"),
            }, parts);
        }

        [Fact]
        public void CompareSubjectsHonoursOrderAndCaseOptions()
        {
            const string dn = "CN=Test, O=Org, C=RU";

            Assert.True(crypto.CompareSubjects(dn, "C=RU, OID.2.5.4.10=Org, 2.5.4.3=Test"));
            Assert.False(crypto.CompareSubjects(dn, "C=RU, O=Org, CN=Test", IgnoreDNOrder: false));
            Assert.True(crypto.CompareSubjects(dn, "CN=Test,O=Org,C=RU", IgnoreDNOrder: false));
            // Values are compared case-sensitively unless IgnoreCase is set.
            Assert.False(crypto.CompareSubjects(dn, "CN=TEST, O=Org, C=RU"));
            Assert.True(crypto.CompareSubjects(dn, "CN=TEST, O=Org, C=RU", IgnoreCase: true));
            // Without order, repeated parts must pair off one for one.
            Assert.False(crypto.CompareSubjects("OU=A, OU=A, CN=X", "OU=A, CN=X, CN=X"));
        }

        [Fact]
        public void GetDNOIDAndGetDNNameMapBothWays()
        {
            // Names are looked up case-insensitively and an unknown name comes back unchanged;
            // GetDNName adds the OID. prefix that ParseSubject strips.
            Assert.Equal("2.5.4.3", crypto.GetDNOID("cn"));
            Assert.Equal("1.2.643.100.3", crypto.GetDNOID("СНИЛС"));
            Assert.Equal("XYZ", crypto.GetDNOID("XYZ"));
            Assert.Equal("CN", crypto.GetDNName("2.5.4.3"));
            Assert.Equal("OID.1.2.3", crypto.GetDNName("1.2.3"));
        }

        [Fact]
        public void CompareEKUsIgnoresOrderSeparatorsAndSpaces()
        {
            Assert.True(crypto.CompareEKUs("1.3.6.1.5.5.7.3.2; 1.3.6.1.5.5.7.3.4", "1.3.6.1.5.5.7.3.4,1.3.6.1.5.5.7.3.2"));
            Assert.False(crypto.CompareEKUs("1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.2,1.3.6.1.5.5.7.3.4"));
            // A repeated OID does not make up for a missing one.
            Assert.False(crypto.CompareEKUs("1.3.6.1.5.5.7.3.2,1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.2,1.3.6.1.5.5.7.3.4"));
        }
    }
}
