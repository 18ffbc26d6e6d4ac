/*
 * Runs one PTP operation over WinUsb bulk pipes and returns only its response code; any data the
 * device sends back is discarded. Cmd packs the arguments into a command container built by
 * Container and adds a data container when dataOut is given. It then reads 512-byte packets until
 * a response container arrives. tid is static, so every call in the process shares one transaction
 * counter.
 */
using System;
using System.Collections.Generic;

namespace LicznikMigawki {

    internal static class PtpWinUsb {
        const byte IN = 0x81, OUT = 0x02;
        /// <summary>
        /// Starts at 0, so the first command carries transaction id 1.
        /// </summary>
        static uint tid = 0;

        /// <summary>
        /// The length field counts the 12-byte header, e.g. two arguments give 8 payload bytes and
        /// a length of 20.
        /// </summary>
        static byte[] Container(ushort type, ushort code, uint t, byte[] payload) {
            byte[] c = new byte[12 + payload.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(type).CopyTo(c, 4);
            BitConverter.GetBytes(code).CopyTo(c, 6);
            BitConverter.GetBytes(t).CopyTo(c, 8);
            payload.CopyTo(c, 12);
            return c;
        }

        public static ushort Cmd(WinUsb u, ushort code, uint[] args, byte[] dataOut) {
            // Only the IN timeout is set here; the OUT timeout stays whatever the handle already
            // had.
            u.Timeout(IN, 5000);
            tid++;
            byte[] prm = new byte[args.Length * 4];
            for (int i = 0; i < args.Length; i++) BitConverter.GetBytes(args[i]).CopyTo(prm, 4 * i);
            u.Write(OUT, Container(1, code, tid, prm));
            if (dataOut != null) u.Write(OUT, Container(2, code, tid, dataOut));
            // A non-response container is skipped by its declared length. For 1200 bytes the first
            // 512-byte packet leaves 688, the next leaves 176 and the last leaves 0. A zero-length
            // read also ends the skip.
            for (;;) {
                byte[] buf = u.Read(IN, 512);
                if (buf.Length == 0) continue;          // pakiet zerowej długości kończy fazę danych
                if (buf.Length < 12) throw new Exception("za krótka odpowiedź PTP");
                // Type 3 is a response, and the u16 at offset 6 is its code. Response parameters
                // are ignored.
                if (BitConverter.ToUInt16(buf, 4) == 3) return BitConverter.ToUInt16(buf, 6);
                // reszta kontenera danych przychodzi w kolejnych pakietach
                for (long left = BitConverter.ToUInt32(buf, 0) - buf.Length; left > 0; left -= buf.Length)
                    if ((buf = u.Read(IN, 512)).Length == 0) break;
            }
        }
    }
}
