/*
 * Starts the whole program through Ui.RunProgram and checks what the main window and the preamp's
 * edit window show for the attached preamp. The serial theory sets PREAMP_STUB_SERIAL for one run
 * and clears it in a finally block, so later tests see the default serial. One test follows the
 * window through its life: closing hides it, and the main window can restore it. A restart into
 * the bootloader and a warm start back each swap the window for the matching type. Another writes
 * an update log record before the program starts, so the device info list shows it.
 */
using System.Linq;
using System.Windows.Forms;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The program as it starts: the main window and the preamp's window, with the stand-in
    /// preamp attached and no update bundle to offer.
    /// </summary>
    public class WindowTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("12")]      // a USB serial that ends before its bootloader mark
        public void MainWindowShowsTheAttachedPreamp(string usbSerial)
        {
            // A null value clears the variable, and the expected serial then falls back to
            // Preamp.ApplicationSerial.
            System.Environment.SetEnvironmentVariable("PREAMP_STUB_SERIAL", usbSerial);
            try
            {
                ShowsTheAttachedPreamp(usbSerial ?? Preamp.ApplicationSerial);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("PREAMP_STUB_SERIAL", null);
            }
        }

        private static void ShowsTheAttachedPreamp(string usbSerial)
        {
            Ui.RunProgram(mainForm =>
            {
                Ui.WaitForPreampWindow(mainForm);
                // The module list fills in after the window appears, so the test waits for the
                // DIGIN line before reading lbInfo once.
                Ui.WaitFor(() => Ui.Items(mainForm, "lbInfo").Any(s => s.StartsWith("Found DIGIN module")), "the module list");
                string[] info = Ui.Items(mainForm, "lbInfo");
                // The header lines end in a carriage return while the module lines do not, so the
                // expected strings differ in that.
                Assert.Contains("SerialNumber= " + usbSerial + "\r", info);
                Assert.Contains("Mainboard application is running\r", info);
                Assert.Contains("Bluetooth module installed\r", info);
                Assert.Contains("Hardware version= 1.0\r", info);
                Assert.Contains("Found FRONT module", info);
                // FRONT and DIGIN are reported, but no PHONO module.
                Assert.DoesNotContain(info, s => s.StartsWith("Found PHONO"));
                Assert.Equal("1", Ui.Invoke(mainForm, () => mainForm.Controls.Find("lblNrOfDevicesConnected", true)[0].Text));
                // The main window stays hidden while the preamp window is shown.
                Assert.False(Ui.Invoke(mainForm, () => mainForm.Visible));
            });
        }

        [Fact]
        public void PreampWindowIsHiddenRestoredAndClosedOnRemoval()
        {
            Ui.RunProgram(mainForm =>
            {
                HidDevice device = Ui.WaitForPreampWindow(mainForm);
                Form window = device.EditForm;
                Assert.IsType<EditDIYPREAMPForm>(window);

                // the user closes it: hidden, and the main window can bring it back
                Ui.Invoke(mainForm, () => { window.Close(); return 0; });
                Assert.False(window.IsDisposed);
                Assert.False(Ui.Invoke(mainForm, () => window.Visible));
                Assert.True(Ui.Invoke(mainForm, () => mainForm.Visible));
                Assert.Same(device, mainForm.LastHiddenDevice);
                Ui.Invoke(mainForm, () => { mainForm.LastHiddenDevice.ShowEditForm(); return 0; });
                Assert.True(Ui.Invoke(mainForm, () => window.Visible));

                // the main board restarts in its bootloader: the preamp is removed, then comes back
                Assert.True(Ui.Invoke(mainForm, () => device.StartBootloader(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN)));
                Ui.WaitFor(() => window.IsDisposed, "the window to close");
                HidDevice bootloader = Ui.WaitForPreampWindow(mainForm);
                Assert.IsType<DiyPre_MainBootloader_HidDevice>(bootloader);
                Assert.IsType<EditDIYPREAMPMainBootloader>(bootloader.EditForm);

                // Warmstart takes the board back to its application. The bootloader window is
                // cleared, and an EditDIYPREAMPForm appears again.
                Assert.True(Ui.Invoke(mainForm, () => ((DiyPre_MainBootloader_HidDevice)bootloader).Warmstart()));
                Ui.WaitFor(() => bootloader.EditForm == null, "the bootloader window to close");
                Assert.IsType<EditDIYPREAMPForm>(Ui.WaitForPreampWindow(mainForm).EditForm);
            });
        }

        [Fact]
        public void PreampWindowShowsTheDeviceInfo()
        {
            HidDevice preamp = Preamp.Attach();
            // The record is written before the program starts; its 1, 0, 0 appear in lbDeviceInfo
            // as 01.00.00 with the result OK.
            Assert.True(preamp.WriteUpdateLogRecord(1, 0, 0, HidDeviceLogic.UpdateResult.CCMD_OK));
            string serialNumber = preamp.ReadSerialNumberStr();
            preamp.Close();
            Ui.RunProgram(mainForm =>
            {
                Form window = Ui.WaitForPreampWindow(mainForm).EditForm;
                string[] info = Ui.Items(window, "lbDeviceInfo");
                Assert.Contains("Number of times switched on: 42", info);
                Assert.Contains("Bluetooth module detected", info);
                Assert.Contains(info, s => s.StartsWith("Time connected to mains: 10d:00h:"));
                Assert.Contains(info, s => s.StartsWith("01.00.00 Installed") && s.EndsWith(" OK"));
                // An empty serial number shows a prompt in the field instead of a serial.
                Assert.Equal(string.IsNullOrEmpty(serialNumber) ? "Please enter a valid serialnumber" : serialNumber, Ui.Invoke(window, () => window.Controls.Find("edSerialNumber", true)[0].Text));
                Assert.False(string.IsNullOrEmpty(Ui.Invoke(window, () => window.Controls.Find("edSourceName1", true)[0].Text)));
                // With no bundle offered, the most-recent-update button says that no web update is
                // available.
                Assert.Equal("No web-update available", Ui.Invoke(window, () => window.Controls.Find("bStartMostRecentUpdate", true)[0].Text));
            });
        }
    }
}
