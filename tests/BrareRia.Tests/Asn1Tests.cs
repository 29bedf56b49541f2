/*
 * Loads hand-built DER bytes into the library's ASN.1 types through the New, Get and Load helpers
 * and checks what they read. The cases are the bit text of a 320-bit BIT STRING, the depth limit
 * on nested SEQUENCEs, and a save and reload of an OCTET STRING whose tag is 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BrareRia;
using Xunit;

namespace BrareRia.Tests
{
    // The ASN.1 types are internal to the library, so the tests reach them through reflection.
    public class Asn1Tests
    {
        static object New(string type)
        {
            return Activator.CreateInstance(typeof(CPCrypto_PInvoke).Assembly.GetType("ASN1.Types." + type), new object[] { null });
        }

        static object Get(object o, string member)
        {
            var field = o.GetType().GetField(member);
            // A public field is tried first, then a property of that name.
            return field != null ? field.GetValue(o) : o.GetType().GetProperty(member).GetValue(o);
        }

        static int Load(object o, byte[] data, int maxLevel)
        {
            var load = o.GetType().GetMethod("Load", new[] { typeof(Stream), typeof(bool), typeof(int), typeof(int) });
            // Load returns the count of bytes read, which the tests compare with the input length.
            return (int)load.Invoke(o, new object[] { new MemoryStream(data), true, maxLevel, int.MaxValue });
        }

        [Fact]
        public async Task BitTextOfKeySizedBitStringIsRead()
        {
            // BIT STRING of 40 content bytes (320 bits), as a public key or signature
            var data = new byte[43];
            data[0] = 0x03;
            data[1] = 41;
            // Tag 0x03 with length 41, made of an unused-bits byte of 0 and 40 content bytes. The
            // only set bit is the lowest bit of the last byte, and the expected text puts it
            // first.
            data[42] = 0x01;
            var bits = New("BitString");
            Assert.Equal(data.Length, Load(bits, data, int.MaxValue));

            var read = Task.Run(() => (string)Get(bits, "sBitValue"));
            // The read runs on its own task and races a 10 second delay, so a hang fails the test
            // instead of stalling it.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("1" + new string('0', 319), await read);
        }

        [Fact]
        public void MaxLevelLimitsNestedChildren()
        {
            // SEQUENCE { SEQUENCE { SEQUENCE { INTEGER 5 } } }
            byte[] data = { 0x30, 0x07, 0x30, 0x05, 0x30, 0x03, 0x02, 0x01, 0x05 };
            var seq = New("Sequence");
            // With maxLevel 2 all 9 bytes are still read, but the innermost SEQUENCE keeps no
            // children.
            Assert.Equal(data.Length, Load(seq, data, 2));

            var level1 = ((IList)Get(seq, "m_aChilds"))[0];
            var level2 = ((IList)Get(level1, "m_aChilds"))[0];
            Assert.Empty((IList)Get(level2, "m_aChilds"));
        }

        [Fact]
        public void OctetStringWithTagZeroRoundTrips()
        {
            var octets = New("OctetString");
            octets.GetType().GetField("m_iTag").SetValue(octets, (byte?)0);
            ((List<byte>)Get(octets, "m_aByteValue")).AddRange(new byte[] { 1, 2, 3 });
            var saved = new MemoryStream();
            octets.GetType().GetMethod("Save").Invoke(octets, new object[] { saved });

            var loaded = New("OctetString");
            Assert.Equal((int)saved.Length, Load(loaded, saved.ToArray(), int.MaxValue));
            Assert.Equal(new byte[] { 1, 2, 3 }, (List<byte>)Get(loaded, "m_aByteValue"));
        }
    }
}
