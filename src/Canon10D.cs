using System;
using System.Text;

namespace LicznikMigawki {

    internal static class Canon10D {
        // Tekst ASCII z pakietu: najwyżej len bajtów od off, do pierwszego zera, nigdy za końcem tablicy.
        public static string Text(byte[] p, int off, int len) {
            int end = Math.Min(p.Length, off + len), i = off;
            while (i < end && p[i] != 0) i++;
            return i > off ? Encoding.ASCII.GetString(p, off, i - off) : "";
        }
    }
}
