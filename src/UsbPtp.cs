/*
 * Keeps a PTP session open on one WinUsb device behind IPtp. The constructor sets pipe timeouts
 * and opens the session with 0x1002, and Dispose sends CloseSession 0x1003 before releasing the
 * handle. Command, Read and Write all go through Do, which sends the command and any data,
 * reassembles incoming containers to their declared length and returns the response code.
 */
using System;
using System.IO;

namespace LicznikMigawki {
    // PTP-over-USB przez WinUSB.
    // Kontener: u32 długość, u16 typ (1 command/2 data/3 response), u16 kod, u32 transakcja,
    // wszystko little endian. Parametry rozkazu idą jako dodatkowe 32-bitowe pola kontenera COMMAND.
    internal class UsbPtp : IPtp, IDisposable {
        /// <summary>
        /// Empty until the first response, then replaced by each response's parameters.
        /// </summary>
        public uint[] LastParams { get; private set; }
        const byte IN = 0x81, OUT = 0x02;
        WinUsb u;
        /// <summary>
        /// Per instance, so the OpenSession sent by the constructor uses id 1.
        /// </summary>
        uint tid = 0;

        public UsbPtp(string path, Action<string> log) {
            u = new WinUsb(path);
            u.Timeout(IN, 8000);
            u.Timeout(OUT, 5000);
            LastParams = new uint[0];
            log("OpenSession (WinUSB): 0x" + Command(0x1002, 1).ToString("X4"));
        }

        static byte[] Container(ushort type, ushort code, uint t, byte[] payload) {
            byte[] c = new byte[12 + payload.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(type).CopyTo(c, 4);
            BitConverter.GetBytes(code).CopyTo(c, 6);
            BitConverter.GetBytes(t).CopyTo(c, 8);
            payload.CopyTo(c, 12);
            return c;
        }

        uint Do(ushort op, uint[] args, byte[] dataOut, out byte[] dataIn) {
            tid++;
            dataIn = null;
            byte[] prm = new byte[args.Length * 4];
            for (int i = 0; i < args.Length; i++) BitConverter.GetBytes(args[i]).CopyTo(prm, 4 * i);
            u.Write(OUT, Container(1, op, tid, prm));
            if (dataOut != null) u.Write(OUT, Container(2, op, tid, dataOut));
            for (;;) {
                byte[] buf = u.Read(IN, 1024 * 1024);
                // Zero-length and other short packets are ignored while waiting for a container
                // header.
                if (buf.Length < 12) continue;
                uint len = BitConverter.ToUInt32(buf, 0);
                ushort type = BitConverter.ToUInt16(buf, 4);
                MemoryStream ms = new MemoryStream();
                ms.Write(buf, 0, buf.Length);
                while (ms.Length < len) {
                    // Asks only for the missing bytes. A zero-length read stops the reassembly,
                    // leaving the container as short as it arrived.
                    byte[] more = u.Read(IN, (int)(len - ms.Length));
                    if (more.Length == 0) break;
                    ms.Write(more, 0, more.Length);
                }
                byte[] all = ms.ToArray();
                // If several data containers arrive, the last one wins.
                if (type == 2) { dataIn = new byte[all.Length - 12]; Array.Copy(all, 12, dataIn, 0, dataIn.Length); continue; }
                if (type == 3) {
                    // The parameter count is (length - 12) / 4, e.g. a 20-byte response gives 2.
                    uint[] rp = new uint[(all.Length - 12) / 4];
                    for (int i = 0; i < rp.Length; i++) rp[i] = BitConverter.ToUInt32(all, 12 + 4 * i);
                    LastParams = rp;
                    return BitConverter.ToUInt16(all, 6);
                }
            }
        }

        public uint Command(ushort op, params uint[] args) { byte[] _; return Do(op, args, null, out _); }
        public uint Read(ushort op, out byte[] data, params uint[] args) {
            uint rc = Do(op, args, null, out data);
            // With no data phase the caller gets an empty array, never null.
            if (data == null) data = new byte[0];
            return rc;
        }
        public uint Write(ushort op, byte[] data, params uint[] args) { byte[] _; return Do(op, args, data, out _); }

        public void Dispose() {
            // Errors from CloseSession are swallowed so the device is still disposed.
            try { byte[] _; Do(0x1003, new uint[0], null, out _); } catch { }
            u.Dispose();
        }
    }
}
