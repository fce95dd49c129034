/*
 * Tests the update bundle through MainController: download from a local HTTP folder that
 * PREAMP_UPDATE_URL points at, refusal of bad downloads, version extraction from a downloaded or
 * forced bundle file, and the device's decision whether an update is needed. Most tests run inside
 * the started program through WithController, while the refusal test calls the static
 * readReleaseFile alone. The URL variable is set for the whole process and stays set after a test.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The update bundle: download from the update server, extraction and what it offers, through
    /// the controller of the running program.
    /// </summary>
    public class BundleTests
    {
        /// <summary>
        /// Runs the body with the program's controller once the program has started up with the
        /// preamp attached.
        /// </summary>
        private static void WithController(Action<MainController> body)
        {
            Ui.RunProgram(mainForm =>
            {
                // The body waits for the preamp window, so connectedDevices[0] in the tests is the
                // attached preamp.
                Ui.WaitForPreampWindow(mainForm);
                body(Program.mainController);
            });
        }

        /// <summary>
        /// A device of the given product that is not connected: the bundle code reads only its
        /// product and versions.
        /// </summary>
        private static HidDeviceLogic Device(ushort productId)
        {
            // The zero handle leaves the device unopened; the tests vary only the product id.
            return new HidDeviceLogic(IntPtr.Zero, 13406, productId, "none", HidScannerLogic.USBPACKETLEN);
        }

        [Fact]
        public void WebBundleIsRetrievedAndExtracted()
        {
            using (HttpFolder server = HttpFolder.UpdateServer())
            {
                WithController(controller =>
                {
                    // The returned folder is where the download must land, under its PREAMP
                    // subfolder.
                    string appData = Files.UseFreshApplicationData();
                    Environment.SetEnvironmentVariable("PREAMP_UPDATE_URL", server.Url);
                    HidDeviceLogic preamp = Program.mainController.connectedDevices[0];
                    // as MainForm.DeviceStateEvent: on the thread pool
                    Assert.True(Task.Run(() => controller.RetrieveUpdateFiles(preamp)).Result);
                    Assert.True(controller.WaitForHttpsToComplete(0));
                    Assert.True(File.Exists(Path.Combine(appData, "PREAMP", "PreAmp_MAIN.hex")));

                    // Hardware 1.0 and non-OEM select the served bundle, whose version is 1.1.0.
                    Assert.True(controller.ExtractFirmwareVersions(1.0f, false));
                    // Comparing arrays shows all three version parts when one differs.
                    Assert.Equal(new[] { 1, 1, 0 }, new[] { controller.NewMajorVersion, controller.NewMinorVersion, controller.NewBuildVersion });
                    Assert.Equal(Path.Combine(appData, "PREAMP"), controller.BundleFilePath);
                    string releaseNotes = null;
                    Assert.True(controller.ReleaseFileExists(ref releaseNotes));
                    Assert.StartsWith("PreAmp firmware bundle v1.1.0", File.ReadAllLines(releaseNotes)[0]);
                    // a copy is kept for when a later download fails
                    Assert.True(File.Exists(Path.Combine(appData, "PREAMP", "BAK", "PreAmp_v1.1.0.upd")));
                });
            }
        }

        [Fact]
        public void OemListAdmitsItsCustomersOnly()
        {
            using (HttpFolder server = HttpFolder.UpdateServer())
            {
                WithController(controller =>
                {
                    Files.UseFreshApplicationData();
                    Environment.SetEnvironmentVariable("PREAMP_UPDATE_URL", server.Url);
                    HidDeviceLogic oemPreamp = Device(2002);
                    Assert.True(Task.Run(() => controller.RetrieveUpdateFiles(oemPreamp)).Result);
                    oemPreamp.Close();
                    // A listed customer is admitted, an unlisted one refused, and a line starting
                    // with the list's comment marker does not count as a customer id.
                    Assert.True(controller.oemCustomerAllowed("1001"));
                    Assert.False(controller.oemCustomerAllowed("1002"));
                    Assert.False(controller.oemCustomerAllowed("// customerId"));
                    Assert.True(controller.ExtractFirmwareVersions(1.0f, true));
                });
            }
        }

        [Fact]
        public void DownloadThatIsNotAZipIsRefused()
        {
            string served = Files.TempDir();
            // Each download is refused by its content: the .zip is HTML, the OEM list starts with
            // the zip signature, and PreAmpOEM.zip is not served at all.
            File.WriteAllText(Path.Combine(served, "PreAmp.zip"), "<html>not found</html>");
            File.WriteAllText(Path.Combine(served, "OEMConfig.dat"), "PK\u0003\u0004 a zip, not an OEM list");
            string target = Files.TempDir();
            using (HttpFolder server = HttpFolder.Serve(served))
            {
                Environment.SetEnvironmentVariable("PREAMP_UPDATE_URL", server.Url);
                Assert.False(MainController.readReleaseFile(target, "PreAmp.zip").Result);
                Assert.False(MainController.readReleaseFile(target, "OEMConfig.dat").Result);
                Assert.False(MainController.readReleaseFile(target, "PreAmpOEM.zip").Result);
                // A refused download leaves nothing behind in the target folder.
                Assert.Empty(Directory.GetFiles(target));
            }
        }

        [Fact]
        public void ForcedBundleFileIsReadFromItsOwnFolder()
        {
            string dir = Files.TempDir();
            string bundle = Files.WriteBundle(dir, "2.4.6", "MAIN", "FRONT", "DIGIN");
            WithController(controller =>
            {
                controller.ForcedBundleUpdateFile = bundle;
                Assert.True(controller.ExtractFirmwareVersions(1.0f, false));
                // A forced bundle is read from its own folder, not from application data.
                Assert.Equal(dir, controller.BundleFilePath);
                Assert.Equal(bundle, controller.UpdateInfoFilename);
                Assert.Equal(new[] { 2, 4, 6 }, new[] { controller.NewMajorVersion, controller.NewMinorVersion, controller.NewBuildVersion });

                // a bundle for other hardware offers nothing
                Assert.False(controller.ExtractFirmwareVersions(2.0f, false));
            });
        }

        [Fact]
        public void BundleThatNamesAMissingModuleFileFails()
        {
            string dir = Files.TempDir();
            string bundle = Files.WriteBundle(dir, "2.4.6", "MAIN", "DIGIN");
            // DIGIN is still named in the bundle, so extraction fails as a whole even though
            // MAIN.hex exists.
            File.Delete(Path.Combine(dir, "DIGIN.hex"));
            WithController(controller =>
            {
                controller.ForcedBundleUpdateFile = bundle;
                Assert.False(controller.ExtractFirmwareVersions(1.0f, false));
            });
        }

        [Fact]
        public void UpdateIsNecessaryForANewerMajorMinorOrBuild()
        {
            WithController(controller =>
            {
                HidDeviceLogic device = Device(2000);
                device.SetUpdateInfo(1.0f, 1.2f, 5, 3, 2, true);   // installed bundle 2.3.5
                // Each entry is the part CheckUpdateNecessary names for the matching version
                // against installed 2.3.5; 2.4.0 counts as minor though its build is lower, and an
                // equal (2.3.5) or older (1.9.9) bundle needs no update and names nothing.
                string[] expected = { "major ", "minor ", "build ", "", "" };
                string[] versions = { "3.0.0", "2.4.0", "2.3.6", "2.3.5", "1.9.9" };
                for (int i = 0; i < versions.Length; i++)
                {
                    controller.ForcedBundleUpdateFile = Files.WriteBundle(Files.TempDir(), versions[i], "MAIN");
                    Assert.True(controller.ExtractFirmwareVersions(1.0f, false));
                    device.UpdateUpdateVersionInfo();
                    // The version info came from a forced file, so the update does not count as a
                    // web update.
                    Assert.False(device.IsWebUpdate);
                    string what;
                    Assert.Equal(expected[i].Length > 0, device.CheckUpdateNecessary(out what));
                    Assert.Equal(expected[i], what);
                }
                device.Close();
            });
        }
    }
}
