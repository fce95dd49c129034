/*
 * Exercises the HID device layer end to end against the preamp that Preamp.Attach returns: it
 * scans, stops the scan and hands back the device object the scanner built. Each test attaches its
 * own device and closes it in a finally block, because the preamp is one device shared by the
 * whole run and the tests take turns on it. The tests cover identification and the module
 * overview, the serial number, paging through the update log, system metrics, calibration, loading
 * SPI memory from Intel-hex files, two handles used at once, and releasing the bus when the
 * program's main window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The HID layer against the stand-in preamp.
    /// </summary>
    public class DeviceTests
    {
        [Fact]
        public void ScannerAttachesAndIdentifiesThePreamp()
        {
            HidDevice device = Preamp.Attach();
            try
            {
                // The scanner chooses the device class, and for the application serial it must be
                // the main-board class, not the bootloader one.
                Assert.IsType<DiyPre_Main_HidDevice>(device);
                Assert.Equal(Preamp.ApplicationSerial, device.SerialnumberString);
                Assert.False(device.IsBootloader);
                Assert.False(device.IsOEMDevice);
                Assert.Equal("PreAmp (stand-in)", device.ProductString);
                Assert.False(string.IsNullOrEmpty(device.ManufacturerString));

                // Passes hardware version 1.0 and bundle version 1.2; the module checks and
                // HardwareVersion below are asserted after this call.
                Assert.True(device.GetDeviceOverview(1.0f, 1.2f));
                Assert.True(device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
                Assert.True(device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT));
                Assert.True(device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN));
                Assert.False(device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO));
                Assert.False(device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ));
                Assert.Equal(HidDeviceLogic.BusSlaveErrorCode.I2C_NO_ERROR, device.GetModuleStatus(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT));
                // A module that is not fitted reports -2, whereas the fitted front module above
                // reports I2C_NO_ERROR.
                Assert.Equal(-2, device.GetModuleStatus(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO));
                Assert.True(device.HasBluetoothModule());
                Assert.Equal(1.0f, device.HardwareVersion);

                // Taking and releasing the main bus must each succeed and show up in IsBusMaster.
                Assert.True(device.SetMainBusController());
                Assert.True(device.IsBusMaster(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
                Assert.True(device.ReleaseMainBusController());
                Assert.False(device.IsBusMaster(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void SerialNumberIsWrittenOnceAndReadBack()
        {
            HidDevice device = Preamp.Attach();
            try
            {
                // A freshly attached preamp has no serial yet, so the read gives an empty string.
                Assert.Equal("", device.ReadSerialNumberStr());
                // Controls must be created and used on the UI thread, so the window check runs
                // through Ui.Run, which rethrows assertion failures on the test thread.
                Ui.Run(() =>
                {
                    // the window's prompt for a serial can't be set as one
                    System.Windows.Forms.Form window = device.CreateEditForm();
                    System.Windows.Forms.Control serialNumber = window.Controls.Find("edSerialNumber", true)[0];
                    System.Windows.Forms.Control set = window.Controls.Find("bSetSerialNumber", true)[0];
                    serialNumber.Text = "Please enter a valid serialnumber";
                    Assert.False(set.Enabled);
                    serialNumber.Text = "PCB-0042";
                    Assert.True(set.Enabled);
                });
                Assert.True(device.WriteSerialNumber("PCB-0042"));
                Assert.Equal("PCB-0042", device.ReadSerialNumberStr());
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void UpdateLogRecordsAreWrittenAndReadInPages()
        {
            HidDevice device = Preamp.Attach();
            try
            {
                // Counts the records already in the log, six per page, so that the check below
                // reads only the seven written here; a null or empty page ends the walk.
                int before = 0;
                List<HidDeviceLogic.UpdateLogRecord> page;
                while ((page = device.ReadUpdateLogRecords(before, 6)) != null && page.Count > 0)
                {
                    before += page.Count;
                }
                for (int build = 1; build <= 7; build++)
                {
                    Assert.True(device.WriteUpdateLogRecord(1, 0, build, HidDeviceLogic.UpdateResult.CCMD_USER_CANCELLED));
                }

                List<HidDeviceLogic.UpdateLogRecord> records = new List<HidDeviceLogic.UpdateLogRecord>();
                // Pages forward from the first new record. With seven records and a page size of
                // six, the reads return 6, then 1, then an empty page that stops the loop.
                while ((page = device.ReadUpdateLogRecords(before + records.Count, 6)) != null && page.Count > 0)
                {
                    records.AddRange(page);
                }
                // Builds must come back as 1 to 7 in the order written, which shows that the pages
                // neither overlap nor skip records.
                Assert.Equal(Enumerable.Range(1, 7).Select(b => (byte)b), records.Select(r => r.versionBCD.build));
                HidDeviceLogic.UpdateLogRecord last = records.Last();
                Assert.Equal(HidDeviceLogic.UpdateResult.CCMD_USER_CANCELLED, last.versionBCD.updateResult);
                Assert.Equal(1, last.versionBCD.major);
                // Each record carries its write time, which must lie within a minute of now.
                Assert.InRange((DateTime.Now - last.GetDateTime()).TotalMinutes, -1, 1);
                // Asking for zero records gives null, not an empty list.
                Assert.Null(device.ReadUpdateLogRecords(0, 0));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void SystemMetricsCountUp()
        {
            HidDevice device = Preamp.Attach();
            try
            {
                HidDeviceLogic.SystemMetrics first = device.RetrieveSystemMetrics();
                // Waits a little over a second so that the running timer must have grown between
                // the two reads.
                Thread.Sleep(1100);
                HidDeviceLogic.SystemMetrics second = device.RetrieveSystemMetrics();
                // Reading the metrics leaves the main bus held by this device.
                Assert.True(device.IsBusMaster(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
                Assert.True(first.PREAMPStartCounter > 0);
                Assert.True(first.ACConnectedTimer > first.PREAMPRunningTimer);
                Assert.True(second.PREAMPRunningTimer > first.PREAMPRunningTimer);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void CalibrationAndGainShift()
        {
            HidDevice device = Preamp.Attach();
            try
            {
                // Passing true writes the left channel and false writes the right. The read
                // returns them in the order left offset, left factor, right offset, right factor.
                Assert.True(device.WriteCalibration(true, 0.5f, 1.25f));
                Assert.True(device.WriteCalibration(false, -0.25f, 0.75f));
                float lOffset = 0, lFactor = 0, rOffset = 0, rFactor = 0;
                Assert.True(device.ReadCalibration(ref lOffset, ref lFactor, ref rOffset, ref rFactor));
                Assert.Equal(new[] { 0.5f, 1.25f, -0.25f, 0.75f }, new[] { lOffset, lFactor, rOffset, rFactor });

                ushort shiftLeft = 0, shiftRight = 0;
                Assert.True(device.GetShiftValues(ref shiftLeft, ref shiftRight));
                Assert.NotEqual(0, shiftLeft);
                Assert.NotEqual(0, shiftRight);

                float switchValue = 0;
                // A gain that lies on a switch step converts unchanged, and 6.6 maps to 6.5 as
                // well, so inputs are not simply passed through.
                Assert.True(device.ConvertGainSwitchValue(6.5f, ref switchValue));
                Assert.Equal(6.5f, switchValue);
                Assert.True(device.ConvertGainSwitchValue(6.6f, ref switchValue));
                Assert.Equal(6.5f, switchValue);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void SpiMemoryLoadersProgramTheModules()
        {
            string dir = Files.TempDir();
            string spiFile = Path.Combine(dir, "microphone.ihx");
            // Keeps only the three data records and drops the program-type record at the start and
            // the end-of-file record.
            File.WriteAllLines(spiFile, Files.HexLines(0x22, 0x90).Skip(1).Take(3));
            // a file with a line too short to be a record, and one with a record that fails its checksum
            string faultyFile = Path.Combine(dir, "faulty.ihx");
            File.WriteAllLines(faultyFile, new[] { ":0000", File.ReadAllLines(spiFile)[0] });
            string corruptFile = Path.Combine(dir, "corrupt.ihx");
            // Replaces the first data byte (the two characters at index 9, after the colon,
            // length, address and type) with FF while keeping the old checksum. In the first
            // record 90 becomes FF, so the record's sum no longer comes to zero.
            File.WriteAllLines(corruptFile, File.ReadAllLines(spiFile).Select(line => line.Substring(0, 9) + "FF" + line.Substring(11)));
            HidDevice device = Preamp.Attach();
            try
            {
                // Each loader must refuse both bad files before the good file is loaded.
                Assert.False(device.SetFrontSPImemory(faultyFile));
                Assert.False(device.SetDIGINSPImemory(faultyFile));
                Assert.False(device.SetFrontSPImemory(corruptFile));
                Assert.False(device.SetDIGINSPImemory(corruptFile));
                Assert.True(device.SetFrontSPImemory(spiFile));
                Assert.True(device.SetDIGINSPImemory(spiFile));
                // the modules run their applications again after the memory data
                Assert.Equal(0, device.GetModuleStatus(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT));
                Assert.Equal(0, device.GetModuleStatus(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN));
                // A file that does not exist is refused as well.
                Assert.False(device.SetFrontSPImemory(Path.Combine(dir, "missing.ihx")));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void TwoOpenDevicesGetTheirOwnReplies()
        {
            HidDevice first = Preamp.Attach();
            // Opens a second handle on the same path and wraps it directly in HidDeviceLogic,
            // without going through the scanner.
            HidDeviceLogic second = new HidDeviceLogic(HidApi.hid_open_path(first.Path), first.VendorId, first.ProductId, first.Path, HidScannerLogic.USBPACKETLEN);
            try
            {
                int[] answered = new int[2];
                // Both handles send 200 queries at the same time. Each must get all 200 answers,
                // so no reply may be lost or reach the wrong handle.
                System.Threading.Tasks.Parallel.For(0, 2, d =>
                {
                    for (int i = 0; i < 200; i++)
                    {
                        if ((d == 0 ? first : second).HasBluetoothModule()) answered[d]++;
                    }
                });
                Assert.Equal(new[] { 200, 200 }, answered);
            }
            finally
            {
                // The extra handle is closed before the device it was opened from.
                second.Close();
                first.Close();
            }
        }

        [Fact]
        public void ClosingTheProgramReleasesTheBus()
        {
            // Runs the whole program with its own scanner. Once the program's preamp window is up,
            // the program holds the main bus.
            Ui.RunProgram(mainForm =>
            {
                HidDevice device = Ui.WaitForPreampWindow(mainForm);
                Assert.True(device.IsBusMaster(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
                // Closing the main window must stop scanning and drop every connected device.
                Ui.Run(mainForm.Close);
                Assert.False(Program.mainController.HIDDriver.IsScanning);
                Assert.Empty(Program.mainController.connectedDevices);
            });
            // A new attach after the program has ended finds the main bus released.
            HidDevice again = Preamp.Attach();
            try
            {
                Assert.False(again.IsBusMaster(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
            }
            finally
            {
                again.Close();
            }
        }
    }
}
