using System;
using System.Collections.Generic;
using Xunit;

namespace LicznikMigawki.Tests {

    public class ReaderTests {
        static byte[] Rec(uint type, params uint[] fields) {
            byte[] r = new byte[8 + 4 * fields.Length];
            BitConverter.GetBytes((uint)r.Length).CopyTo(r, 0);
            BitConverter.GetBytes(type).CopyTo(r, 4);
            for (int i = 0; i < fields.Length; i++) BitConverter.GetBytes(fields[i]).CopyTo(r, 8 + 4 * i);
            return r;
        }
        static byte[] Join(params byte[][] parts) {
            List<byte> all = new List<byte>();
            foreach (byte[] p in parts) all.AddRange(p);
            return all.ToArray();
        }

        [Fact]
        public void ParseEventsKeepsPropertiesCountsOthersAndStopsAtTerminatorOrTruncation() {
            var props = new Dictionary<uint, byte[]>();
            byte[] d = Join(Rec(0xC189, 0xD1AC, 12345), Rec(0xC18A, 1), Rec(0, 0) /* nie koniec: 12 B */, Rec(0), Rec(0xC189, 0xD167, 7));
            Assert.Equal(3, Reader.ParseEvents(d, props));
            Assert.Equal(new[] { 0xD1ACu }, props.Keys);
            Assert.Equal(12345u, BitConverter.ToUInt32(props[0xD1AC], 0));

            props.Clear();
            byte[] cut = Rec(0xC189, 0xD1AF, 1);
            Array.Resize(ref cut, cut.Length - 1);
            Assert.Equal(1, Reader.ParseEvents(Join(Rec(0xC18A, 2), cut), props));
            Assert.Empty(props);
        }
    }
}
