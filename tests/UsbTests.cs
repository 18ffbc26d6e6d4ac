using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // jeden aparat zastępczy na cały proces

namespace LicznikMigawki.Tests {

    // Odczyty przez WinUSB na aparacie zastępczym (stubs/), tą samą drogą co przycisk „Odczytaj licznik”.
    public class UsbTests {
        public const string Count = "12345", Serial = "87654321";
        public static readonly List<string> Log = new List<string>();

        internal static void Camera(string model, string pid, string events = null, string mode = null) {
            Environment.SetEnvironmentVariable("APARAT_MODEL", model);
            Environment.SetEnvironmentVariable("APARAT_PID", pid);
            Environment.SetEnvironmentVariable("APARAT_LICZNIK", Count);
            Environment.SetEnvironmentVariable("APARAT_NUMER", Serial);
            Environment.SetEnvironmentVariable("APARAT_ZDARZENIA", events);
            Environment.SetEnvironmentVariable("APARAT_TRYB", mode);
        }

        static UsbDev Only() { return Assert.Single(UsbDev.List()); }

        static string Read() { return MainForm.ReadCounter(Only(), Log.Add); }

        [Fact]
        public void CountAndSerialFromEvents() {
            Camera("Canon EOS 5D Mark III", "3236", "D1AC,D1AF");
            Assert.Equal("Canon EOS 5D Mark III: licznik migawki 12345, numer seryjny 87654321", Read());
        }

        [Fact]
        public void NoCounterInEventsReadByServiceProcedures() {
            Camera("Canon EOS 80D", "32D9");
            Assert.Equal("Canon EOS 80D: licznik migawki 12345, numer seryjny 000087654321", Read());
            Camera("Canon EOS M", "3224");
            Assert.Equal("Canon EOS M: licznik migawki 12345, numer seryjny 87654321", Read());
            Camera("Canon EOS-1D X Mark II", "3250");
            Assert.Equal("Canon EOS-1D X Mark II: licznik migawki 12345, numer seryjny 000087654321", Read());
        }

        [Fact]
        public void Eos400DSwitchedToDcpThenRead() {
            Camera("Canon EOS 400D", "3110");
            Assert.Contains("tryb DCP", Read());
            Assert.Equal(CanonDcp.ModePid, Only().Pid);
            Assert.Equal("Canon EOS 400D: licznik migawki 12345, numer seryjny 87654321", Read());
            Assert.Equal(0x3110, Only().Pid);
        }

        [Fact]
        public void PtpCommandReadsDataLongerThanOnePacket() {
            Camera("Canon EOS 400D", "3110");
            byte[] req = new byte[70];
            System.Text.Encoding.ASCII.GetBytes("MonReadAndGetData").CopyTo(req, 0);
            BitConverter.GetBytes(1020).CopyTo(req, 66);
            using (WinUsb u = new WinUsb(Only().Path)) {
                PtpWinUsb.Cmd(u, 0x9052, new uint[] { 0, 1 }, req);
                Assert.Equal(0x2001, PtpWinUsb.Cmd(u, 0x9053, new uint[] { 0, 0, 1 }, null));
                Assert.Equal(0x2001, PtpWinUsb.Cmd(u, 0x1002, new uint[] { 1 }, null));
            }
        }

        [Fact]
        public void Eos1DMarkIIIReadByFaProcedures() {
            Camera("Canon EOS-1D Mark III", "3144", null, "dcp");
            Assert.Equal("Canon EOS-1D Mark III: licznik migawki 12345, numer seryjny 87654321", Read());
        }

        [Fact]
        public void MistakesGiveAMessageNotACrash() {
            File.Delete(Path.Combine(Path.GetTempPath(), "licznik-canon-dcp.txt"));
            Camera("Canon EOS 400D", "3086", null, "dcp");
            Assert.Contains("model jest nieznany", Read());

            Camera("Canon EOS 5D Mark III", "3236");
            UsbDev gone = Only();
            Camera(null, null);
            Assert.StartsWith("Błąd: ", MainForm.ReadCounter(gone, Log.Add));
            Assert.Empty(UsbDev.List());
        }
    }
}
