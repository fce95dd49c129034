/*
 * Drives firmware updates of the FRONT module through the HidDevice API and through the preamp's
 * edit windows, checking result codes, progress callbacks and module status. Each test attaches a
 * device with Preamp.Attach or AttachBootloader. It sets update info before DetermineUpdateStep or
 * StartUpdate, and closes the device in a finally block. Tests that leave the front in its
 * bootloader end with ProgramFront, which programs, verifies and signs an image so the front is
 * back in its application for the next test. The last test reattaches after closing to check what
 * the board came back as.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// Firmware updates of the modules, as StartUpdate, UpdateOtherModules and the main
    /// bootloader window run them, against the stand-in preamp.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Address of the front module, passed to every direct update call in this class.
        /// </summary>
        private static readonly HidDeviceLogic.ModuleHardwareAddress FRONT = HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT;

        /// <summary>
        /// Programs, verifies and signs a FRONT image directly, leaving the front in its
        /// application.
        /// </summary>
        private static void ProgramFront(HidDevice device, string[] lines)
        {
            // PrepareUpdate must succeed before any hex line is sent. The lines then go twice,
            // once with true to program and once with false to verify, and signing comes last.
            Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_OK, device.PrepareUpdate(FRONT));
            foreach (string line in lines)
            {
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_OK, device.SendUpdateHexLine(FRONT, line, true));
            }
            foreach (string line in lines)
            {
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_OK, device.SendUpdateHexLine(FRONT, line, false));
            }
            // After a failed verify, signing returns false instead, as WrongFilesAreRefused
            // checks.
            Assert.True(device.SignApplication(FRONT));
        }

        [Fact]
        public void FrontModuleIsUpdatedFromABundleWithProgress()
        {
            // Writes a version 1.3.0 bundle with a FRONT section, together with its FRONT.hex,
            // into a fresh temporary directory.
            string bundle = Files.WriteBundle(Files.TempDir(), "1.3.0", "FRONT");
            HidDevice device = Preamp.Attach();
            try
            {
                // Update info is set before DetermineUpdateStep reads the bundle, as in each
                // direct bundle test here.
                device.SetUpdateInfo(1.0f, 1.2f, 0, 0, 1, true);
                // The main board takes the bus before the front is sent into its bootloader, so
                // the FRONT image can be written to it.
                Assert.True(device.SetMainBusController());
                Assert.True(device.StartBootloader(FRONT));
                // DetermineUpdateStep picks the next module from the bundle; with only a FRONT
                // section, that module is FRONT.
                Assert.True(device.DetermineUpdateStep(bundle, true));
                Assert.Equal(FRONT, device.CurrentUpdateModule);

                List<int> progress = new List<int>();
                // The callback receives each progress step. Returning false lets the update go on,
                // while returning true cancels it, as the next test shows.
                Assert.True(device.BundleUpdate((min, max, value, module, moduleProgress) =>
                {
                    Assert.Equal(FRONT, module);
                    progress.Add(value);
                    return false;
                }, "FRONT"));
                // Progress arrives once per step as 1 through 10, so the last value equals
                // ProgressMax.
                Assert.Equal(Enumerable.Range(1, 10), progress);
                Assert.Equal(10, device.ProgressMax);
                // Status 0 follows a completed update, against 1 after the cancel in the next
                // test.
                Assert.Equal(0, device.GetModuleStatus(FRONT));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void CancelledUpdateStopsWithUserCancelled()
        {
            string bundle = Files.WriteBundle(Files.TempDir(), "1.3.0", "FRONT");
            HidDevice device = Preamp.Attach();
            try
            {
                device.SetUpdateInfo(1.0f, 1.2f, 0, 0, 1, true);
                Assert.True(device.DetermineUpdateStep(bundle, true));
                int calls = 0;
                // The counter reaches 2 on the second call, which then returns true and cancels,
                // so no third call is made.
                Assert.False(device.BundleUpdate((min, max, value, module, moduleProgress) => ++calls >= 2, "FRONT"));
                Assert.Equal(2, calls);
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_USER_CANCELLED, device.LastUpdateResult);
                // Status 1 marks the front as left unfinished. ProgramFront then writes the same
                // FRONT.hex so the front runs its application again.
                Assert.Equal(1, device.GetModuleStatus(FRONT));
                ProgramFront(device, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(bundle), "FRONT.hex")));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void WrongFilesAreRefused()
        {
            string dir = Files.TempDir();
            string bundle = Files.WriteBundle(dir, "1.3.0", "FRONT");
            // the FRONT section names a DIGIN image
            File.WriteAllLines(Path.Combine(dir, "FRONT.hex"), Files.HexLines(0x30, 0x30));
            HidDevice device = Preamp.Attach();
            try
            {
                device.SetUpdateInfo(1.0f, 1.2f, 0, 0, 1, true);
                Assert.True(device.DetermineUpdateStep(bundle, true));
                // With no progress callback, the refusal shows only in the false return and in
                // LastUpdateResult.
                Assert.False(device.BundleUpdate(null, ""));
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_WRONG_FILE_TYPE, device.LastUpdateResult);

                // a FRONT image with a data byte changed after its checksum was made
                string[] corrupt = Files.HexLines(0x20, 0x13);
                // In an Intel HEX record, index 9 is past the colon, the two length digits, four
                // address digits and two type digits. Writing FF there changes the first data byte
                // while the record keeps its old checksum.
                corrupt[1] = corrupt[1].Substring(0, 9) + "FF" + corrupt[1].Substring(11);
                File.WriteAllLines(Path.Combine(dir, "FRONT.hex"), corrupt);
                Assert.True(device.DetermineUpdateStep(bundle, true));
                Assert.False(device.BundleUpdate(null, ""));
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_HEX_REC_CRC_ERROR, device.LastUpdateResult);

                // a verify of other data than was programmed
                string[] programmed = Files.HexLines(0x20, 0x11);
                string[] other = Files.HexLines(0x20, 0x12);
                // One image is programmed and a different one is verified: the first verify line
                // returns OK and the second returns a verify error.
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_OK, device.PrepareUpdate(FRONT));
                foreach (string line in programmed)
                {
                    device.SendUpdateHexLine(FRONT, line, true);
                }
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_OK, device.SendUpdateHexLine(FRONT, other[0], false));
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_HEX_REC_VERIFY_ERROR, device.SendUpdateHexLine(FRONT, other[1], false));
                // The image is not signed after the failed verify, so the front is reprogrammed
                // below with the data that was actually written.
                Assert.False(device.SignApplication(FRONT));

                ProgramFront(device, programmed);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void UpdateThatCannotStartIsEndedWithTheButtonsBack()
        {
            string dir = Files.TempDir();
            string bundle = Files.WriteBundle(dir, "1.3.0", "FRONT");
            // Deleting FRONT.hex leaves the bundle naming a file that is not there, so the update
            // cannot start.
            File.Delete(Path.Combine(dir, "FRONT.hex"));
            Ui.RunProgram(mainForm =>
            {
                HidDevice device = Ui.WaitForPreampWindow(mainForm);
                Form form = device.EditForm;
                try
                {
                    // StartUpdate runs as a task so the test can dismiss the "Update failed"
                    // message box while the call waits on it.
                    System.Threading.Tasks.Task<bool> started = Ui.Start(() => ((EditDIYPREAMPForm)form).StartUpdate(bundle));
                    Ui.CloseMessageBox("Update failed");
                    Assert.False(started.Result);
                    Assert.False(device.UpdateStarted);
                    // Both update buttons must be enabled again after the failed start.
                    Assert.True(Ui.Invoke(form, () => form.Controls.Find("bSelectUpdatefileAndUpdate", true)[0].Enabled));
                    Assert.True(Ui.Invoke(form, () => form.Controls.Find("bStartMostRecentUpdate", true)[0].Enabled));
                }
                finally
                {
                    // the front waited in its bootloader for the update
                    ProgramFront(device, Files.HexLines(0x20, 0x20));
                }
            });
        }

        [Fact]
        public void MainBootloaderWindowUpdatesMainAndWarmStarts()
        {
            string dir = Files.TempDir();
            string withoutMain = Files.WriteBundle(dir, "1.3.0", "FRONT");
            // A bundle from the repository's update-server folder that includes a main image,
            // unlike withoutMain.
            string bundle = Path.Combine(Files.RepositoryRoot(), "stubs", "update-server", "bundle", "PreAmp_v1.1.0.upd");
            DiyPre_MainBootloader_HidDevice device = Preamp.AttachBootloader();
            try
            {
                // In its bootloader, the board reports the bootloader serial; after the warm start
                // it reports the application serial.
                Assert.Equal(Preamp.BootloaderSerial, device.SerialnumberString);
                Ui.Run(() =>
                {
                    EditDIYPREAMPMainBootloader form = (EditDIYPREAMPMainBootloader)device.CreateEditForm();
                    // as MainForm.DeviceStateEvent finds a board in its bootloader at start
                    device.SetUpdateInfo(HidDeviceLogic.BcdToFloat(0x10), -1.0f, 0, 0, 1, false);
                    // With mainUpdateOnly set, the bundle holding only FRONT is refused with a
                    // module setup failure.
                    device.mainUpdateOnly = true;

                    Assert.False(form.StartUpdate(withoutMain));
                    Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_MODULE_SETUP_FAILURE, device.LastUpdateResult);

                    // programmed, verified and signed: the warm start into the application succeeds
                    Assert.True(form.StartUpdate(bundle));
                });
            }
            finally
            {
                device.Close();
            }
            // Reattaching after Close shows what the board became after the warm start: the
            // application device type and serial.
            HidDevice application = Preamp.Attach();
            application.Close();
            Assert.IsType<DiyPre_Main_HidDevice>(application);
            Assert.Equal(Preamp.ApplicationSerial, application.SerialnumberString);
        }
    }
}
