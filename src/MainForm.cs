/*
 * Builds a Windows Forms window that lists cameras found through two discovery paths and, on
 * request, reads the shutter count of the selected one, writing progress to a log box. The entries
 * list is kept parallel to the list box items, so a selected index picks the object handed to
 * ReadCounter. ReadCounter branches on that object's type and USB product id. A device already in
 * DCP mode is read with a remembered model. A known model is either read directly or switched into
 * DCP mode and must be searched for again. Anything else goes through Reader.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace LicznikMigawki {

    // Okno główne: lista aparatów (WPD i WinUSB), odczyt licznika wybranego, dziennik.
    internal class MainForm : Form {
        ListBox list = new ListBox { Dock = DockStyle.Top, Height = 120 };
        /// <summary>
        /// Holds the CameraInfo or UsbDev behind each list row at the same index; only Add and
        /// Search change it, always together with list.Items.
        /// </summary>
        List<object> entries = new List<object>();
        Label result = new Label { Dock = DockStyle.Top, Height = 40 };
        TextBox logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public MainForm() {
            Text = "Licznik migawki Canon";
            Width = 640; Height = 480;
            Button search = new Button { Text = "Szukaj aparatów", AutoSize = true };
            Button read = new Button { Text = "Odczytaj licznik", AutoSize = true };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            buttons.Controls.AddRange(new Control[] { search, read });
            // Docking is laid out from the last control in the collection backwards, so this order
            // stacks buttons, list and result at the top and lets logBox fill the rest.
            Controls.AddRange(new Control[] { logBox, result, list, buttons });
            search.Click += delegate { Search(); };
            // With no selection the index is -1, null is passed, and ReadCounter returns its
            // prompt text.
            read.Click += delegate { result.Text = ReadCounter(list.SelectedIndex >= 0 ? entries[list.SelectedIndex] : null, Log); };
            Load += delegate { Search(); };
        }

        void Log(string s) { logBox.AppendText(s + Environment.NewLine); }

        void Add(object entry, string text) { entries.Add(entry); list.Items.Add(text); }

        void Search() {
            list.Items.Clear();
            entries.Clear();
            // Each discovery path has its own try, so a failure in one is logged and the other
            // still adds its devices.
            try { foreach (CameraInfo c in Reader.ListCameras()) Add(c, "WPD: " + c.Name + " (" + c.Maker + ")"); }
            catch (Exception e) { Log("WPD: " + e.Message); }
            try {
                foreach (UsbDev d in UsbDev.List()) {
                    CanonDcp.Model m;
                    // For example, PID 0x04A9 prints as "04A9", followed by the model name, the
                    // DCP mode note, or nothing.
                    Add(d, "WinUSB: PID " + d.Pid.ToString("X4") + (CanonDcp.Models.TryGetValue(d.Pid, out m) ? " (" + m.Name + ")"
                                                                  : d.Pid == CanonDcp.ModePid ? " (tryb DCP)" : ""));
                }
            }
            catch (Exception e) { Log("WinUSB: " + e.Message); }
            Log("Znalezione aparaty: " + entries.Count);
        }

        // Odczyt wybranej pozycji listy (CameraInfo z WPD albo UsbDev z WinUSB); zwraca tekst wyniku.
        public static string ReadCounter(object entry, Action<string> log) {
            CameraInfo cam = entry as CameraInfo;
            UsbDev usb = entry as UsbDev;
            if (cam == null && usb == null) return "Wybierz aparat z listy.";
            try {
                CanonDcp.Model m;
                if (usb != null && usb.Pid == CanonDcp.ModePid) {
                    m = CanonDcp.Recall();
                    // Recall yields null when no model was stored by an earlier switch, so the
                    // mode PID alone cannot say which model to read.
                    if (m == null) return "Aparat jest w trybie DCP, ale model jest nieznany: wyłącz i włącz aparat, potem odczytaj go jeszcze raz, żeby przełączyć go ponownie.";
                    return ReadDcp(usb, m, log);
                }
                if (usb != null && CanonDcp.Models.TryGetValue(usb.Pid, out m)) {
                    if (!m.Switch901F) return ReadDcp(usb, m, log);
                    using (WinUsb u = new WinUsb(usb.Path)) {
                        // Opens session 1 and then sends 0x901F; both response codes are logged in
                        // hex.
                        log("OpenSession: 0x" + PtpWinUsb.Cmd(u, 0x1002, new uint[] { 1 }, null).ToString("X4"));
                        log("ChangeUSBProtocol: 0x" + PtpWinUsb.Cmd(u, 0x901F, new uint[0], null).ToString("X4"));
                    }
                    // Stored so that a later read of the device under ModePid can recall which
                    // model it is.
                    CanonDcp.Remember(usb.Pid);
                    return m.Name + " przechodzi w tryb DCP i pojawi się ponownie: szukaj aparatów jeszcze raz i odczytaj go.";
                }
                Dictionary<uint, byte[]> props = Reader.Run(cam, log, usb);
                if (Reader.Lost) return "Aparat zerwał połączenie podczas odczytu.";
                byte[] v;
                // Fallback order: ShutterCounter, then ShutterReleaseCounter, then MonCount, then
                // TotalShoot; count is null only when all four are missing.
                uint? count = props.TryGetValue(Reader.ShutterCounter, out v) ? BitConverter.ToUInt32(v, 0)
                            : props.TryGetValue(Reader.ShutterReleaseCounter, out v) ? BitConverter.ToUInt32(v, 0)
                            : Reader.MonCount ?? Reader.TotalShoot;
                // The property's ASCII is cut at the first zero byte; otherwise ProcSerial is used
                // when it is not empty, else DeviceSerial.
                string serial = props.TryGetValue(Reader.SerialNumber, out v) ? Encoding.ASCII.GetString(v).Split('\0')[0]
                              : Reader.ProcSerial != "" ? Reader.ProcSerial : Reader.DeviceSerial;
                if (count == null) return Reader.DeviceModel + ": aparat nie podał licznika migawki.";
                return Result(Reader.DeviceModel, count.Value, serial);
            }
            catch (Exception e) { log("Błąd: " + e.Message); return "Błąd: " + e.Message; }
        }

        static string ReadDcp(UsbDev usb, CanonDcp.Model m, Action<string> log) {
            string serial;
            uint count;
            // The using block closes the USB connection before the result text is built.
            using (WinUsb u = new WinUsb(usb.Path)) count = CanonDcp.Read(u, m, log, out serial);
            return Result(m.Name, count, serial);
        }

        static string Result(string model, uint count, string serial) {
            return model + ": licznik migawki " + count + ", numer seryjny " + serial;
        }
    }
}
