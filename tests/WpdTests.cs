using Xunit;

namespace LicznikMigawki.Tests {

    // Wyszukiwanie i odczyty przez Windows Portable Devices na zastępnikach (stubs/wpd.c).
    public class WpdTests {
        [Fact]
        public void SearchListsTheCameraWithModelAndMaker() {
            UsbTests.Camera("Canon EOS 5D Mark III", "3236");
            CameraInfo cam = Assert.Single(Reader.ListCameras());
            Assert.Equal("Canon EOS 5D Mark III", cam.Name);
            Assert.Equal("Canon Inc.", cam.Maker);
            UsbTests.Camera(null, null);
            Assert.Empty(Reader.ListCameras());
        }

        [Fact]
        public void ReadFromEventsAndByServiceProcedures() {
            UsbTests.Camera("Canon EOS 5D Mark III", "3236", "D1AC,D1AF");
            Assert.Equal("Canon EOS 5D Mark III: licznik migawki 12345, numer seryjny 87654321",
                         MainForm.ReadCounter(Assert.Single(Reader.ListCameras()), UsbTests.Log.Add));
            UsbTests.Camera("Canon EOS 80D", "32D9");
            Assert.Equal("Canon EOS 80D: licznik migawki 12345, numer seryjny 000087654321",
                         MainForm.ReadCounter(Assert.Single(Reader.ListCameras()), UsbTests.Log.Add));
        }
    }
}
