/*
 * Reads a Canon camera's shutter count over PTP, through either Windows Portable Devices or a USB
 * transport, and stores the results in static fields and in a dictionary of event properties. Run
 * resets that state and parses GetDeviceInfo for model and serial number. Except for the 1D X Mark
 * II, which goes straight to memory reads, it then switches the camera into remote and event mode,
 * drains events with ParseEvents, and asks for the counter properties. When no counter arrives and
 * the link is still up, RunService falls back to service procedures: RunMon reads counter bytes
 * from memory, and RunProcs calls GetTotalShootCount and reads the camera-information XML. Each
 * procedure session is opened with EventProcInit and closed in a finally block, even after a
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace LicznikMigawki
{
    /// <summary>
    /// One WPD device as returned by ListCameras. Id is the device id that the Wpd constructor
    /// opens; the other fields are empty strings when the device gives no value.
    /// </summary>
    internal class CameraInfo
    {
        public string Id, Name, Description, Maker;
    }

    /// <summary>
    /// All results live in static fields that Run resets at its start, so each call to Run
    /// overwrites what the previous call found.
    /// </summary>
    internal static class Reader
    {
        /// <summary>
        /// Canon vendor opcodes used by Run. Remote mode and event mode are set back to 0 before
        /// Run returns, except on the 1D X Mark II path and when the link is lost.
        /// </summary>
        private const ushort EOS_SetRemoteMode = 0x9114;
        private const ushort EOS_SetEventMode = 0x9115;
        private const ushort EOS_GetEvent = 0x9116;
        private const ushort EOS_RequestDevicePropValue = 0x9127;

        /// <summary>
        /// The standard PTP GetDeviceInfo operation. The three property codes below are the keys
        /// Run looks for in the dictionary that ParseEvents fills.
        /// </summary>
        private const ushort GetDeviceInfo = 0x1001;
        public const uint ShutterCounter = 0xD1AC;
        public const uint ShutterReleaseCounter = 0xD167;
        public const uint SerialNumber = 0xD1AF;

        // Czy podczas odczytu aparat zerwał łączność – wtedy dalsze procedury nie mają sensu.
        public static bool Lost = false;

        /// <summary>
        /// Service-procedure opcodes: EventProcInit opens a session (sent three times), EventProc
        /// runs a named procedure, EventProcEnd closes the session, and GetProcData reads a
        /// procedure's named data block.
        /// </summary>
        private const ushort EventProcInit = 0x9050;
        private const ushort EventProcEnd = 0x9051;
        private const ushort EventProc = 0x9052;
        private const ushort GetProcData = 0x905B;

        // Numer seryjny z GetDeviceInfo.
        public static string DeviceSerial = "";

        // Model aparatu z GetDeviceInfo.
        public static string DeviceModel = "";

        // Modele, które zrywają połączenie przy pytaniu o 0xD1AC – tam licznik czyta się procedurami serwisowymi.
        private static readonly string[] ProcFirst = new string[] { "80D", "5D Mark IV" };
        // Numer seryjny z procedur serwisowych.
        public static string ProcSerial = "";
        /// <summary>
        /// Reads back the data that ProcWithData asked for.
        /// </summary>
        private const ushort GetProcReturn = 0x9053;
        // Licznik z procedury GetTotalShootCount lub z danych CAMINFODATA.
        public static uint? TotalShoot = null;
        /// <summary>
        /// Eight 32-bit numbers read big-endian from address 0x1188 by RunMon; stays null when that
        /// read returns fewer than 48 bytes.
        /// </summary>
        public static uint[] MonValues;
        // Adres licznika w pamięci czytanej procedurami Mon.
        public static ushort MonAddr = 0x1015;
        /// <summary>
        /// Counter decoded by RunMon. A non-null value makes RunService skip RunProcs.
        /// </summary>
        public static uint? MonCount;


        /// <summary>
        /// Uses the two-call WPD pattern: GetDevices with a null buffer returns the count, and the
        /// second call fills an array of string pointers. Returns an empty list when there are no
        /// devices or when the second call fails with a negative HRESULT.
        /// </summary>
        public static List<CameraInfo> ListCameras()
        {
            List<CameraInfo> cams = new List<CameraInfo>();
            IPortableDeviceManager m = Wpd.Create<IPortableDeviceManager>("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
            m.RefreshDeviceList();
            uint n = 0;
            m.GetDevices(IntPtr.Zero, ref n);
            if (n == 0) return cams;
            IntPtr ids = Marshal.AllocHGlobal(IntPtr.Size * (int)n);
            try
            {
                if (m.GetDevices(ids, ref n) < 0) return cams;
                for (int i = 0; i < n; i++)
                {
                    IntPtr idp = Marshal.ReadIntPtr(ids, i * IntPtr.Size);
                    string id = Marshal.PtrToStringUni(idp);
                    // Each id string is allocated by WPD and freed here after copying; the pointer
                    // array itself is freed in the finally block.
                    Marshal.FreeCoTaskMem(idp);
                    cams.Add(new CameraInfo
                    {
                        Id = id,
                        Name = Str(m.GetDeviceFriendlyName, id),
                        Description = Str(m.GetDeviceDescription, id),
                        Maker = Str(m.GetDeviceManufacturer, id)
                    });
                }
            }
            finally { Marshal.FreeHGlobal(ids); }
            return cams;
        }

        /// <summary>
        /// Matches the WPD string getters: called with a null buffer, they write the required
        /// length in characters to size.
        /// </summary>
        private delegate int StrFn(string id, IntPtr buf, ref uint size);

        /// <summary>
        /// Calls f twice, first for the length and then for the text. The buffer has room for
        /// UTF-16 plus a terminator: a length of 10 gives 22 bytes. Returns an empty string when
        /// the length is zero or the second call fails.
        /// </summary>
        private static string Str(StrFn f, string id)
        {
            uint s = 0;
            f(id, IntPtr.Zero, ref s);
            if (s == 0) return "";
            IntPtr b = Marshal.AllocHGlobal((int)s * 2 + 2);
            try { return f(id, b, ref s) < 0 ? "" : Marshal.PtrToStringUni(b); }
            finally { Marshal.FreeHGlobal(b); }
        }

        // --- Odbiór -------------------------------------------------------

        public static int ParseEvents(byte[] d, Dictionary<uint, byte[]> props)
        {
            // Walks records that each start with a 4-byte size and a 4-byte type. Only type 0xC189
            // records are stored: a property id at offset 8 and the value after offset 12, with a
            // later value for the same id replacing an earlier one. The count returned covers
            // every record walked, not only property records; a null array gives 0.
            int p = 0, n = 0;
            while (d != null && p + 8 <= d.Length)
            {
                uint size = BitConverter.ToUInt32(d, p);
                uint type = BitConverter.ToUInt32(d, p + 4);
                // Stops on a size below 8 (which would stop p from advancing), on a record running
                // past the buffer, or on an 8-byte record of type 0, which marks the end.
                if (size < 8 || p + size > d.Length || (size == 8 && type == 0)) break;
                if (type == 0xC189 && size >= 12)
                {
                    uint pid = BitConverter.ToUInt32(d, p + 8);
                    byte[] val = new byte[size - 12];
                    Array.Copy(d, p + 12, val, 0, val.Length);
                    props[pid] = val;
                }
                p += (int)size;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Pads to at least four hex digits and allows more: 0x2001 gives "0x2001", 0x12345 gives
        /// "0x12345".
        /// </summary>
        private static string H(uint v) { return "0x" + v.ToString("X4"); }

        // Numer seryjny z GetDeviceInfo: co najmniej 16 cyfr szesnastkowych; po odcięciu zer wiodących
        // zostaje najwyżej 8 cyfr, które zamieniam na liczbę dziesiętną.
        private static string SerialFromDeviceInfo(string s)
        {
            // The 16-digit minimum is checked on the untrimmed string. For example,
            // "000000000000000A" trims to "A" and returns "10". A string of all zeros, more than 8
            // significant digits, or non-hex text returns an empty string.
            s = s.Trim();
            string t = s.TrimStart('0');
            if (s.Length < 16 || t.Length == 0 || t.Length > 8) return "";
            try { return Convert.ToUInt32(t, 16).ToString(); }
            catch { return ""; }
        }

        // Dane GetDeviceInfo z nagłówkiem kontenera (12 B) albo bez; zwraca producenta, model,
        // wersję i numer seryjny.
        private static string[] ParseDeviceInfo(byte[] d)
        {
            // Tries offset 0 and then offset 12, because the data may or may not start with the
            // container header. A wrong offset is detected either by an exception from reading
            // past the end or by a failed check, and the next offset is then tried. Returns null
            // when neither offset yields a manufacturer containing "Canon".
            if (d == null) return null;
            foreach (int off in new int[] { 0, 12 })
            {
                try
                {
                    // The first 8 bytes after the offset hold the version and vendor-extension
                    // fields, which are skipped.
                    int p = off + 8;
                    Func<string> str = delegate()
                    {
                        // A PTP string has a one-byte character count followed by UTF-16
                        // characters, so it holds at most 255 characters; NUL characters are
                        // dropped.
                        int n = d[p];
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < n; i++)
                        {
                            char c = (char)BitConverter.ToUInt16(d, p + 1 + 2 * i);
                            if (c != 0) sb.Append(c);
                        }
                        p += 1 + 2 * n;
                        return sb.ToString();
                    };
                    // Each array is a 32-bit count followed by 2-byte codes. A count above 2000 is
                    // treated as a wrong offset and throws.
                    Action u32 = delegate() { uint n = BitConverter.ToUInt32(d, p); if (n > 2000) throw new Exception();
                                              p += 4 + 2 * (int)n; };
                    str();                         // opis rozszerzeń producenta
                    p += 2;                        // tryb pracy
                    u32(); u32(); u32(); u32(); u32();
                                                   // 5 tablic kodów
                    string[] s = new string[] { str(), str(), str(), str() };
                                                   // producent, model, wersja, numer seryjny
                    if (s[0].IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0 && p <= d.Length)
                        return s;
                }
                catch { }
            }
            return null;
        }


        /// <summary>
        /// Two hex characters per byte, so "0a1f" gives {0x0A, 0x1F}. An odd trailing character is
        /// ignored, and non-hex text throws FormatException.
        /// </summary>
        private static byte[] Hex(string h)
        {
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
            return b;
        }

        // Procedura serwisowa: nazwa w buforze, wynik w pierwszym parametrze odpowiedzi.
        private static uint Proc(IPtp w, string name, Action<string> log)
        {
            // The request is the ASCII name followed by five zero bytes (for example, "FA.Create"
            // becomes 14 bytes), sent with two zero parameters. Returns the first response
            // parameter, or 0 if there is none. Any response other than the PTP OK code 0x2001
            // throws PtpError, which callers choose to either tolerate or let abort.
            byte[] req = new byte[name.Length + 5];
            Encoding.ASCII.GetBytes(name, 0, name.Length, req, 0);
            uint r = w.Write(EventProc, req, new uint[2]);
            uint ret = w.LastParams.Length > 0 ? w.LastParams[0] : 0;
            log("Procedura " + name + ": " + H(r) + ", wynik " + ret);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            return ret;
        }

        // Procedura z danymi: wywołanie z parametrami 0, 1, potem odczyt danych przez GetProcReturn.
        private static byte[] ProcWithData(IPtp w, string name, byte[] payload, Action<string> log)
        {
            // The caller builds the full payload. It is sent with parameters 0 and 1, and the
            // second response parameter is only logged as the data size. The GetProcReturn
            // response code is only logged; a missing data array becomes an empty array.
            uint r = w.Write(EventProc, payload, 0, 1);
            uint ret = w.LastParams.Length > 1 ? w.LastParams[1] : 0;
            log("Procedura " + name + ": " + H(r) + ", danych " + ret);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            byte[] data;
            r = w.Read(GetProcReturn, out data, 0, 0, 1);
            log("  dane " + H(r) + ": " + BitConverter.ToString(data ?? new byte[0]));
            return data ?? new byte[0];
        }

        private static void ProcNoData(IPtp w, string name, int pad, Action<string> log)
        {
            // The name is followed by 1 + pad zero bytes; MonOpen with pad 28 gives a 35-byte
            // request.
            byte[] req = new byte[name.Length + 1 + pad];
            Encoding.ASCII.GetBytes(name, 0, name.Length, req, 0);
            uint r = w.Write(EventProc, req, 0, 0);
            log("Procedura " + name + ": " + H(r));
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
        }

        private static byte[] MonRead(IPtp w, uint addr, uint len, Action<string> log)
        {
            byte[] req = Hex("4d6f6e52656164416e6447657444617461"
                + "000300000002000000020000000000000000000000000000000200000000000000000000000000000000000000020000000000000000000000000000000000000000000000");
            // Address and length are written over the fixed template as 4-byte values at offsets
            // 46 and 66, so the template must cover bytes up to 69.
            BitConverter.GetBytes(addr).CopyTo(req, 46);     // adres i rozmiar
            BitConverter.GetBytes(len).CopyTo(req, 66);
            return ProcWithData(w, "MonReadAndGetData(0x" + addr.ToString("X4") + ", " + len + ")", req, log);
        }


        /// <summary>
        /// Every exception is caught and logged, so callers judge success only by MonCount and
        /// MonValues. With noInit set, no EventProcInit or EventProcEnd is sent; Run uses that for
        /// the 1D X Mark II.
        /// </summary>
        private static void RunMon(IPtp w, Action<string> log, bool noInit = false)
        {
            bool open = false;
            try
            {
                // Three EventProcInit calls. Any non-OK response aborts before MonOpen, and the
                // finally block then sends only EventProcEnd.
                for (int i = 0; i < (noInit ? 0 : 3); i++)
                {
                    uint r = w.Command(EventProcInit);
                    log("EventProcInit: " + H(r));
                    if (r != 0x2001) throw new PtpError("aparat nie ma procedur serwisowych (" + H(r) + ")");
                }
                try
                {
                    // FA_GetProperty(CSC, 6): aparat podaje własny numer seryjny (8 B).
                    ProcWithData(w, "FA_GetProperty(CSC 1)", Hex(
                        "46415f47657450726f706572747900020000004353430001000002000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                    byte[] sn = ProcWithData(w, "FA_GetProperty(CSC 6)", Hex(
                        "46415f47657450726f706572747900020000004353430006000001000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                    // The serial number is taken only when the reply is exactly 8 bytes and no
                    // serial has been set since Run reset it; RunProcs may later replace it from
                    // the XML.
                    if (sn.Length == 8 && ProcSerial == "")
                    {
                        // The first 32-bit half becomes the high part, and D12 pads with zeros to
                        // 12 digits: halves 1 and 2 give 4294967298, which prints as
                        // "004294967298".
                        ulong v = ((ulong)BitConverter.ToUInt32(sn, 0) << 32) | BitConverter.ToUInt32(sn, 4);
                        ProcSerial = v.ToString("D12");
                        log("Numer seryjny z CSC 6: " + ProcSerial);
                    }
                }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }

                ProcNoData(w, "MonOpen", 28, log);
                // Set only after MonOpen succeeds, so the finally block never sends MonClose for a
                // session that was never opened.
                open = true;
                ushort addr = (DeviceModel.EndsWith("1D X Mark II") ? (ushort)0x1001 : (ushort)0x1015);
                byte[] head = MonRead(w, addr, 10, log);
                if (head.Length >= 10)
                {
                    int rest = 0;
                    // Bytes 2–9 are ORed into the low byte. For example, {0x01, 0x86, 0xA0, 0, 0,
                    // 0, 0, 0, 0, 0} gives 0x0186A0, which is 100000.
                    for (int k = 2; k < 10; k++) rest |= head[k];
                    MonCount = (uint)head[0] << 16 | (uint)head[1] << 8 | (uint)rest;
                    // MonAddr changes only when the head read returns at least 10 bytes.
                    MonAddr = addr;
                    log("Licznik z 0x" + addr.ToString("X4") + ": " + MonCount);
                }

                // The other addresses are read only so their bytes appear in the log.
                foreach (ushort m in new ushort[] { 0x1001, 0x100B, 0x1015 })
                    if (m != addr) MonRead(w, m, 10, log);

                // 48 bytes are needed because the eight big-endian numbers start at byte 16 and
                // end at byte 47.
                byte[] b = MonRead(w, 0x1188, 48, log);
                if (b.Length >= 48)
                {
                    uint[] v = new uint[8];
                    for (int i = 0; i < 8; i++)
                        v[i] = (uint)b[16 + 4 * i] << 24 | (uint)b[17 + 4 * i] << 16
                             | (uint)b[18 + 4 * i] << 8 | b[19 + 4 * i];
                    MonValues = v;
                    log("Liczby z 0x1188 (od bajtu 16): " + string.Join(", ",
                        Array.ConvertAll<uint, string>(v, delegate(uint x) { return x.ToString(); })));
                }
            }
            catch (Exception e) { log("Procedury Mon: " + e.Message); }
            finally
            {
                // Each cleanup step has its own try, so a failed MonClose still lets EventProcEnd
                // run.
                if (open) try { ProcNoData(w, "MonClose", 28, log); } catch (Exception e) { log("MonClose: " + e.Message); }
                if (!noInit) try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); } catch (Exception e) { log("EventProcEnd: " + e.Message); }
            }
        }

        private static void RunService(IPtp w, Action<string> log)
        {
            // PowerShot models get no procedures. Models containing "EOS M" skip RunMon and go
            // straight to RunProcs; all other models try RunMon first and stop when it yields
            // MonCount.
            if (DeviceModel.Contains("PowerShot"))
            {
                log("PowerShot: bez procedur serwisowych.");
                return;
            }
            // EOS M: od razu procedury, bez odczytu pamięci.
            if (!DeviceModel.Contains("EOS M"))
            {
                RunMon(w, log);
                if (MonCount != null) return;
            }
            RunProcs(w, log);
        }

        private static void RunProcs(IPtp w, Action<string> log)
        {
            // Set only after all three EventProcInit calls succeed, so cleanup is sent only for a
            // session that was opened.
            bool init = false;
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    uint r = w.Command(EventProcInit);
                    log("EventProcInit: " + H(r));
                    if (r != 0x2001) throw new PtpError("aparat nie ma procedur serwisowych (" + H(r) + ")");
                }
                init = true;
                // Failures of FA.Create and InitializeAdjustmentFunction are logged and ignored.
                try { Proc(w, "FA.Create", log); }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }
                try { Proc(w, "InitializeAdjustmentFunction", log); }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }
                // A PtpError here goes to the outer catch, skipping the XML step and leaving
                // TotalShoot null.
                TotalShoot = Proc(w, "GetTotalShootCount", log);

                // Dane o aparacie w XML: procedura GetCameraInformationData, potem odczyt GetProcData.
                try
                {
                    Proc(w, "GetCameraInformationData", log);
                    byte[] xb;
                    // The response code of the data read is only logged; a missing buffer is
                    // treated as empty text.
                    uint r = w.Read(GetProcData, out xb,
                        0x494D4143 /* CAMI */, 0x444F464E /* NFOD */, 0x00415441 /* ATA */, 0, 0);
                    // Trailing NUL characters are trimmed from the XML text before the regex
                    // search.
                    string xml = Encoding.UTF8.GetString(xb ?? new byte[0]).TrimEnd((char)0);
                    log("CAMINFODATA: " + H(r) + ", " + xml.Length + " znaków");
                    log(xml);
                    Match tm = Regex.Match(xml, @"<TotalShoot>(\d+)</TotalShoot>");
                    // The XML value replaces the procedure result. A number above uint.MaxValue
                    // throws OverflowException, which the catch logs; TotalShoot then keeps the
                    // procedure result and ProcSerial is left unchanged.
                    if (tm.Success) TotalShoot = uint.Parse(tm.Groups[1].Value);
                    tm = Regex.Match(xml, @"<Serial>([^<]+)</Serial>");
                    if (tm.Success) ProcSerial = tm.Groups[1].Value.Trim();
                }
                catch (Exception e) { log("CAMINFODATA: " + e.Message); }
            }
            catch (Exception e) { log("Procedury: " + e.Message); }
            finally
            {
                if (init)
                {
                    try { Proc(w, "TerminateAdjustmentSystem", log); }
                    catch (Exception e) { log("TerminateAdjustmentSystem: " + e.Message); }
                    try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); }
                    catch (Exception e) { log("EventProcEnd: " + e.Message); }
                }
            }
        }

        // Główny odczyt; zwraca słownik właściwości
        public static Dictionary<uint, byte[]> Run(CameraInfo cam, Action<string> log, UsbDev usb = null)
        {
            Dictionary<uint, byte[]> props = new Dictionary<uint, byte[]>();
            // UsbPtp is used when a USB device is given, otherwise WPD with cam.Id. The using
            // block disposes the transport on every return path, including exceptions.
            IPtp w = usb != null ? new UsbPtp(usb.Path, log) : (IPtp)new Wpd(cam.Id);
            using (w)
            {
                byte[] d;
                uint r;
                try
                {
                    // Clears every static result so nothing is carried over from a previous
                    // camera.
                    DeviceSerial = ""; DeviceModel = ""; Lost = false; TotalShoot = null; ProcSerial = ""; MonValues = null; MonCount = null;
                    MonAddr = 0x1015;
                    r = w.Read(GetDeviceInfo, out d);
                    log("GetDeviceInfo: " + H(r) + ", " + (d != null ? d.Length : 0) + " B");
                    string[] di = ParseDeviceInfo(d);
                    // di holds manufacturer, model, firmware and serial number, in that order.
                    // DeviceModel drives every model-specific branch that follows.
                    if (di != null) { DeviceSerial = SerialFromDeviceInfo(di[3]); DeviceModel = (di[1] ?? "").Trim(); log("Dane urządzenia: " + di[0] + " | " + di[1] + " | firmware " + di[2] + " | SN " + di[3]); }
                }
                catch (Exception e) { log("GetDeviceInfo: " + e.Message); }

                // 1D X Mark II: od razu odczyt pamięci, bez trybu zdalnego i EventProcInit.
                if (DeviceModel.EndsWith("1D X Mark II"))
                {
                    log("1D X Mark II: od razu odczyt pamięci (bez trybu zdalnego i EventProcInit).");
                    // props stays empty on this path, so results come back only through MonCount,
                    // MonValues and ProcSerial.
                    RunMon(w, log, true);
                    return props;
                }

                // 1. Tryb zdalny i tryb zdarzeń.
                try
                {
                    r = w.Command(EOS_SetRemoteMode, 1);
                    log("SetRemoteMode(1): " + H(r));
                    // If remote mode 1 is refused, 0x15 is tried. Errors here are only logged.
                    if (r != 0x2001) { r = w.Command(EOS_SetRemoteMode, 0x15); log("SetRemoteMode(0x15): " + H(r)); }
                }
                catch (Exception e) { log("SetRemoteMode: " + e.Message); }
                try { r = w.Command(EOS_SetEventMode, 1); log("SetEventMode(1): " + H(r)); }
                catch (Exception e) { log("SetEventMode: " + e.Message); }

                // 2. Pierwsze zdarzenia.
                for (int i = 0; i < 3; i++)
                {
                    // These three reads are not wrapped in try, so a failure leaves Run; the using
                    // block still closes the transport.
                    r = w.Read(EOS_GetEvent, out d);
                    log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(d, props));
                }

                // Modele z ProcFirst: pytanie o 0xD1AC zrywa połączenie od razu.
                if (Array.Exists(ProcFirst, delegate(string x) { return DeviceModel.EndsWith(" " + x) || DeviceModel.EndsWith("-" + x); })
                    && !props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter))
                {
                    // Reached only for models whose name ends with a space or hyphen followed by
                    // an entry of ProcFirst, such as "Canon EOS 80D", and whose events have not
                    // already supplied either counter.
                    log("Ten model zrywa połączenie przy pytaniu o 0xD1AC: czytam procedurami serwisowymi.");
                    RunService(w, log);
                    try { w.Command(EOS_SetEventMode, 0); w.Command(EOS_SetRemoteMode, 0); } catch { }
                    return props;
                }

                // 3. Pytanie o konkretny rejestr; odpowiedź przychodzi w zdarzeniu.
                uint[] wanted = props.ContainsKey(ShutterReleaseCounter) && !props.ContainsKey(ShutterCounter)
                              ? new uint[] { SerialNumber }
                              : new uint[] { ShutterCounter, ShutterReleaseCounter, SerialNumber };
                // When events already gave ShutterReleaseCounter but not ShutterCounter, only the
                // serial number is requested.
                foreach (uint p in wanted)
                {
                    try { r = w.Command(EOS_RequestDevicePropValue, p); log("RequestDevicePropValue(" + H(p) + "): " + H(r)); }
                    catch (Exception e) { log("RequestDevicePropValue(" + H(p) + "): " + e.Message); Lost = true; break; }
                }
                // Polls up to four times, 300 ms apart, and stops early once ShutterCounter and
                // SerialNumber are both present or the link is lost.
                for (int i = 0; i < 4 && !Lost && !(props.ContainsKey(ShutterCounter) && props.ContainsKey(SerialNumber)); i++)
                {
                    System.Threading.Thread.Sleep(300);
                    try { r = w.Read(EOS_GetEvent, out d); }
                    catch (Exception e) { log("GetEvent: " + e.Message); Lost = true; break; }
                    log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(d, props));
                }
                // Po zerwaniu połączenia dalsze procedury nie mają sensu.
                if (Lost) return props;

                // Gdy aparat nie podał licznika: pamięć Mon albo procedury serwisowe.
                if (!props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter))
                    RunService(w, log);

                // Sets event mode and then remote mode back to 0; errors are ignored.
                try { w.Command(EOS_SetEventMode, 0); w.Command(EOS_SetRemoteMode, 0); } catch { }
            }
            return props;
        }
    }
}
