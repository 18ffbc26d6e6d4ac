/*
 * Reads a Canon camera's shutter counter and serial number over a vendor message channel rather
 * than PTP. Read sets the pipe timeouts and sends a control exchange, then hands models with Fa to
 * ReadFa and runs the Attach/ReadCnt sequence for the rest. Both paths push fixed byte messages
 * through Send and pick replies out of the stream read from endpoint 0x83 by Wait. Both end in a
 * finally that sends a message to return the camera to PTP mode. Remember and Recall keep a model
 * id in a temp file, and Recall maps it back through Models.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LicznikMigawki {

    internal static class CanonDcp {
        public const ushort ModePid = 0x3086;

        /// <summary>
        /// Fa sends Read to ReadFa. Attach is written little-endian into the Attach message at
        /// offset 82, and models that leave it unset write 0.
        /// </summary>
        public class Model { public string Name; public bool Switch901F; public ushort Attach; public bool Fa; }
        /// <summary>
        /// Keyed by the 16-bit id that Remember writes and Recall parses back from hex.
        /// </summary>
        public static readonly Dictionary<ushort, Model> Models = new Dictionary<ushort, Model> {
            { 0x3113, new Model { Name="Canon EOS 30D",         Switch901F=false, Attach=0xFEFC } },
            { 0x30EF, new Model { Name="Canon EOS 350D",        Switch901F=true,  Attach=0xE7EC } },
            { 0x3110, new Model { Name="Canon EOS 400D",        Switch901F=true,  Attach=0xEBFC } },
            { 0x3144, new Model { Name="Canon EOS-1D Mark III", Fa=true  } },
        };

        /// <summary>
        /// Appended to Hello, RegEvnt and RegMem.
        /// </summary>
        private const string SERIAL = "5345525645525c312e30305c43414d4552415c50524f544f5c53455249414c5f4e554d424552";
        private static readonly byte[] Hello    = H("17010000000000009800000001000000" + SERIAL);
        private static readonly byte[] RegEvnt  = Pad("01000000980000000100000045564e5450524f43455845008400000000000000" + SERIAL, 160);
        private static readonly byte[] OpenEvnt = H("000000000cc0010c000000000000010100000000");
        private static readonly byte[] RegMem   = Pad("0100000098000000010000004d454d4d4e475200000000008400000000000000" + SERIAL, 160);
        private static readonly byte[] OpenMem  = H("000000000cc0010c003100000000010100000001");
        private static readonly byte[] StartEvnt= H("0a000000000000000100000000000000");
        private static readonly byte[] BodyId   = H("0b000000000000000c0000000000ffffffff");
        /// <summary>
        /// Shared template: Read patches only a clone, so the static bytes stay unchanged between
        /// calls and models.
        /// </summary>
        private static readonly byte[] Attach   = Pad("ac000000000000000d000000000021006c00000036626d60013695d04e010000ea60797d1000000008eec5dd00000000dd9f0bed00620104d560237e", 0xAC);
        private static readonly byte[] ReadCnt  = H("18000000000000000f00000044860400");
        private static readonly byte[] ToPtp    = H("100100000000000025001031");

        private static readonly byte[]
            FaMonOpen  = H("c00300000000000023001a50212020202020202020202020202020202020202020202020202020202020202020202030303238422d31444b454e5041d08b2c0000000000000400000000000200000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000030000100" + "feffff0100000000000012b00000000000000100000000"),
            FaMonRead  = H("b00000000000000023001a502020202020202020202020202020202020202020202020202020202020202020202020202020202020202020000d08b2c" + "0700000001000000000000000000001000000010000000023001a504030303238422d31444b454e5041d08b2c000000000004000000010100000000"),
            FaMonClose = H("b00000000000000023001a502020202020202020202020202020202020202020202020202020202020202020202020202020202020202020000d08b2c09000000000000000000000010000000000000000c400500000000000000000000000023001a5031d08b2c0000000000040000000000"),
            FaGetProp  = Pad("ac000000000000000d000000000021006c00000036626d60013695d04e010000ea60797d000000000008eec5dd00000000dd9f0bed00620104d560237e", 0xAC),
            FaToPtp    = H("0c0100000000000034005021");

        /// <summary>
        /// Turns each pair of hex digits into one byte, e.g. "0cc0" gives {0x0C, 0xC0}. A trailing
        /// odd digit is dropped by the integer division, and a non-hex pair throws FormatException.
        /// </summary>
        private static byte[] H(string hex) {
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return b;
        }
        /// <summary>
        /// The result is exactly n bytes with zeros after the decoded part; CopyTo throws if the
        /// hex decodes to more than n bytes.
        /// </summary>
        private static byte[] Pad(string hex, int n) { byte[] b = new byte[n]; H(hex).CopyTo(b, 0); return b; }

        private const byte OUT = 0x02, INT = 0x83;

        /// <summary>
        /// Every message goes out as a control-out transfer carrying its length as 4 little-endian
        /// bytes, then a control-in transfer, then the message itself on the OUT pipe.
        /// </summary>
        private static void Send(WinUsb u, byte[] msg) {
            u.ControlOut(0x00, 0x0E, BitConverter.GetBytes(msg.Length));
            u.ControlIn(0x00, 0x00, 0x02);
            u.Write(OUT, msg);
        }
        /// <summary>
        /// Substring match, so the name may sit anywhere in the returned text.
        /// </summary>
        private static bool IsName(byte[] p, string name) { return Canon10D.Text(p, 16, 12).Contains(name); }
        /// <summary>
        /// Packets shorter than 16 bytes or lacking the EF CD AB 89 header are dropped without
        /// logging. Valid packets that fail pred are logged and then lost. The 6 s deadline is
        /// checked only between reads, so a blocking read can run past it before the
        /// TimeoutException.
        /// </summary>
        private static byte[] Wait(WinUsb u, Action<string> log, Func<byte[], bool> pred) {
            DateTime end = DateTime.Now.AddSeconds(6);
            while (DateTime.Now < end) {
                byte[] p = u.Read(INT, 64);
                if (p.Length < 16 || p[0] != 0xEF || p[1] != 0xCD || p[2] != 0xAB || p[3] != 0x89) continue;
                log("  ← " + BitConverter.ToString(p, 0, Math.Min(p.Length, 56)));
                if (pred(p)) return p;
            }
            throw new TimeoutException("brak odpowiedzi aparatu");
        }

        // Zwraca licznik migawki; serialNo = numer seryjny aparatu.
        public static uint Read(WinUsb u, Model m, Action<string> log, out string serialNo) {
            serialNo = "";
            // The 6000 ms read timeout matches Wait's 6 s deadline.
            u.Timeout(INT, 6000);
            u.Timeout(OUT, 5000);
            u.ControlOut(0x00, 0x10, new byte[4]);
            u.ControlIn(0x00, 0x00, 0x02);
            // Returning before the try means this method's finally never sends ToPtp for Fa
            // models; ReadFa sends FaToPtp itself.
            if (m.Fa) return ReadFa(u, log, out serialNo);
            bool switched = false;
            try {
                // The registration messages are sent back to back with no reply checks. The first
                // awaited reply is the one that follows StartEvnt.
                foreach (byte[] h in new[] { Hello, RegEvnt, OpenEvnt, RegMem, OpenMem })
                    Send(u, h);
                Send(u, StartEvnt);
                Wait(u, log, p => IsName(p, "EVNTPROCEXE"));
                System.Threading.Thread.Sleep(1000);
                Send(u, BodyId);
                byte[] rep = Wait(u, log, p => IsName(p, "MEMMNGR"));
                // The serial is the little-endian u32 at bytes 51..54 in decimal, e.g. 39 30 00 00
                // gives "12345". A shorter reply leaves it empty.
                serialNo = rep.Length >= 55 ? BitConverter.ToUInt32(rep, 51).ToString() : "";
                byte[] a = (byte[])Attach.Clone();
                // Writes 2 bytes at 82..83, e.g. 0xFEFC becomes FC FE.
                BitConverter.GetBytes(m.Attach).CopyTo(a, 82);
                Send(u, a);
                Wait(u, log, p => IsName(p, "EVNTPROCEXE") && p[32] == OUT);
                Send(u, ReadCnt);
                byte[] rep2 = Wait(u, log, p => IsName(p, "MEMMNGR") && p[34] == 0x44);
                // The counter is accepted only if the reply has at least 50 bytes, byte 40 is 0x6D
                // and the u32 at 42 is 4. The value is then the little-endian u32 at 46, e.g. 10
                // 27 00 00 gives 10000.
                if (rep2.Length < 50 || rep2[40] != 0x6D || BitConverter.ToUInt32(rep2, 42) != 4)
                    throw new Exception("nieoczekiwana odpowiedź z licznikiem");
                // Set only once the counter is validated. The finally then leaves out the
                // power-cycle hint from its error log.
                switched = true;
                return BitConverter.ToUInt32(rep2, 46);
            } finally {
                // Runs after success and after any exception, timeouts included. A failed send is
                // only logged, so the return value or the original exception is kept.
                try { Send(u, ToPtp); log("SetUSBToPTPMode: wysłane, aparat wraca do zwykłego trybu."); }
                catch (Exception e) { log("SetUSBToPTPMode: " + e.Message + (!switched ? " (wyłącz i włącz aparat)" : "")); }
            }
        }

        /// <summary>
        /// Each Fa step waits for its own id, 0x42 to 0x45 in order. The length check keeps the
        /// index 38 read inside the packet.
        /// </summary>
        private static byte[] WaitDone(WinUsb u, Action<string> log, byte id) {
            return Wait(u, log, p => IsName(p, "EVNTPROCEXE") && p.Length >= 40 && p[32] == OUT && p[38] == id);
        }

        /// <summary>
        /// Uses the same registration and start sequence as Read. It then opens a monitor, reads 10
        /// bytes from it, closes it and asks for a property that holds the serial.
        /// </summary>
        private static uint ReadFa(WinUsb u, Action<string> log, out string serialNo) {
            serialNo = "";
            bool switched = false;
            byte[] mon = null;
            try {
                foreach (byte[] h in new[] { Hello, RegEvnt, OpenEvnt, RegMem, OpenMem })
                    Send(u, h);
                Send(u, StartEvnt);
                Wait(u, log, p => IsName(p, "EVNTPROCEXE"));
                Send(u, FaMonOpen); WaitDone(u, log, 0x42);
                try {
                    Send(u, FaMonRead);
                    byte[] r = WaitDone(u, log, 0x43);
                    // Needs at least 62 bytes and a u32 of 10 at offset 48, and then copies bytes
                    // 52..61.
                    if (r.Length < 62 || BitConverter.ToUInt32(r, 48) != 10)
                        throw new Exception("nieoczekiwana odpowiedź z licznikiem");
                    mon = new byte[10];
                    Array.Copy(r, 52, mon, 0, 10);
                    log("Mon 0x12B0: " + BitConverter.ToString(mon));
                } finally {
                    Send(u, FaMonClose); WaitDone(u, log, 0x44);
                }
                Send(u, FaGetProp);
                byte[] rep = WaitDone(u, log, 0x45);
                // The serial is the little-endian u32 at 52, taken only when the reply has 56
                // bytes and the u32 at 48 is 4.
                if (rep.Length >= 56 && BitConverter.ToUInt32(rep, 48) == 4) serialNo = BitConverter.ToUInt32(rep, 52).ToString();
                switched = true;
                // Falls back to mon[0..3] read most-significant first, e.g. 00 00 30 39 gives
                // "12345".
                if (serialNo == "") serialNo = ((uint)mon[0]<<24 | (uint)mon[1]<<16 | (uint)mon[2]<<8 | mon[3]).ToString();
                // mon[4] and mon[5] supply the top two bytes of the result, most-significant
                // first.
                return (uint)mon[4]<<24 | (uint)mon[5]<<16 | ((uint)mon[6] & (uint)mon[7])<<8 | (uint)mon[8] & (uint)mon[9];
            } finally {
                try { Send(u, FaToPtp); log("FA_SetUSBToPTPMode: wysłane, aparat wraca do zwykłego trybu."); }
                catch (Exception e) { log("FA_SetUSBToPTPMode: " + e.Message + (!switched ? " (wyłącz i włącz aparat)" : "")); }
            }
        }

        private static string StateFile { get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "licznik-canon-dcp.txt"); } }
        /// <summary>
        /// Stores four uppercase hex digits, e.g. 0x3144 becomes "3144". Any I/O error is
        /// swallowed, so a failed save goes unnoticed.
        /// </summary>
        public static void Remember(ushort pid) { try { System.IO.File.WriteAllText(StateFile, pid.ToString("X4")); } catch { } }
        /// <summary>
        /// A missing file, unparsable text or an id not in Models all return null.
        /// </summary>
        public static Model Recall() {
            try {
                ushort pid = Convert.ToUInt16(System.IO.File.ReadAllText(StateFile).Trim(), 16);
                Model m; if (Models.TryGetValue(pid, out m)) return m;
            } catch { }
            return null;
        }
    }
}
