/*
 * Drives the preamp configuration window. It reads and shows device data through the HID device
 * object in _Owner, runs firmware updates module by module, and reads or writes settings, names,
 * logo and serial number. Every device request follows one pattern: fill a fixed-size out buffer
 * with a command group, a payload length, a sub-command and a selector, then call
 * ReadAfterWriteUsbCommand up to three times with a pause between tries. Load captures the layout
 * and disables everything, and StartUpdateTimer_Tick then fills the window once. StartUpdate,
 * UpdateOtherModules, ContinueUpdate and EndUpdate share the owner's update state, and clone read
 * and write move device data through an INI file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using HIDInterface;

namespace DIYPre_ConfigTool
{
    public partial class EditDIYPREAMPForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Device object that every request and update step goes through; the constructor also
        /// registers ShowUpdateButton with it so the device side can refresh the update controls.
        /// </summary>
        private readonly DiyPre_Main_HidDevice _Owner;
        /// <summary>
        /// Replaced by StartTimer before each request; it stays null until the first request, which
        /// makes ShowReceivedData report -1 msec.
        /// </summary>
        private Stopwatch _stopWatch = null;
        /// <summary>
        /// Cancel flag: StartUpdate and ContinueUpdate clear it, bCancelUpdate_Click sets it, and
        /// UpdateProgressCallback returns it to the running update on every progress report.
        /// </summary>
        private bool _abortUpdate;
        /// <summary>
        /// Prompt placed in the serial box when the device has no serial. edSerialNumber_KeyDown
        /// and edSerialNumber_TextChanged compare against this exact text, so a change here changes
        /// all three places.
        /// </summary>
        private const string _serialNumberEmptyText = "Please enter a valid serialnumber";
        /// <summary>
        /// Form height and group tops captured in Load before anything moves;
        /// HidePreAmpConfiguration and ShowPreAmpConfiguration compute both layouts from these
        /// values.
        /// </summary>
        private ScreenLayout _ScreenLayout;

        /// <summary>
        /// Stops the request stopwatch and formats each of the first ARM_2_USB_BUFFER_LENGTH reply
        /// bytes in decimal, followed by the elapsed time. data must be at least that long.
        /// </summary>
        public void ShowReceivedData(object sender, byte[] data)
        {
            // -1 stands for a reply with no timed request, because StartTimer has not run yet.
            Int64 msec = -1;
            if (_stopWatch != null)
            {
                _stopWatch.Stop();
                // The elapsed time covers the span from StartTimer to this call, which includes
                // any retries made in between.
                msec = _stopWatch.ElapsedMilliseconds;
            }
            StringBuilder sb = new StringBuilder(325);
            for (int i = 0; i < HidDevices.ARM_2_USB_BUFFER_LENGTH; ++i)
            {
                sb.Append(String.Format("{0:D} ", data[i]));
            }
            sb.Append(String.Format(" ({0} msec)", msec));
        }

        /// <summary>
        /// Passes a reply on to ShowReceivedData only when the caller has a SynchronizationContext,
        /// as the WinForms UI thread does; calls from threads without one do nothing.
        /// </summary>
        public void DeviceDataReceived(object sender, byte[] data)
        {
            if (SynchronizationContext.Current != null)
            {
                ShowReceivedData(sender, data);
            }
        }

        /// <summary>
        /// Restarts timing for a request; each request method calls this just before its first
        /// send.
        /// </summary>
        public void StartTimer()
        {
            _stopWatch = System.Diagnostics.Stopwatch.StartNew();
        }

        /// <summary>
        /// Last whole module percentage shown in the update group title. It starts at -1, which no
        /// truncated percentage equals, so the first progress report always writes the title.
        /// </summary>
        private int _lastModuleUpdateProgress = -1;

        /// <summary>
        /// Builds the controls and ties the form to its device. ShowUpdateButton is registered as
        /// the device's callback, and OEM devices get their own window title.
        /// </summary>
        public EditDIYPREAMPForm(DiyPre_Main_HidDevice aHidDevice)
        {
            InitializeComponent();
            _Owner = aHidDevice;
            _Owner.AddCallBackUpdateButtonOnEditForm(ShowUpdateButton);
            if (aHidDevice.IsOEMDevice)
            {
                this.Text = "OEM DIY-PRE amplifier configuration tool";
            }
            // Cancel stays disabled until one of the two update buttons starts an update.
            bCancelUpdate.Enabled = false;
        }

        /// <summary>
        /// Formats the first USB_2_ARM_BUFFER_LENGTH bytes of an outgoing message as two-digit hex
        /// separated by spaces, such as 0A 1F. bufOut must be at least that long.
        /// </summary>
        public void WriteUSBOutMessage(ref byte[] bufOut)
        {
            StringBuilder sb = new StringBuilder(320);
            for (int i = 0; i < HidDevices.USB_2_ARM_BUFFER_LENGTH; ++i)
                sb.Append(bufOut[i].ToString("X2") + " ");
        }

        /// <summary>
        /// Progress hook handed to BundleUpdate. It clamps progressValue into the range, so 120
        /// with a range of 0 to 100 is shown as 100, and it rewrites the group title only when the
        /// whole module percentage changes. Application.DoEvents lets the window repaint and lets a
        /// Cancel click run while the update holds the UI thread. The return value hands
        /// _abortUpdate back to the caller.
        /// </summary>
        bool UpdateProgressCallback(int minValue, int maxValue, int progressValue, HidDeviceLogic.ModuleHardwareAddress currentModule, double moduleProgress)
        {
            pbUpdate.Minimum = minValue;
            pbUpdate.Maximum = maxValue;
            if (progressValue < minValue)
            {
                progressValue = minValue;
            }
            else if (progressValue > maxValue)
            {
                progressValue = maxValue;
            }
            pbUpdate.Value = progressValue;
            // Example: reports of 42.3 and then 42.8 both truncate to 42, so the second one leaves
            // the title alone even though N0 would now show 43.
            if (_lastModuleUpdateProgress != (int)moduleProgress)
            {
                gbUpdate.Text = string.Format("Update {0} module ({1,1:N0}%)", _Owner.ModuleAddressToStr(_Owner.CurrentUpdateModule), moduleProgress);
            }
            _lastModuleUpdateProgress = (int)moduleProgress;

            Application.DoEvents();

            // True after a Cancel click, false otherwise.
            return _abortUpdate;
        }

        /// <summary>
        /// Local update from a .upd bundle the user picks. The chosen path becomes the main
        /// controller's forced bundle file, version info and buttons are refreshed from it, a new
        /// update log is started, and StartUpdate runs synchronously with the same path. A
        /// cancelled dialog does nothing.
        /// </summary>
        private void bSelectUpdatefileAndUpdate_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Update bundle (*.upd)|*.upd";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Cancel is enabled before StartUpdate because the whole update runs inside
                    // this click handler.
                    bCancelUpdate.Enabled = true;
                    // Marks the update as local; ShowUpdateButton reads this flag to choose
                    // between web and local wording.
                    _Owner.IsWebUpdate = false;
                    Program.mainController.ForcedBundleUpdateFile = openFileDialog.FileName;
                    // The forced bundle path is set first so that version extraction and
                    // UpdateUpdateVersionInfo work from the chosen file before StartUpdate begins.
                    Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion, _Owner.IsOEMDevice);
                    _Owner.UpdateUpdateVersionInfo();
                    _Owner.UpdateFormButtons();
                    // A new update log is opened before any module is touched, so records written
                    // by EndUpdate belong to this run.
                    _Owner.StartUpdateLog();
                    StartUpdate(openFileDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Loads a bitmap through loadBitmapFile and writes it with setCustomLogo without a
        /// progress bar. When the file is missing or is not an accepted BMP, loadBitmapFile returns
        /// null and nothing is sent.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlgOpenFile = new OpenFileDialog();
            dlgOpenFile.Title = "Select BMP File";
            dlgOpenFile.CheckFileExists = true;
            dlgOpenFile.CheckPathExists = true;
            dlgOpenFile.DefaultExt = "bmp";
            dlgOpenFile.Filter = "bmp files (*.bmp)|*.bmp";
            dlgOpenFile.FilterIndex = 2;
            dlgOpenFile.RestoreDirectory = true;
            dlgOpenFile.ReadOnlyChecked = true;

            if (dlgOpenFile.ShowDialog() == DialogResult.OK)
            {
                byte[] bmpLogoData = loadBitmapFile(dlgOpenFile.FileName);
                if (bmpLogoData != null)
                {
                    setCustomLogo(bmpLogoData, null);
                }
            }
        }

        /// <summary>
        /// Only raises the flag; the running update sees it the next time UpdateProgressCallback
        /// returns.
        /// </summary>
        private void bCancelUpdate_Click(object sender, EventArgs e)
        {
            _abortUpdate = true;
        }

        /// <summary>
        /// Splits a number of seconds into days, hours, minutes and seconds by repeated division.
        /// Example: 90061 is 1 day (86400) with 3661 left, then 1 hour with 61 left, then 1 minute
        /// with 1 left, giving 1d:01h:01m:01s. Days are not padded; the other parts always have two
        /// digits.
        /// </summary>
        private string convertSecondsToTimeString(uint seconds)
        {
            const uint secPerDay = 24 * 3600;
            uint days = seconds / secPerDay;
            seconds -= (days * secPerDay);

            const uint secPerHour = 3600;
            uint hours = seconds / secPerHour;
            seconds -= (hours * secPerHour);

            const uint secPerMinute = 60;
            uint minutes = seconds / secPerMinute;
            seconds -= (minutes * secPerMinute);
            string result = string.Format("{0:D}d:{1:D2}h:{2:D2}m:{3:D2}s", days, hours, minutes, seconds);
            return result;
        }
        
        /// <summary>
        /// Refreshes the version info, resets every option control through EnableButtons, then sets
        /// the text and state of the most-recent-update button. That button is enabled only when
        /// the owner has a bundle path; a web update also needs at least one new version part above
        /// -1. An installed bundle version with any part equal to 255 is left out of the text. The
        /// new-firmware message box appears only while the main controller's NewVersionInformed is
        /// false, and it sets that flag, so later calls skip it.
        /// </summary>
        public void ShowUpdateButton()
        {
            Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion, _Owner.IsOEMDevice);
            _Owner.UpdateUpdateVersionInfo();
            EnableButtons();
            // EnableButtons has just set bSelectUpdatefileAndUpdate.Enabled to true in every one
            // of its branches, so in practice only the bundle path decides here.
            if (!string.IsNullOrEmpty(_Owner.BundleFilePath) && bSelectUpdatefileAndUpdate.Enabled)
            {
                string filepath = string.Empty;
                if(_Owner.IsWebUpdate)
                {
                    // -1 in all three new version parts means no web version is known.
                    if (_Owner.NewMajorVersion > -1 || _Owner.NewMinorVersion > -1 || _Owner.NewBuildVersion > -1)
                    {
                        // A 255 in any part of the installed bundle version means the text is
                        // shown without the current version.
                        if (_Owner.BundleMajor != 255 && _Owner.BundleMinor != 255 && _Owner.BundleBuild != 255)
                        {
                            bStartMostRecentUpdate.Text = string.Format("Update device with webversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                        }
                        else
                        {
                            bStartMostRecentUpdate.Text = string.Format("Update device with webversion v{0}.{1}.{2}", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion);
                        }
                        bStartMostRecentUpdate.Enabled = true;
                        // What's new is enabled only when ReleaseFileExists reports a release
                        // notes file.
                        bWhatsnew.Enabled = Program.mainController.ReleaseFileExists(ref filepath);
                        string updateNecessary = "";
                        // CheckUpdateNecessary also fills updateNecessary, whose text is placed
                        // just before "firmware" in the message.
                        if (!Program.mainController.NewVersionInformed && _Owner.CheckUpdateNecessary(out updateNecessary))
                        {
                            Program.mainController.NewVersionInformed = true;
                            MessageBox.Show(string.Format("A new {0}firmware version is available v{1}.{2}.{3}", updateNecessary, _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion), "New firmware available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        // With no known web version both buttons are disabled, even though a
                        // bundle path exists.
                        bStartMostRecentUpdate.Text = "No web-update available";
                        bStartMostRecentUpdate.Enabled = false;
                        bWhatsnew.Enabled = false;
                    }
                }
                else
                {
                    // The local branch uses the same 255 rule but never shows the new-firmware
                    // message box.
                    if (_Owner.BundleMajor != 255 && _Owner.BundleMinor != 255 && _Owner.BundleBuild != 255)
                    {
                        bStartMostRecentUpdate.Text = string.Format("Update device with localversion v{0}.{1}.{2} (current v{3}.{4}.{5})", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.BundleMajor, _Owner.BundleMinor, _Owner.BundleBuild);
                    }
                    else
                    {
                        bStartMostRecentUpdate.Text = string.Format("Update device with localversion v{0}.{1}.{2}", _Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion);
                    }
                    bStartMostRecentUpdate.Enabled = true;
                    bWhatsnew.Enabled = Program.mainController.ReleaseFileExists(ref filepath);
                }
            }
            else
            {
                // Reached when the owner has no bundle path.
                bStartMostRecentUpdate.Text = "No web-update available";
                bStartMostRecentUpdate.Enabled = false;
                bWhatsnew.Enabled = false;
            }

        }

        /// <summary>
        /// Adds device counters and status notes to the top of the info list. Each entry is
        /// inserted at index 0, so the lines end up in reverse order of insertion above the update
        /// history: any bootloader notes first (mainboard, front, DIGIN), then Bluetooth, then
        /// mains time, active time and switch-on count. Both timers are seconds formatted by
        /// convertSecondsToTimeString.
        /// </summary>
        private void AddAdditionalDeviceInfo()
        {
            // A single metrics read feeds all three counter lines.
            HidDeviceLogic.SystemMetrics systemMetrics = _Owner.RetrieveSystemMetrics();
            lbDeviceInfo.Items.Insert(0, string.Format("Number of times switched on: {0}", systemMetrics.PREAMPStartCounter));
            lbDeviceInfo.Items.Insert(0, string.Format("Active time: {0}", convertSecondsToTimeString(systemMetrics.PREAMPRunningTimer)));
            lbDeviceInfo.Items.Insert(0, string.Format("Time connected to mains: {0}", convertSecondsToTimeString(systemMetrics.ACConnectedTimer)));
            // Optional status lines are added only when their condition holds, so the list length
            // varies by device.
            if (_Owner.HasBluetoothModule())
            {
                lbDeviceInfo.Items.Insert(0, "Bluetooth module detected");
            }
            if (_Owner.DiginBootloaderActive)
            {
                lbDeviceInfo.Items.Insert(0, "DIGIN board bootloader active");
            }
            if (_Owner.FrontBootloaderActive)
            {
                lbDeviceInfo.Items.Insert(0, "Front bootloader active");
            }
            if (_Owner.MainBootloaderActive)
            {
                lbDeviceInfo.Items.Insert(0, "Mainboard bootloader active");
            }
        }

        /// <summary>
        /// Puts the window into its starting state: every device option is hidden or disabled and
        /// the result labels are emptied. The serial box is widened to the full list width because
        /// its Set button is hidden. The Bluetooth name box stays visible but disabled.
        /// EnableButtons later turns the allowed options back on.
        /// </summary>
        private void DisableAllOptions()
        {
            lblLogoUploadResult.Visible = false;
            lbBitmapRequirements.Visible = false;


            bSetSerialNumber.Visible = false;
            bSetSerialNumber.Enabled = false;
            edSerialNumber.Width = lbDeviceInfo.Width;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;

            bLogoUpload.Enabled = false;
            bLogoUpload.Visible = false;
            lbCustomLogo.Visible = false;
            lblLogoUploadResult.Visible = false;
            pbLogoRead.Visible = false;
            lblLogoUploadResult.Text = "";

            bLoadAndWrite.Visible = false;
            bLoadAndWrite.Enabled = false;
            lbCloneWrite.Visible = false;
            lblCloneWriteResult.Visible = false;
            pbCloneWrite.Visible = false;
            lblCloneWriteResult.Text = "";

            bReadAndSave.Enabled = false;
            bReadAndSave.Visible = false;
            lbCloneRead.Visible = false;
            lblCloneReadResult.Visible = false;
            pbCloneRead.Visible = false;
            lblCloneReadResult.Text = "";

            bSetBTName.Enabled = false;
            bSetBTName.Visible = false;
            edBTName.Visible = true;
            edBTName.Enabled = false;
            lblBTNameSet.Visible = false;

            bSetSourceName1.Visible = false;
            bSetSourceName1.Enabled = false;
            lblSourceSet1.Visible = false;

            bSetSourceName2.Visible = false;
            bSetSourceName2.Enabled = false;
            lblSourceSet2.Visible = false;

            bSetSourceName3.Visible = false;
            bSetSourceName3.Enabled = false;
            lblSourceSet3.Visible = false;

            // Disabling the group also blocks Cancel and What's new until EnableStandardOptions or
            // the OEM branch of EnableButtons enables it again.
            gbUpdate.Enabled = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
        }

        /// <summary>
        /// Option set for non-OEM devices and for OEM devices without an allowed customer code.
        /// Both update buttons and the three source names become usable, while logo, clone and
        /// Bluetooth name controls stay hidden or disabled. The serial box is emptied and made
        /// read-only here, so ShowSerialNumber must run afterwards to fill it and make it editable
        /// where that is allowed.
        /// </summary>
        private void EnableStandardOptions()
        {
            bSelectUpdatefileAndUpdate.Enabled = true;
            bStartMostRecentUpdate.Enabled = true;
            gbUpdate.Enabled = true;

            bLogoUpload.Enabled = false;
            bLogoUpload.Visible = false;
            lbCustomLogo.Visible = false;

            lbCloneRead.Visible = false;
            bReadAndSave.Enabled = false;
            bReadAndSave.Visible = false;

            lbCloneWrite.Visible = false;
            bLoadAndWrite.Visible = false;
            bLoadAndWrite.Enabled = false;

            lblCloneReadResult.Visible = false;
            lblCloneWriteResult.Visible = false;
            lblLogoUploadResult.Visible = false;

            bSetBTName.Enabled = false;
            bSetBTName.Visible = false;
            edBTName.Enabled = false;

            bSetSourceName1.Enabled = true;
            bSetSourceName2.Enabled = true;
            bSetSourceName3.Enabled = true;
            bSetSourceName1.Visible = true;
            bSetSourceName2.Visible = true;
            bSetSourceName3.Visible = true;
            edSourceName1.Enabled = true;
            edSourceName2.Enabled = true;
            edSourceName3.Enabled = true;
            edSerialNumber.Text = "";
            edSerialNumber.ReadOnly = true;
        }
        
        /// <summary>
        /// Chooses between the full OEM option set and the standard set. The full set needs an OEM
        /// device, a non-empty startup string from the main controller, and oemCustomerAllowed
        /// accepting that string. Every other combination falls back to EnableStandardOptions.
        /// </summary>
        private void EnableButtons()
        {
            if (_Owner.IsOEMDevice)
            {
                string CustomerCodeStr = Program.mainController.OEMStartupStr();
                if (!string.IsNullOrEmpty(CustomerCodeStr))
                {
                    if (Program.mainController.oemCustomerAllowed(CustomerCodeStr))
                    {
                        //OEM options
                        bLogoUpload.Enabled = true;
                        // The logo, Bluetooth name and clone controls are made visible only in
                        // this branch.
                        bLogoUpload.Visible = true;
                        lbCustomLogo.Visible = true;
                        lbBitmapRequirements.Visible = true;
                        edBTName.Enabled = true;
                        bSetBTName.Enabled = true;
                        bSetBTName.Visible = true;

                        bSetSourceName1.Enabled = true;
                        bSetSourceName2.Enabled = true;
                        bSetSourceName3.Enabled = true;
                        bSetSourceName1.Visible = true;
                        bSetSourceName2.Visible = true;
                        bSetSourceName3.Visible = true;
                        edSourceName1.Enabled = true;
                        edSourceName2.Enabled = true;
                        edSourceName3.Enabled = true;

                        // Clone write and clone read buttons become visible nowhere else, so only
                        // allowed OEM customers ever see them.
                        bLoadAndWrite.Visible = true;
                        bLoadAndWrite.Enabled = true;
                        lbCloneWrite.Visible = true;

                        bReadAndSave.Enabled = true;
                        bReadAndSave.Visible = true;
                        lbCloneRead.Visible = true;

                        // Unlike EnableStandardOptions, this branch leaves the serial box as it
                        // is.
                        bSelectUpdatefileAndUpdate.Enabled = true;
                        bStartMostRecentUpdate.Enabled = true;
                        gbUpdate.Enabled = true;
                    }
                    else
                    {
                        // An OEM device whose customer code is refused gets exactly the non-OEM
                        // options.
                        EnableStandardOptions();
                    }
                }
                else
                {
                    EnableStandardOptions();
                }
            }
            else
            {
                EnableStandardOptions();
            }
        }

        /// <summary>
        /// One-shot startup work, run through StartUpdateTimer, whose Interval is 500 in
        /// InitializeComponent. The timer disables itself first so the tick never repeats. The tick
        /// then fills the info list, reads names if the front module answers, sets the update
        /// controls, picks the layout, adds counters and the serial number, and finally resumes an
        /// update that is waiting to continue.
        /// </summary>
        private void StartUpdateTimer_Tick(object sender, EventArgs e)
        {
            StartUpdateTimer.Enabled = false;
            _Owner.SetMainBusController();
            // The list is rebuilt from scratch: update history first, with counters inserted above
            // it later by AddAdditionalDeviceInfo.
            lbDeviceInfo.Items.Clear();
            ShowUpdateList();
            // Gives the main controller's HTTPS request a bounded wait of 1500 before
            // ShowUpdateButton reads web version info.
            Program.mainController.WaitForHttpsToComplete(1500);
            bool frontFound = false;
            // Names are read only from a front module that reports no bus error; frontFound also
            // gates the configuration group below.
            if(_Owner.GetModuleStatus(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT) == HIDInterface.HidDeviceLogic.BusSlaveErrorCode.I2C_NO_ERROR)
            {
                ShowNames();
                frontFound = true;
            }
            // Must run before ShowSerialNumber, because its EnableButtons call can clear the
            // serial box through EnableStandardOptions.
            ShowUpdateButton();
            // The configuration group is shown for OEM devices or for installed bundle versions
            // above 2.1, and only when the front module responds. Example: 2.2 and 3.0 qualify,
            // while 2.1 and 1.9 do not.
            if ((_Owner.BundleMajor > 2 || (_Owner.BundleMajor == 2 && _Owner.BundleMinor > 1) ||  _Owner.IsOEMDevice) && frontFound)
            {
                ShowPreAmpConfiguration();
            }
            else
            {
                HidePreAmpConfiguration();
            }
            // CanFocus is false for a disabled or hidden button, so focus moves only when the
            // button can take it.
            if(this.bStartMostRecentUpdate.CanFocus)
            {
                this.bStartMostRecentUpdate.Focus();
            }
            AddAdditionalDeviceInfo();
            ShowSerialNumber();
            // EndUpdate clears LastUpdateResultStr, so both values being non-empty means the last
            // update never reached EndUpdate, as after the MAIN branch of StartUpdate;
            // ContinueUpdate then takes it up again.
            if (!string.IsNullOrEmpty(_Owner.BundleUpdateFilename) && !string.IsNullOrEmpty(_Owner.LastUpdateResultStr))
            {
                ContinueUpdate();
            }
        }

        /// <summary>
        /// Compact layout: the configuration group is hidden, the serial group moves to its top,
        /// the update group sits 6 pixels below the serial group, and the form shrinks by the
        /// configuration group's height. The height always comes from _ScreenLayout, so a second
        /// call does not shrink the form again.
        /// </summary>
        private void HidePreAmpConfiguration()
        { 
            int newFormHeight = _ScreenLayout.screenHeight - gbAmplifierConfiguration.Height;
            gbAmplifierConfiguration.Visible = false;

            Point newLocation = gbAmplifierConfiguration.Location;
            gbSerialNumber.Location = newLocation;

            // With the unscaled sizes from InitializeComponent, the serial group moves to Y 178
            // and the update group to 178 + 63 + 6 = 247.
            newLocation.Y = newLocation.Y + gbSerialNumber.Height + 6;

            gbUpdate.Location = newLocation;
            this.Height = newFormHeight;
            gbSerialNumber.Visible = true;
            gbUpdate.Visible = true;
        }

        /// <summary>
        /// Full layout: restores the captured form height and each group's captured top while
        /// keeping current X positions, then shows all three groups.
        /// </summary>
        private void ShowPreAmpConfiguration()
        {
            int newFormHeight = _ScreenLayout.screenHeight;
            this.Height = newFormHeight;
            Point newLocation = gbAmplifierConfiguration.Location;
            newLocation.Y = _ScreenLayout.topgbAmplifierConfiguration;
            gbAmplifierConfiguration.Location = newLocation;
            gbAmplifierConfiguration.Visible = true;

            newLocation = gbSerialNumber.Location;
            newLocation.Y = _ScreenLayout.topgbSerialNumber;
            gbSerialNumber.Location = newLocation;
            gbSerialNumber.Visible = true;

            newLocation = gbUpdate.Location;
            newLocation.Y = _ScreenLayout.topgbUpdate;
            gbUpdate.Location = newLocation;
            gbUpdate.Visible = true;
        }

        /// <summary>
        /// Sets the icon, captures the layout, and resets the window to its compact, all-disabled
        /// state. If the device object reports an update in progress, its last progress is shown.
        /// Device reads are left to StartUpdateTimer_Tick, which is started here.
        /// </summary>
        private void EditDIYPREAMPForm_Load(object sender, EventArgs e)
        {
            // The OEM icon is also used for a non-OEM device whenever an OEM startup string is
            // present.
            if (_Owner.IsOEMDevice || !string.IsNullOrEmpty(Program.mainController.OEMStartupStr()))
            {
                Icon = Properties.Resources.IconOem;
            }
            else
            {
                Icon = Properties.Resources.IconJallaLin;
            }
            // The capture must come before HidePreAmpConfiguration moves groups and shrinks the
            // form; otherwise both layouts would be built from moved positions.
            _ScreenLayout = new ScreenLayout
            {
                screenHeight = this.Height,
                topgbAmplifierConfiguration = gbAmplifierConfiguration.Location.Y,
                topgbSerialNumber = gbSerialNumber.Location.Y,
                topgbUpdate = gbUpdate.Location.Y
            };
            // Order matters: options are disabled, then the compact layout applied;
            // ShowPreAmpConfiguration can later restore the captured one.
            DisableAllOptions();
            HidePreAmpConfiguration();


            if (_Owner.UpdateStarted)
            {
                // Shown while the window waits for the timer tick, which calls ContinueUpdate when
                // a continuation is pending.
                gbUpdate.Text = "Update will continue in a moment, please be patient...";
                pbUpdate.Minimum = _Owner.ProgressMin;
                pbUpdate.Maximum = _Owner.ProgressMax;
                // A stored progress at or above ProgressMax is shown as ProgressMax, which keeps
                // the assigned value within the bar's range.
                if (_Owner.Progress < _Owner.ProgressMax)
                {
                    pbUpdate.Value = _Owner.Progress;
                }
                else
                {
                    pbUpdate.Value = _Owner.ProgressMax;
                }
            }
            // Started last, so the tick works on the fully reset window.
            StartUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Closes an update run for either outcome. It clears the front display, re-enables the
        /// update buttons, clears UpdateStarted, writes a log record, and reports the result on the
        /// front display and in a message box. On success it also refreshes the stored version and
        /// the info list unless mainUpdateOnly is set, and clears the device overview list. Finally
        /// it resets the current module, LastUpdateResultStr and the forced bundle file, so
        /// StartUpdateTimer_Tick sees no pending continuation.
        /// </summary>
        private void EndUpdate(bool updateSuccess)
        {
            _Owner.ShowFrontInfo("", "", "", 0, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
            bSelectUpdatefileAndUpdate.Enabled = true;
            bStartMostRecentUpdate.Enabled = true;
            // A short pause separates the clearing command from the next front display command.
            System.Threading.Thread.Sleep(10);
            // Clearing UpdateStarted here is what keeps StartUpdate from ending the same run a
            // second time.
            _Owner.UpdateStarted = false;
            gbUpdate.Text = "Update finished";
            if (updateSuccess)
            {
                // Success is logged as CCMD_OK; the failure branch logs whatever LastUpdateResult
                // holds.
                _Owner.WriteUpdateLogRecord(_Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, HidDeviceLogic.UpdateResult.CCMD_OK);
                _Owner.ShowFrontInfo(">Update finished<", "Please cycle", "mains power", 3, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                if (!_Owner.mainUpdateOnly)
                {
                    // The byte casts keep only the low byte of each new version part.
                    _Owner.SetUpdateInfo(_Owner.HardwareVersion, _Owner.FirmwareVersion, (byte)_Owner.NewBuildVersion, (byte)_Owner.NewMinorVersion, (byte)_Owner.NewMajorVersion, _Owner.BTModuleInstalled);
                    lbDeviceInfo.Items.Clear();
                    ShowUpdateList();
                    ShowUpdateButton();
                    AddAdditionalDeviceInfo();
                    // Parameters cached by the HID driver are dropped so later reads come from the
                    // updated device.
                    Program.mainController.HIDDriver.RemoveAllParamsFromList();
                    MessageBox.Show("The update was successfull\r" + _Owner.ReadUpdateLogResult() + "\r(If modules were not updated, where they should be after a failed earlier update, please disconnect all cables to it, power-cycle the device and re-run the update. The missing module should then be detected)", "Update success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                _Owner.ClearDeviceOverviewList();
            }
            else
            {
                lbDeviceInfo.Items.Clear();
                ShowUpdateList();
                AddAdditionalDeviceInfo();
                _Owner.WriteUpdateLogRecord(_Owner.NewMajorVersion, _Owner.NewMinorVersion, _Owner.NewBuildVersion, _Owner.LastUpdateResult);
                _Owner.ShowFrontInfo("!Update failed!", "Please try", "again", 3, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                MessageBox.Show("The update failed:\r" + _Owner.ReadUpdateLogResult(), "Update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            _Owner.CurrentUpdateModule = HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID;
            _Owner.LastUpdateResultStr = null;
            Program.mainController.ForcedBundleUpdateFile = null;
        }

        /// <summary>
        /// Starts an update from aFilename on the UI thread and returns true when it finished
        /// without error or was handed to the MAIN bootloader. Both update buttons are disabled and
        /// UpdateStarted is set first. The front module's bootloader must start before
        /// DetermineUpdateStep picks the first module. A MAIN module update only starts that
        /// bootloader and returns at once, leaving EndUpdate to ContinueUpdate; any other module
        /// runs the whole chain through UpdateOtherModules.
        /// </summary>
        public bool StartUpdate(string aFilename)
        {
            bool updateFinishedWithError = false;
            // Clears a cancel left over from an earlier run.
            _abortUpdate = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
            _Owner.UpdateStarted = true;
            // Both calls must succeed; the bootloader start is attempted only when the bus
            // controller was set.
            if (_Owner.SetMainBusController() && _Owner.StartBootloader(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT))
            {
                if (_Owner.DetermineUpdateStep(aFilename, true))
                {
                    _Owner.ShowFrontInfo("", "", "", 0, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                    // The MAIN module is handled apart from the others: this branch returns before
                    // RemoveCacheData and keeps UpdateStarted set, so the run stays open for
                    // ContinueUpdate.
                    if (_Owner.CurrentUpdateModule == HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN)
                    {
                        System.Threading.Thread.Sleep(10);
                        _Owner.ShowFrontInfo("MAIN update", "Busy...", "", 2, true, HidDeviceLogic.LabelAlignment.AL_CENTER);
                        gbUpdate.Text = "Update info: MAIN module";
                        _Owner.StartBootloader(_Owner.CurrentUpdateModule);
                        System.Threading.Thread.Sleep(500);
                        return true;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(500);
                        // UpdateOtherModules returns true when no module reported a negative
                        // result, and it has already called EndUpdate. Since EndUpdate clears
                        // UpdateStarted, the block below does not end the run again.
                        updateFinishedWithError = !UpdateOtherModules();
                    }
                }
                else
                {
                    // DetermineUpdateStep found no module to start with; the block below logs and
                    // ends the run.
                    updateFinishedWithError = true;
                }
            }
            else
            {
                // A front panel that cannot be reached gets its own text and setup failure code,
                // which bStartMostRecentUpdate_Click shows to the user.
                _Owner.LastUpdateResultStr = "Unable to contact front panel";
                _Owner.LastUpdateResult = HidDeviceLogic.UpdateResult.CCMD_MODULE_SETUP_FAILURE;
                updateFinishedWithError = true;
            }
            // A start that failed before any module was updated is ended here, with its reason in
            // the update log; a bundle with nothing for this preamp is logged as nothing to do.
            if (updateFinishedWithError && _Owner.UpdateStarted)
            {
                if ((int)_Owner.LastUpdateResult >= 0) _Owner.LastUpdateResult = HidDeviceLogic.UpdateResult.CCMD_NOTHING_TO_DO;
                _Owner.AddToLog(_Owner.LastUpdateResultStr);
                EndUpdate(false);
            }
            // Runs on every path except the MAIN hand-off above.
            _Owner.RemoveCacheData();
            return (!updateFinishedWithError);
        }

        /// <summary>
        /// Walks CurrentUpdateModule through the module order with Next() until HW_ADDRESS_INVALID,
        /// updating only the modules that ModuleInPreAmp reports as present. A negative
        /// LastUpdateResult stops the walk. The local updateFinishedWithError starts true and is
        /// set to false only on that stop, and both EndUpdate and the caller read true as success.
        /// </summary>
        private bool UpdateOtherModules()
        {
            bool updateFinishedWithError = true;
            pbUpdate.Minimum = _Owner.ProgressMin;
            pbUpdate.Maximum = _Owner.ProgressMax;
            // Same clamp as in Load: a stored progress at or above ProgressMax is shown as
            // ProgressMax.
            if (_Owner.Progress < _Owner.ProgressMax)
            {
                pbUpdate.Value = _Owner.Progress;
            }
            else
            {
                pbUpdate.Value = _Owner.ProgressMax;
            }
            while (_Owner.CurrentUpdateModule != HIDInterface.HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID)
            {
                // Absent modules are skipped by moving to the next address without touching the
                // device.
                if (_Owner.ModuleInPreAmp(_Owner.CurrentUpdateModule))
                {
                    string moduleName = _Owner.ModuleAddressToStr(_Owner.CurrentUpdateModule);
                    gbUpdate.Text = "Update " + moduleName;
                    // BundleUpdate reports progress through UpdateProgressCallback, which returns
                    // the cancel flag to it on each call.
                    if (_Owner.BundleUpdate(UpdateProgressCallback, moduleName))
                    {
                        // A true return alone does not show the success line; LastUpdateResult
                        // must also be non-negative.
                        if ((int)_Owner.LastUpdateResult >= 0)
                        {
                            _Owner.ShowFrontInfo(moduleName + " update", "Success", "", 2, true, HIDInterface.HidDeviceLogic.LabelAlignment.AL_CENTER);
                        }
                    }
                    // Checked whether or not BundleUpdate returned true, so a negative result ends
                    // the walk either way.
                    if ((int)_Owner.LastUpdateResult < 0)
                    {
                        updateFinishedWithError = false;
                        break;
                    }
                    _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                }
                else
                {
                    _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                }
            }
            // Ends the run here, so callers of this method must not call EndUpdate again.
            EndUpdate(updateFinishedWithError);
            return updateFinishedWithError;
        }

        /// <summary>
        /// Second half of an update whose MAIN module step was started by StartUpdate. It shows
        /// MAIN success on the front display, moves CurrentUpdateModule one step on with Next(),
        /// then asks DetermineUpdateStep about the rest, passing false where StartUpdate passes
        /// true. Remaining modules run through UpdateOtherModules; when none remain,
        /// EndUpdate(true) closes the run and the method returns false. A failed bus controller
        /// setup ends the run as failed.
        /// </summary>
        public bool ContinueUpdate()
        {
            _abortUpdate = false;
            bool updateWasAlreadyFinished = true;
            bool updateFinishedWithError = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
            if (_Owner.SetMainBusController())
            {
                _Owner.ShowFrontInfo("", "", "", 0, false, HidDeviceLogic.LabelAlignment.AL_CENTER);
                // Pause between clearing the front display and writing the MAIN success text.
                System.Threading.Thread.Sleep(100);
                _Owner.ShowFrontInfo("MAIN update", "Success", "", 2, true, HIDInterface.HidDeviceLogic.LabelAlignment.AL_CENTER);
                // Must come before DetermineUpdateStep so the search starts after the module that
                // was just updated.
                _Owner.CurrentUpdateModule = _Owner.CurrentUpdateModule.Next();
                if (_Owner.DetermineUpdateStep(_Owner.BundleUpdateFilename, false))
                {
                    System.Threading.Thread.Sleep(500);
                    updateFinishedWithError = !UpdateOtherModules();
                    updateWasAlreadyFinished = false;
                }
                else
                {
                    // updateWasAlreadyFinished is still true on this path, so EndUpdate(true)
                    // always runs here; the false return only means that no further modules were
                    // updated.
                    if (updateWasAlreadyFinished)
                    {
                        EndUpdate(true);
                    }
                    updateFinishedWithError = true;
                }
            }
            else
            {
                updateFinishedWithError = true;
                EndUpdate(false);
            }
            _Owner.RemoveCacheData();
            // Re-enables the local update button on every path, including those where EndUpdate
            // already did so.
            bSelectUpdatefileAndUpdate.Enabled = true;
            return (!updateFinishedWithError);
        }

        /// <summary>
        /// A user close of a form whose Tag is 0 is cancelled and passed to the owner's
        /// HideEditForm, so the window is hidden and kept; other close reasons or Tag values close
        /// it normally. Tag must hold a boxed int, because the unboxing cast throws for null or any
        /// other type.
        /// </summary>
        private void EditDIYPREAMPForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            bool wasModal = (int)this.Tag == 0;
            if (e.CloseReason == CloseReason.UserClosing && wasModal)
            {
                e.Cancel = true;
                _Owner.HideEditForm();
            }
        }

        /// <summary>
        /// Read-only display of a serial number: the Set button is hidden and the box widened to
        /// the full list width.
        /// </summary>
        private void disableSerialNumber(string serialNumber)
        {
            bSetSerialNumber.Visible = false;
            edSerialNumber.Width = lbDeviceInfo.Width;
            edSerialNumber.Text = serialNumber;
            edSerialNumber.ReadOnly = true;
        }

        /// <summary>
        /// Reads the serial from the device and trims it. A non-empty serial is shown read-only. An
        /// empty one puts the prompt text in the box and makes it editable, with the Set button,
        /// for non-OEM devices and for OEM devices with an allowed customer code. Other OEM cases
        /// get the read-only display with an empty value, which replaces the prompt.
        /// </summary>
        private void ShowSerialNumber()
        {
            string serialNumber = _Owner.ReadSerialNumberStr();
            if (!string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = serialNumber.Trim();
            }
            // Cleared first so no earlier text survives whichever branch runs.
            edSerialNumber.Text = "";
            if (string.IsNullOrEmpty(serialNumber))
            {
                edSerialNumber.Text =_serialNumberEmptyText;
                if (_Owner.IsOEMDevice)
                {
                    string CustomerCodeStr = Program.mainController.OEMStartupStr();
                    if (!string.IsNullOrEmpty(CustomerCodeStr))
                    {
                        if (Program.mainController.oemCustomerAllowed(CustomerCodeStr))
                        {
                            edSerialNumber.ReadOnly = false;
                            gbSerialNumber.Enabled = true;
                            // Narrows the box by the button width plus 8 pixels so the Set button
                            // fits to its right.
                            edSerialNumber.Width = lbDeviceInfo.Width - bSetSerialNumber.Width - 8;
                            bSetSerialNumber.Visible = true;
                        }
                        else
                        {
                            disableSerialNumber(serialNumber);
                        }
                    }
                    else
                    {
                        disableSerialNumber(serialNumber);
                    }
                }
                else
                {
                    edSerialNumber.ReadOnly = false;
                    gbSerialNumber.Enabled = true;
                    edSerialNumber.Width = lbDeviceInfo.Width - bSetSerialNumber.Width - 8;
                    bSetSerialNumber.Visible = true;
                }
            }
            else
            {
                disableSerialNumber(serialNumber);
            }
        }

        /// <summary>
        /// Accepts hexadecimal digits only: character codes 0x30-0x39, 0x41-0x46 and 0x61-0x66,
        /// which are 0-9, A-F and a-f in ASCII.
        /// </summary>
        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // for hex input field
            char tChr = e.KeyChar;
            bool isValidKeyEntry = true;

            if (tChr >= 0x30 && tChr <= 0x39)
            {

            }
            else
            {
                if (tChr >= 0x41 && tChr <= 0x46)
                {

                }
                else
                {
                    if (tChr >= 0x61 && tChr <= 0x66)
                    {

                    }
                    else
                    {
                        isValidKeyEntry = false;
                    }
                }
            }

            if (!isValidKeyEntry)
            {
                // Marking the key as handled keeps the text box from inserting it.
                e.Handled = true;
            }
        }

        private void bStartMostRecentUpdate_VisibleChanged(object sender, EventArgs e)
        {

        }

        private void EditDIYPREAMPForm_Shown(object sender, EventArgs e)
        {
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Focuses the serial box when it is empty on activation. While the prompt text is shown
        /// the box is not empty, so focus stays where it was.
        /// </summary>
        private void EditDIYPREAMPForm_Activated(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(edSerialNumber.Text))
            {
                ActiveControl = edSerialNumber;
            }
        }

        /// <summary>
        /// The first key pressed while the prompt is shown clears it, so typing starts in an empty
        /// box; the character itself still arrives afterwards through the normal key press.
        /// </summary>
        private void edSerialNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if(_serialNumberEmptyText.Equals(edSerialNumber.Text))
            {
                edSerialNumber.Text = "";
            }
        }

        /// <summary>
        /// Reads a zero-terminated string from the front board. The request carries cmd, whatStr
        /// and index in bytes 3 to 5, and the reply text starts at byte 1. It makes up to three
        /// tries with a 250 timeout and 100 ms pauses. An empty reply and a failed read both return
        /// an empty string, so callers cannot tell them apart.
        /// </summary>
        public string getStringName (DIYUSBCommands cmd, int whatStr, int index)
        {
            // Payload length is 6. Every read request in this file adds the 0x80 bit to this byte,
            // and no write request does.
            byte payload = 1 + 3 + 2;
            // Byte 0 is left at zero in every message built in this file.
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = (byte)(payload | 0x80);
            usbMessageOUT[3] = (byte)(cmd);
            usbMessageOUT[4] = (byte)(whatStr);
            usbMessageOUT[5] = (byte)(index);
            StartTimer();

            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    int dataLength = 1;
                    // dataLength stops on the first zero at or after byte 1, or on the buffer
                    // length when no zero is found.
                    while ((dataLength < HidDevices.ARM_2_USB_BUFFER_LENGTH) && (usbMessageIN[dataLength] != 0))
                    {
                        dataLength++;
                    }

                    // Only a terminator right at byte 1, meaning no characters, returns empty
                    // here.
                    if (dataLength > 1)
                    {
                        StringBuilder recStr = new StringBuilder(dataLength - 1);
                        int pos = -1;
                        // Example: reply bytes x, 'H', 'i', 0 give dataLength 3, reduced to 2, so
                        // bytes 1 and 2 are copied and the result is "Hi". Each byte becomes the
                        // char with the same code.
                        dataLength--;
                        while (++pos < dataLength)
                        {
                            recStr.Append((char)usbMessageIN[pos + 1]);
                        }
                        return recStr.ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                // Pause before the next try after a failed read.
                System.Threading.Thread.Sleep(100);
            }
            return string.Empty;
        } 

        /// <summary>
        /// Little-endian reads from a byte array: readUInt16 of 0x34, 0x12 is 0x1234. The offset
        /// must leave room for every byte read, or an IndexOutOfRangeException follows.
        /// </summary>
        private uint readUInt16(ref byte[] data, uint index)
        {
            return ((System.UInt32)(data[index + 0]) + 256 * (System.UInt32)(data[index + 1]));
        }

        /// <summary>
        /// Three bytes, little-endian, as used for one 24-bit pixel: 0x00, 0x00, 0x01 gives
        /// 0x010000.
        /// </summary>
        private uint readUInt24(ref byte[] data, uint index)
        {
            return (uint)(
            ((uint)data[index + 0]) +
            ((uint)data[index + 1] << 8) +
            ((uint)data[index + 2] << 16)
            );
        }

        /// <summary>
        /// Four bytes, little-endian, used for the BMP header fields and for 32-bit pixels.
        /// </summary>
        private uint readUInt32(ref byte[] data, uint index)
        {
            return (uint)(
            ((uint)data[index + 0]) +
            ((uint)data[index + 1] << 8) +
            ((uint)data[index + 2] << 16) +
            ((uint)data[index + 3] << 24)
            );
        }

        /// <summary>
        /// Converts a 128 x 64 BMP file into the 1024-byte, one-bit-per-pixel logo that
        /// setCustomLogo sends. Each row becomes 16 bytes, most significant bit first, and any
        /// non-zero pixel value becomes a set bit. Returns null when the file is missing, lacks the
        /// BM signature, has other dimensions or a non-zero colours-used field, or when any read
        /// throws, because the catch block takes every exception.
        /// </summary>
        public byte[] loadBitmapFile (string filename)
        {
            uint height, width, pixelsoffset;
            uint row_padded;
            uint pos;
            uint pixel;
            // 128 x 64 pixels at one bit each is 8192 bits, which is 1024 bytes.
            byte[] bitmaparray = new byte[1024];

            if (System.IO.File.Exists(filename))
            {
                try
                {
                    Byte[] fileData = System.IO.File.ReadAllBytes(filename);
                    // 0x42 0x4D are the ASCII letters BM that start every BMP file.
                    if(fileData[0] == 0x42 && fileData[1] == 0x4d)
                    {
                        readUInt32(ref fileData, 2);
                        // Standard BMP header offsets: width at 18, height at 22, start of pixel
                        // data at 10, bits per pixel at 28.
                        width = readUInt32(ref fileData, 18);
                        height = readUInt32(ref fileData, 22);
                        pixelsoffset = readUInt32(ref fileData, 10);
                        readUInt32(ref fileData, 34);
                        pixel = readUInt32(ref fileData, 28);
                        // For the only accepted width of 128 this is 0, so the rows are read back
                        // to back.
                        row_padded = (width % 4);


                        // Offset 46 is the colours-used field. The file is converted only when it
                        // is zero and the size is exactly 128 x 64.
                        if ((readUInt32(ref fileData, 46) == 0) && (width == 128) && (height == 64))
                        {
                            // Rows are read in file order, which for a BMP with a positive height
                            // is bottom row first; the flip below reverses them.
                            pos = pixelsoffset;
                            uint bitmappos1 = 0;
                            // bitcnt and pixelblock restart for each row, so no output byte spans
                            // two rows.
                            for (int h = 0; h < height; h++)
                            {
                                uint bitcnt = 0;
                                uint pixelblock = 0;
                                for (int w = 0; w < width; w++)
                                {
                                    // A full byte is stored only when the ninth pixel of a group
                                    // arrives, so the last byte of each row is left for the block
                                    // after the inner loop.
                                    if (bitcnt > 7)
                                    {
                                        bitmaparray[bitmappos1++] = (byte)pixelblock;
                                        bitcnt = 0;
                                        pixelblock = 0;
                                    }
                                    // Shift first, then set bit 0: the first pixel of each byte
                                    // ends up in bit 7.
                                    pixelblock <<= 1;
                                    bitcnt++;

                                    // Bits per pixel decides how many bytes one pixel takes: 2, 3
                                    // or 4; any other value reads one byte per pixel.
                                    switch (pixel)
                                    {
                                        case 16:
                                            if (readUInt16(ref fileData, pos) > 0)
                                            {
                                                pixelblock = pixelblock | 1;
                                            }
                                            pos += 2;
                                            break;
                                        case 24:
                                            if (readUInt24(ref fileData, pos) > 0)
                                            {
                                                pixelblock = pixelblock | 1;
                                            }
                                            pos += 3;
                                            break;
                                        case 32:
                                            if (readUInt32(ref fileData, pos) > 0)
                                            {
                                                pixelblock = pixelblock | 1;
                                            }
                                            pos += 4;
                                            break;
                                        default:
                                            if (fileData[pos++] > 0)
                                            {
                                                pixelblock = pixelblock | 1;
                                            }
                                            break;
                                    }
                                }
                                // With 128 pixels bitcnt is 8 here, so no shift happens and the
                                // row's 16th byte is stored; a shorter final group would be padded
                                // with zero bits on the right.
                                if ((bitcnt > 0)&&(bitmappos1<1024))
                                {
                                    while ((bitcnt < 8))
                                    {
                                        pixelblock <<= 1;
                                        bitcnt++;
                                    }
                                    bitmaparray[bitmappos1] = (byte)pixelblock;
                                    bitmappos1++;
                                }
	                            pos += row_padded;
                                bitcnt = 0;
                            }
                            //flip
                            uint datasize = width / 8;
                            // Swaps row r with row 63 - r, 16 bytes at a time, walking over the
                            // first 512 bytes. Example: the first pass swaps bytes 0-15 with
                            // 1008-1023, and the last swaps 496-511 with 512-527.
                            bitmappos1 = 0;
                            while (bitmappos1 < 512)
                            {
                                for(uint tritt=0; tritt<datasize; tritt++)
                                {
                                    byte swapbuf = bitmaparray[bitmappos1 + tritt];
                                    bitmaparray[bitmappos1 + tritt] = bitmaparray[1024 - datasize - bitmappos1 + tritt];
                                    bitmaparray[1024 - datasize - bitmappos1 + tritt] = swapbuf;
                                }
                                bitmappos1 += datasize;
                            }
                            return bitmaparray;
                        }
                    }
                }
                catch  
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the 1024-byte logo from the front board in 32 requests of 32 bytes, with the chunk
        /// number in byte 5, and copies reply bytes 1 to 32 to offset chunk * 32. Each chunk gets
        /// up to three tries; a chunk that fails all three ends the read and returns null. The
        /// optional progress bar steps once per chunk.
        /// </summary>
        public byte[] getCustomLogo(ProgressBar pb)
        {
            byte payload = 1 + 3 + 2;
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = (byte)(payload | 0x80);
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_READLOGO);
            usbMessageOUT[4] = 0;

            byte[] logoBitmap = new byte[1024];
            StartTimer();
            bool success = true;

            for (int linenr = 0; linenr < 32; linenr++)
            {
                usbMessageOUT[5] = (byte)linenr;
                int i;
                for (i = 0; i < 3; i++)
                {
                    if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                    {
                        for (int n = 0; n < 32; n++)
                        {
                            // Example: chunk 5 lands at bytes 160 to 191.
                            logoBitmap[(linenr * 32) + n] = usbMessageIN[n + 1];
                        }
                        if (pb != null) pb.PerformStep();
                        // The pause after a successful chunk spaces out consecutive requests.
                        System.Threading.Thread.Sleep(100);
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                // i reaches 3 only when the retry loop ran out without a break.
                if (i >= 3)
                {
                    success = false;
                    break;
                }
            }
            if(!success)
            {
                return null;
            }
            return logoBitmap;
        }

        /// <summary>
        /// Writes a 1024-byte logo in 32 chunks of 32 bytes: message bytes 6 to 37 carry the chunk
        /// and byte 5 its number, with three tries per chunk. Once all chunks succeed, one more
        /// message with byte 5 set to 100 is sent, still carrying the last chunk's data. data must
        /// hold at least 1024 bytes.
        /// </summary>
        public bool setCustomLogo (byte[] data, ProgressBar pb)
        {
            // 6 header bytes plus 32 data bytes; as a write request it has no 0x80 bit.
            byte payload = 6 + 32;
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = payload;
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_WRITELOGO);
            usbMessageOUT[4] = 0;

            StartTimer();
            bool success = true;

            for (int linenr = 0; linenr < 32; linenr++)
            {
                usbMessageOUT[5] = (byte)linenr;
                // Chunk n covers data bytes n * 32 to n * 32 + 31; chunk 2, for example, covers 64
                // to 95.
                int logoPointer = linenr * 32;
                int byteLength = logoPointer + 32; 
                for (int n = logoPointer; n < byteLength; n++)
                {
                    usbMessageOUT[6 + (n-logoPointer)] = data[n];
                }
                int i;
                for (i = 0; i < 3; i++)
                {
                    if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                    {
                        if (pb != null) pb.PerformStep();
                        System.Threading.Thread.Sleep(100);
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (i >= 3)
                {
                    success = false;
                    break;
                }
            }
            // The closing message is sent only after every chunk succeeded, and its failure also
            // makes the whole write fail.
            if(success)
            {
                usbMessageOUT[5] = 100;
                int i;
                for (i = 0; i < 3; i++)
                {
                    if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                    {
                        System.Threading.Thread.Sleep(100);
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                if (i >= 3)
                {
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Reads the global settings block, chosen by selector 2 in byte 4, and copies nrOfBytes
        /// reply bytes starting at byte 1. nrOfBytes must fit both globalData and the reply buffer.
        /// Selectors used in this file: 0 clone info, 1 volume, 2 global, 3 to 11 presets 1 to 9.
        /// </summary>
        public bool getGlobalSettings(ref byte[] globalData, int nrOfBytes)
        {
            byte payload = 5; 
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = (byte)(payload | 0x80);
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_READEXTMEM);
            usbMessageOUT[4] = 2;

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    for (int n = 0; n < nrOfBytes; n++)
                    {
                        globalData[n] = usbMessageIN[n + 1];
                    }
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Writes newGlobalData from byte 5 onward to the same block that getGlobalSettings reads.
        /// The payload is 5 plus the data length, cast to a byte, so lengths above 250 wrap around;
        /// the data must also fit the out buffer.
        /// </summary>
        public bool setGlobalSettings(byte[] newGlobalData)
        {
            byte payload = (byte)(5 + newGlobalData.Length); 
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = payload;
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_WRITEEXTMEM);
            usbMessageOUT[4] = 2;

            for (int n = 0; n < newGlobalData.Length; n++)
            {
                usbMessageOUT[5 + n] = newGlobalData[n];
            }

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Accepts presets 1 to 9 only and sends them as selector presetNr + 2, so preset 1 is
        /// selector 3 and preset 9 is 11; other numbers return false without a request.
        /// </summary>
        public bool getPresetSettings(byte presetNr, ref byte[] presetData, int nrOfBytes)
        {
            if ((presetNr > 0) && (presetNr <= 9))
            {
                byte payload = 5; 
                byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
                byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
                usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
                usbMessageOUT[2] = (byte)(payload | 0x80);
                usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_READEXTMEM);
                usbMessageOUT[4] = (byte)(presetNr + 2);

                StartTimer();
                for (int i = 0; i < 3; i++)
                {
                    if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                    {
                        for (int n = 0; n < nrOfBytes; n++)
                        {
                            presetData[n] = usbMessageIN[n + 1];
                        }
                        return true;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same selector mapping as getPresetSettings. Byte 4 is set after the data copy;
        /// the data starts at byte 5, so that order changes nothing.
        /// </summary>
        public bool setPresetSettings(byte presetNr, byte[] newPresetData)
        {
            if ((presetNr > 0) && (presetNr <= 9))
            {
                byte payload = (byte)(5 + newPresetData.Length);
                byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
                byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
                usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
                usbMessageOUT[2] = payload;
                usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_WRITEEXTMEM);

                for (int n = 0; n < newPresetData.Length; n++)
                {
                    usbMessageOUT[5 + n] = newPresetData[n];
                }
                usbMessageOUT[4] = (byte)(presetNr + 2);

                StartTimer();
                for (int i = 0; i < 3; i++)
                {
                    if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            return false;
        }

        /// <summary>
        /// Selector 0 returns the values that clone read and write rely on: bytes 1 to 5 hold
        /// firmware version, volume size, global size, preset size and preset count. The ref values
        /// are left unchanged when all three tries fail.
        /// </summary>
        public bool getDeviceCloneInformation(ref byte fwVersion, ref byte volumeSize, ref byte globalSize, ref byte presetSize, ref byte numberOfPresets)
        {
            byte payload = 5;
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = (byte)(payload | 0x80);
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_READEXTMEM);
            usbMessageOUT[4] = 0;

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    fwVersion = usbMessageIN[1];
                    volumeSize = usbMessageIN[2];
                    globalSize = usbMessageIN[3];
                    presetSize = usbMessageIN[4];
                    numberOfPresets = usbMessageIN[5];
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Selector 1 returns the volume index as two little-endian bytes: 0x10, 0x01 gives 16 +
        /// 256 = 272.
        /// </summary>
        public bool getActualVolumeSetting(ref int actualVolumeIndex)
        {
            byte payload = 5; 
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = (byte)(payload | 0x80);
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_READEXTMEM);
            usbMessageOUT[4] = 1;

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    actualVolumeIndex = usbMessageIN[1] + (256 * usbMessageIN[2]);
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Sends the index low byte first in bytes 5 and 6. Bits above 16 are dropped, so 65536
        /// would be sent as 0.
        /// </summary>
        public bool setActualVolumeSetting (int newVolumeIndex)
        {
            byte payload = 5 + 2;
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = payload;
            usbMessageOUT[3] = (byte)(DIYUSBCommands.USBCOM_WRITEEXTMEM);
            usbMessageOUT[4] = 1;
            usbMessageOUT[5] = (byte)(newVolumeIndex & 0xFF);
            usbMessageOUT[6] = (byte)((newVolumeIndex >> 8) & 0xFF);

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 250))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Writes a zero-terminated name: bytes 3 to 5 carry cmd, whatStr and index, the characters
        /// follow from byte 6, and the payload counts the terminator. Each char is narrowed to its
        /// low byte, so only codes up to 255 arrive unchanged. The 500 timeout is longer than the
        /// reads use. newName must be short enough to fit the out buffer.
        /// </summary>
        public bool setStringName(DIYUSBCommands cmd, int whatStr, int index, string newName)
        {
            int newLength = newName.Length;
            byte payload = (byte)(6 + newLength + 1);
            byte[] usbMessageOUT = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
            byte[] usbMessageIN = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];
            usbMessageOUT[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            usbMessageOUT[2] = payload;
            usbMessageOUT[3] = (byte)(cmd);
            usbMessageOUT[4] = (byte)(whatStr);
            usbMessageOUT[5] = (byte)(index);

            for (byte variable = 0; variable < newName.Length; variable++)
            {
                // Example: "Hi" fills bytes 6 and 7, puts the terminator at 8, and gives a payload
                // of 6 + 2 + 1 = 9.
                usbMessageOUT[6 + variable] = (byte)newName[variable];
            }
            usbMessageOUT[6 + newName.Length] = 0;

            StartTimer();
            for (int i = 0; i < 3; i++)
            {
                if (_Owner.ReadAfterWriteUsbCommand(ref usbMessageOUT, ref usbMessageIN, 500))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// The Bluetooth name is string selector 1 with index 0.
        /// </summary>
        public string getBlueToothName()
        {
            return (getStringName(DIYUSBCommands.USBCOM_READEXTMEM, 1, 0));
        }

        /// <summary>
        /// Source names are string selector 2, with the 1-based index sent as 0 to 2; indices
        /// outside 1 to 3 return an empty string without a request.
        /// </summary>
        public string getCustomSourceName(int index)
        {
            if ((index >= 1) && (index <= 3))
            {
                return (getStringName(DIYUSBCommands.USBCOM_READEXTMEM, 2, index - 1));
            }
            return string.Empty;
        }

        /// <summary>
        /// Same index mapping as getCustomSourceName; an index outside 1 to 3 returns false without
        /// sending.
        /// </summary>
        public bool setCustomSourceName (int index, string newSourceName)
        {
            if ((index >= 1) && (index <= 3))
            {
                if (setStringName(DIYUSBCommands.USBCOM_WRITEEXTMEM, 2, index - 1, newSourceName))
                {
                    return true;
                }
            }
            return false;
        }

        public bool setBlueToothName(string newBTName)
        {
            if (setStringName(DIYUSBCommands.USBCOM_WRITEEXTMEM, 1, 0, newBTName))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Picks a bitmap, converts it with loadBitmapFile and writes it with setCustomLogo,
        /// stepping pbLogoRead once per chunk. The bus controller is selected and a 100 ms pause
        /// taken before converting and sending. The outcome shows in lblLogoUploadResult as
        /// Success, Failed or Invalid BMP.
        /// </summary>
        private void bLogoUpload_Click(object sender, EventArgs e)
        {
            openFileDialog1.Filter = "Bitmap files (*.bmp)|*.bmp";
            openFileDialog1.DefaultExt = ".bmp";
            // Cleared so each dialog opens without an old file name.
            openFileDialog1.FileName = String.Empty;
            if (openFileDialog1.ShowDialog() == DialogResult.OK) 
            {
                lblLogoUploadResult.Visible = false;
                // Update repaints the now hidden label at once, because the upload below blocks
                // the UI thread.
                lblLogoUploadResult.Update();
                _Owner.SetMainBusController();
                System.Threading.Thread.Sleep(100);
                byte []logoarray = loadBitmapFile(openFileDialog1.FileName);
                if(logoarray!=null)
                {
                    pbLogoRead.Minimum = 0;
                    // 1024 / 32 gives 32 steps, one per chunk.
                    pbLogoRead.Maximum = logoarray.Length / 32;
                    pbLogoRead.Value = 0;
                    pbLogoRead.Step = 1;
                    pbLogoRead.Visible = true;

                    if (setCustomLogo(logoarray, pbLogoRead))
                    {
                        pbLogoRead.Visible = false;
                        lblLogoUploadResult.Text = "Success!";
                        lblLogoUploadResult.Visible = true;
                    }
                    else
                    {
                        pbLogoRead.Visible = false;
                        lblLogoUploadResult.Text = "Failed!";
                        lblLogoUploadResult.Visible = true;
                    }
                }
                else
                {
                    lblLogoUploadResult.Text = "Invalid BMP!";
                    lblLogoUploadResult.Visible = true;
                }
            }
        }

        /// <summary>
        /// An empty name is ignored; otherwise the label shows the result of setBlueToothName.
        /// </summary>
        private void bSetBTName_Click(object sender, EventArgs e)
        {
            if (edBTName.Text.Length > 0)
            {
                lblBTNameSet.Text = "Updating...";
                lblBTNameSet.Visible = true;
                if (setBlueToothName(edBTName.Text))
                {
                    lblBTNameSet.Text = "Success!";
                }
                else
                {
                    lblBTNameSet.Text = "Failed!";
                }
            }
        }

        /// <summary>
        /// Sends the text even when it is empty; the three source buttons differ only in index and
        /// controls.
        /// </summary>
        private void bSetSourceName1_Click(object sender, EventArgs e)
        {
            lblSourceSet1.Text = "Updating...";
            lblSourceSet1.Visible = true;
            if (setCustomSourceName(1, edSourceName1.Text))
            {
                lblSourceSet1.Text = "Success!";
            }
            else
            {
                lblSourceSet1.Text = "Failed!";
            }
        }

        private void bSetSourceName2_Click(object sender, EventArgs e)
        {
            lblSourceSet2.Text = "Updating...";
            lblSourceSet2.Visible = true;
            if (setCustomSourceName(2, edSourceName2.Text))
            {
                lblSourceSet2.Text = "Success!";
            }
            else
            {
                lblSourceSet2.Text = "Failed!";
            }
        }

        private void bSetSourceName3_Click(object sender, EventArgs e)
        {
            lblSourceSet3.Text = "Updating...";
            lblSourceSet3.Visible = true;
            if (setCustomSourceName(3, edSourceName3.Text))
            {
                lblSourceSet3.Text = "Success!";
            }
            else
            {
                lblSourceSet3.Text = "Failed!";
            }
        }

        /// <summary>
        /// Web update from the owner's bundle path and file name. When CheckUpdateNecessary says no
        /// update is needed and neither the front nor the DIGIN bootloader is active, the user must
        /// confirm, with No as the default. A false return from StartUpdate shows the owner's last
        /// result text; a true return also covers the MAIN hand-off, which finishes later.
        /// </summary>
        private void bStartMostRecentUpdate_Click(object sender, EventArgs e)
        {
            bool startUpdate = true;
            string updateNecessary = "";
            // An active bootloader skips the question, so the update proceeds even when the
            // versions already match.
            if (!_Owner.CheckUpdateNecessary(out updateNecessary) && (!_Owner.FrontBootloaderActive && !_Owner.DiginBootloaderActive))
            {
                var confirmResult = MessageBox.Show("The device has firmware which is already up-to-date, therefore, no update would be needed. Do you still want to continue and update the pre-amp?",
                                     "Update probably not necessary",
                                     MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (confirmResult == DialogResult.No)
                {
                    startUpdate = false;
                }
            }
            if (startUpdate)
            {
                bCancelUpdate.Enabled = true;
                bStartMostRecentUpdate.Enabled = false;
                bSelectUpdatefileAndUpdate.Enabled = false;
                // Marks the run as a web update, which ShowUpdateButton reads for its wording.
                _Owner.IsWebUpdate = true;
                _Owner.StartUpdateLog();
                if (!StartUpdate(Path.Combine(_Owner.BundleFilePath, _Owner.BundleUpdateFilename)))
                {
                    MessageBox.Show("The device is not responding (" + _Owner.LastUpdateResultStr + "). Please power-cycle the preamp, close and open the update application again and restart the update", "Device not properly responding", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Clone read. Once a save path is chosen, it reads clone info, volume, the global block,
        /// every preset, the Bluetooth and three source names and the logo, then writes them to an
        /// INI file. Byte blocks are stored with BitConverter.ToString, such as 0A-FF-01, which
        /// bLoadAndWrite_Click splits on '-'. Any failed read, a zero field in the clone info or an
        /// empty name marks failure, and then nothing is written.
        /// </summary>
        private void bReadAndSave_Click(object sender, EventArgs e)
        {
            saveFileDialog1.Filter = "Clone data files (*.cln)|*.cln";
            if (saveFileDialog1.ShowDialog() == DialogResult.OK) 
            {
                _Owner.SetMainBusController();
                System.Threading.Thread.Sleep(100);
                lblCloneReadResult.Text = "";
                lblCloneReadResult.Visible = false;
                lblCloneReadResult.Update();
                pbCloneRead.Minimum = 0;
                // Placeholder maximum until the clone info gives the real preset count.
                pbCloneRead.Maximum = 15;
                pbCloneRead.Value = 0;
                pbCloneRead.Visible = true;
                pbCloneRead.Step = 1;

                bool success = true;
                byte fwVersion = 0;
                byte volSize = 0;
                byte globSize = 0;
                byte presetSize = 0;
                byte numPresets = 0;

                if (getDeviceCloneInformation(ref fwVersion, ref volSize, ref globSize, ref presetSize, ref numPresets))
                {
                    pbCloneRead.PerformStep();
                    // Every clone info field must be non-zero; a zero size or count counts as a
                    // failed read.
                    if ((fwVersion != 0) && (globSize != 0) && (volSize != 0) && (presetSize != 0) && (numPresets != 0))
                    {
                        int actualVolIndex = 0;
                        byte[] aGlobal = new byte[globSize];

                        pbCloneRead.PerformStep();
                        System.Threading.Thread.Sleep(100);
                        // Resized to 5 + numPresets + 32 once the preset count is known; 9
                        // presets, for example, give a maximum of 46.
                        pbCloneRead.Maximum = 5 + numPresets + 32;
                        if (getActualVolumeSetting(ref actualVolIndex))
                        {
                            pbCloneRead.PerformStep();
                            System.Threading.Thread.Sleep(100);
                            if (getGlobalSettings(ref aGlobal, globSize))
                            {
                                byte[][] aPreset = new byte[numPresets][];

                                string btName = "...";
                                string csName1 = "...";
                                string csName2 = "...";
                                string csName3 = "...";
                                byte[] logoBitmap = null;

                                for (byte preset = 1; preset <= numPresets; preset++)
                                {
                                    pbCloneRead.PerformStep();
                                    System.Threading.Thread.Sleep(100);
                                    aPreset[preset - 1] = new byte[presetSize];
                                    // A preset that cannot be read stops the loop, and the names
                                    // and logo are then skipped.
                                    if (!getPresetSettings(preset, ref aPreset[preset - 1], presetSize))
                                    {
                                        success = false;
                                        break;
                                    }
                                }

                                // Get the customizations
                                if (success)
                                {
                                    // An empty name counts as a failure, but the remaining names
                                    // and the logo are still read.
                                    btName = getBlueToothName();
                                    if(btName == "")
                                    {
                                        success = false;
                                    }
                                    pbCloneRead.PerformStep();
                                    System.Threading.Thread.Sleep(100);
                                    csName1 = getCustomSourceName(1);
                                    if (csName1 == "")
                                    {
                                        success = false;
                                    }
                                    pbCloneRead.PerformStep();
                                    System.Threading.Thread.Sleep(100);
                                    csName2 = getCustomSourceName(2);
                                    if (csName2 == "")
                                    {
                                        success = false;
                                    }
                                    pbCloneRead.PerformStep();
                                    System.Threading.Thread.Sleep(100);
                                    csName3 = getCustomSourceName(3);
                                    if (csName3 == "")
                                    {
                                        success = false;
                                    }
                                    pbCloneRead.PerformStep();
                                    System.Threading.Thread.Sleep(100);
                                    // getCustomLogo steps this same bar once per chunk.
                                    logoBitmap = getCustomLogo(pbCloneRead);
                                    if (logoBitmap == null)
                                    {   
                                        success = false;
                                    }
                                }

                                pbCloneRead.Visible = false;
                                lblCloneReadResult.Text = "Saving...";
                                lblCloneReadResult.Visible = true;

                                // Only a complete read is written to the file.
                                if (success)
                                {
                                    IniFile ini = new IniFile(saveFileDialog1.FileName);
                                    ini.IniWriteInteger("FIRMWARE", "Version", fwVersion);
                                    ini.IniWriteInteger("VOLUME", "ActualVolumeIndex", actualVolIndex);
                                    ini.IniWriteString("GLOBAL", "Data", System.BitConverter.ToString(aGlobal));
                                    ini.IniWriteInteger("PRESETS", "NumberOfPresets", numPresets);
                                    for (byte preset = 1; preset <= numPresets; preset++)
                                    {
                                        ini.IniWriteString("PRESETS", string.Format("Preset{0}", preset), System.BitConverter.ToString(aPreset[preset - 1]));
                                    }
                                    ini.IniWriteString("NAMES", "BlueToothName", btName);
                                    ini.IniWriteString("NAMES", "CustomSourceName1", csName1);
                                    ini.IniWriteString("NAMES", "CustomSourceName2", csName2);
                                    ini.IniWriteString("NAMES", "CustomSourceName3", csName3);

                                    // Split logo into max 32 bytes per item
                                    int i = 0;
                                    // Example: a 1024-byte logo is stored as data1 to data32, with
                                    // NumberOfLogoData 32 and LogoDataSize 1024.
                                    int ln = 1;
                                    while(i < logoBitmap.Length)
                                    {
                                        int blocksize = 32;
                                        // The last block is shorter when the length is not a
                                        // multiple of 32: 40 bytes give blocks of 32 and 8.
                                        if (blocksize > (logoBitmap.Length-i)) blocksize = (logoBitmap.Length - i);
                                        byte[] logoHalf = new byte[blocksize];
                                        System.Buffer.BlockCopy(logoBitmap, i, logoHalf, 0, blocksize);
                                        ini.IniWriteString("LOGO", string.Format("data{0}", ln++), System.BitConverter.ToString(logoHalf));
                                        i += blocksize;
                                    } 
                                    ini.IniWriteInteger("LOGO", "NumberOfLogoData", (ln-1));
                                    ini.IniWriteInteger("LOGO", "LogoDataSize", logoBitmap.Length);

                                    lblCloneReadResult.Text = "Success!";

                                    MessageBox.Show(string.Format("Success! Clone data stored in {0}", saveFileDialog1.FileName), "Clone procedure successful", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                                }
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }
                }
                else
                {
                    success = false;
                }

                pbCloneRead.Visible = false;
                // Every failed step, from the first device query to an empty name, ends in this
                // one message.
                if (!success)
                {
                    lblCloneReadResult.Text = "Failed!";
                    lblCloneReadResult.Visible = true;
                    MessageBox.Show("Unable to load the clone information from the device. Please try again", "Failed to read cloning information", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }
        }

        /// <summary>
        /// Hides the write progress bar and shows the given result text.
        /// </summary>
        private void CloneWriteResult(string tekst)
        {
            pbCloneWrite.Visible = false;
            lblCloneWriteResult.Text = tekst;
            lblCloneWriteResult.Visible = true;
        }

        /// <summary>
        /// Clone write. It loads an INI file written by bReadAndSave_Click and sends its contents
        /// to the device in a fixed order: volume, global block, Bluetooth name, three source
        /// names, presets and logo, stopping at the first failed write. The file's firmware version
        /// must be non-zero and equal to the device's. Each name that was written also goes into
        /// its edit box.
        /// </summary>
        private void bLoadAndWrite_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Clone data files (*.cln)|*.cln";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _Owner.SetMainBusController();
                    System.Threading.Thread.Sleep(100);
                    lblCloneWriteResult.Text = "";
                    lblCloneWriteResult.Visible = false;
                    lblCloneWriteResult.Update();
                    pbCloneWrite.Minimum = 0;
                    pbCloneWrite.Maximum = 15;
                    pbCloneWrite.Value = 0;
                    pbCloneWrite.Visible = true;
                    pbCloneWrite.Step = 1;

                    byte fwVersion = 0;
                    byte fwVersionRead;
                    byte volSize = 0;
                    byte globSize = 0;
                    byte presetSize = 0;
                    byte numPresets = 0;
                    bool success = true;
                    // Values are read from this file with defaults for missing keys; a missing or
                    // zero firmware version rejects the file as invalid.
                    IniFile ini = new IniFile(openFileDialog.FileName);

                    fwVersionRead = (byte)ini.IniReadInteger("FIRMWARE", "Version", 0);
                    if(fwVersionRead != 0)
                    {
                        if (getDeviceCloneInformation(ref fwVersion, ref volSize, ref globSize, ref presetSize, ref numPresets))
                        {
                            pbCloneWrite.PerformStep();
                            System.Threading.Thread.Sleep(100);
                            // Resized once the device's preset count is known, as in
                            // bReadAndSave_Click.
                            pbCloneWrite.Maximum = 5 + numPresets + 32;
                            // Only an exact firmware match is accepted, because the block sizes
                            // and layout come from the device that wrote the file.
                            if (fwVersionRead == fwVersion)
                            {   
                                // 57 is used when the file has no volume entry.
                                int actVolIndex = ini.IniReadInteger("VOLUME", "ActualVolumeIndex", 57);
                                string hexstr = ini.IniReadString("GLOBAL", "Data", "");
                                if (!string.IsNullOrEmpty(hexstr))
                                {
                                    const char delimiter = '-';
                                    // Splits the BitConverter text back into bytes: 0A-FF-01 gives
                                    // 0x0A, 0xFF and 0x01.
                                    string[] hexValuesSplit = hexstr.Split(delimiter);
                                    byte[] aGlobal = new byte[hexValuesSplit.Length];
                                    int i = 0;

                                    foreach (string hex in hexValuesSplit)
                                    {
                                        // Convert the number expressed in base-16 to an integer.
                                        aGlobal[i++] = (byte)Int32.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                                    }

                                    byte numPresetsFile = (byte)ini.IniReadInteger("PRESETS", "NumberOfPresets", numPresets);
                                    // Only as many presets are written as both the device and the
                                    // file have; a device with 9 and a file with 6 gives 6.
                                    if (numPresets > numPresetsFile)
                                    {
                                        numPresets = numPresetsFile;
                                    }
                                    byte[][] aPreset = new byte[numPresets][];
                                    string presetName;
                                    for(byte preset = 1; preset <= numPresets; preset++)
                                    {
                                        presetName = string.Format("Preset{0}", preset);
                                        hexstr = ini.IniReadString("PRESETS", presetName, "");
                                        string[] hexValues = hexstr.Split(delimiter);
                                        byte[] aTmpPreset = new byte[hexValues.Length];
                                        i = 0;

                                        foreach (string hex in hexValues)
                                        {
                                            // Convert the number expressed in base-16 to an integer.
                                            aTmpPreset[i++] = (byte)Int32.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                                        }
                                        aPreset[preset - 1] = aTmpPreset;
                                    }

                                    // get the customizations
                                    string btName = ini.IniReadString("NAMES", "BlueToothName", "");
                                    string csName1 = ini.IniReadString("NAMES", "CustomSourceName1", "");
                                    string csName2 = ini.IniReadString("NAMES", "CustomSourceName2", "");
                                    string csName3 = ini.IniReadString("NAMES", "CustomSourceName3", "");

                                    int numLogoData = ini.IniReadInteger("LOGO", "NumberOfLogoData", -1);
                                    // The logo buffer size comes from LogoDataSize, and the lines
                                    // data1 to dataN fill it in order.
                                    byte[] logoBitmap = new byte[ini.IniReadInteger("LOGO", "LogoDataSize", -1)];
                                    i = 0;
                                    for (int ln = 1; ln <= numLogoData; ln++)
                                    {
                                        string logoline = ini.IniReadString("LOGO", string.Format("data{0}", ln), "");
                                        string[] hexValues = logoline.Split(delimiter);
                                        foreach (string hex in hexValues)
                                        {
                                            // Convert the number expressed in base-16 to an integer.
                                            logoBitmap[i++] = (byte)Int32.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                                        }
                                    }

                                    System.Threading.Thread.Sleep(100);
                                    // Each write must succeed before the next starts; a failure
                                    // leaves the device partly written.
                                    if (setActualVolumeSetting(actVolIndex))
                                    {
                                        System.Threading.Thread.Sleep(100);
                                        pbCloneWrite.PerformStep();

                                        if (setGlobalSettings(aGlobal))
                                        {
                                            System.Threading.Thread.Sleep(100);
                                            pbCloneWrite.PerformStep();

                                            if (setBlueToothName(btName))
                                            {
                                                edBTName.Text = btName;
                                                System.Threading.Thread.Sleep(100);
                                                pbCloneWrite.PerformStep();
                                            }
                                            else
                                            {
                                                success = false;
                                            }
                                            if (success)
                                            {
                                                if (setCustomSourceName(1, csName1))
                                                {
                                                    edSourceName1.Text = csName1;
                                                    System.Threading.Thread.Sleep(100);
                                                    pbCloneWrite.PerformStep();
                                                }
                                                else
                                                {
                                                    success = false;
                                                }
                                            }
                                            if (success)
                                            {
                                                if (setCustomSourceName(2, csName2))
                                                {
                                                    edSourceName2.Text = csName2;
                                                    System.Threading.Thread.Sleep(100);
                                                    pbCloneWrite.PerformStep();
                                                }
                                                else
                                                {
                                                    success = false;
                                                }
                                            }
                                            if (success)
                                            {
                                                if (setCustomSourceName(3, csName3))
                                                {
                                                    edSourceName3.Text = csName3;
                                                    System.Threading.Thread.Sleep(100);
                                                    pbCloneWrite.PerformStep();
                                                }
                                                else
                                                {
                                                    success = false;
                                                }
                                            }
                                            if (success)
                                            {
                                                for (byte preset = 1; preset <= numPresets; preset++)
                                                {
                                                    if (setPresetSettings(preset, aPreset[preset - 1]))
                                                    {
                                                        System.Threading.Thread.Sleep(100);
                                                        pbCloneWrite.PerformStep();
                                                    }
                                                    else
                                                    {
                                                        success = false;
                                                        break;
                                                    }
                                                }
                                                if (success)
                                                {
                                                    // The logo is written last and sets the final
                                                    // result, stepping the progress bar once per chunk.
                                                    success = setCustomLogo(logoBitmap, pbCloneWrite);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            success = false;
                                        }
                                    }
                                    else
                                    {
                                        success = false;
                                    }
                                    if (success)
                                    {
                                        CloneWriteResult("Success!");
                                    }
                                }
                                else
                                {
                                    success = false;
                                }
                            }
                            else
                            {
                                CloneWriteResult("Failed!");
                                success = true; // to avoid showing another message that the info is invalid
                                // The version byte is shown as high and low nibble, so 0x23
                                // appears as 2.3.
                                MessageBox.Show(string.Format("Cloning is only allowed when the firmware matches. Connected FRONT firmware version = {0}.{1}, clone file firmware version = {2}.{3}", ((fwVersion >> 4) & 0x0F), (fwVersion & 0x0F), ((fwVersionRead >> 4) & 0x0F), (fwVersionRead & 0x0F)), "Cloning data missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            CloneWriteResult("Failed!");
                            success = true; // to avoid showing another message that the info is invalid
                            MessageBox.Show(string.Format("Could not retrieve information from the attached device. Please try again"), "Device info", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        success = false;
                    }
                    // Reached for a zero file version, a missing global block, or any failed
                    // write.
                    if(!success)
                    {
                        CloneWriteResult("Failed!");
                        MessageBox.Show(string.Format("The information in the clone datafile is invalid. Please select a valid .cln file"), "Invalid clone datafile", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the name boxes from the device, with 50 ms pauses between the four string reads; a
        /// failed read leaves an empty box.
        /// </summary>
        private void ShowNames ()
        {
            System.Threading.Thread.Sleep(50);
            edBTName.Text = getBlueToothName();
            System.Threading.Thread.Sleep(50);
            edSourceName1.Text = getCustomSourceName(1);
            System.Threading.Thread.Sleep(50);
            edSourceName2.Text = getCustomSourceName(2);
            System.Threading.Thread.Sleep(50);
            edSourceName3.Text = getCustomSourceName(3);
        }

        /// <summary>
        /// Reads the device's update log in batches of 6 from index 0 until a batch comes back null
        /// or empty, or at least 500 records are read, then lists them in reverse read order.
        /// Example: 14 records arrive as 6, 6 and 2, and the fourth read returns nothing.
        /// </summary>
        private void ShowUpdateList()
        {
            List<HidDeviceLogic.UpdateLogRecord> outputList = null;
            int currPointer = 0;

            do
            {
                System.Threading.Thread.Sleep(100);
                List<HidDeviceLogic.UpdateLogRecord> readList = _Owner.ReadUpdateLogRecords(currPointer, 6);
                if ((readList == null) || readList.Count <= 0)
                {
                    break;
                }
                if (outputList == null)
                {
                    // The list is created only when the first batch arrives, so a device with no
                    // records adds nothing.
                    outputList = new List<HidDeviceLogic.UpdateLogRecord>(10);
                }
                outputList.AddRange(readList);
                currPointer += readList.Count;
            }
            while (currPointer < 500);

            if (outputList != null)
            {
                for (int idx = 0; idx < outputList.Count; idx++)
                {
                    // Indexing from the end lists the last record read first.
                    HidDeviceLogic.UpdateLogRecord rcrd = outputList[outputList.Count - (1 + idx)];
                    // A version with any part equal to 255 is shown with blank space in place of
                    // the version number.
                    if (rcrd.versionBCD.major != 255 && rcrd.versionBCD.minor != 255 && rcrd.versionBCD.build != 255)
                    {
                        lbDeviceInfo.Items.Add(string.Format("{0:D2}.{1:D2}.{2:D2} Installed {3} {4}", rcrd.versionBCD.major, rcrd.versionBCD.minor, rcrd.versionBCD.build, rcrd.GetDateTime().ToString(), _Owner.UpdateResultToStr(rcrd.versionBCD.updateResult)));
                    }
                    else
                    {

                        lbDeviceInfo.Items.Add(string.Format("         Installed {0} {1}", rcrd.GetDateTime().ToString(), _Owner.UpdateResultToStr(rcrd.versionBCD.updateResult)));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the typed serial, reads it back, and locks the box only when the device returns
        /// exactly the same text; otherwise the Set button turns red.
        /// </summary>
        private void bSetSerialNumber_Click(object sender, EventArgs e)
        {
            _Owner.WriteSerialNumber(edSerialNumber.Text);
            string serialNumber = _Owner.ReadSerialNumberStr();
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Equals(edSerialNumber.Text))
            {
                bSetSerialNumber.Visible = false;
                edSerialNumber.Width = lbDeviceInfo.Width;
                edSerialNumber.Text = serialNumber;
                edSerialNumber.ReadOnly = true;
            }
            else
            {
                bSetSerialNumber.BackColor = System.Drawing.Color.Red;
            }
        }

        private void edSerialNumber_TextChanged(object sender, EventArgs e)
        {
            // The prompt shown for an empty serial is not a serial number.
            bSetSerialNumber.Enabled = edSerialNumber.Text.Length > 0 && edSerialNumber.Text != _serialNumberEmptyText;
            // Typing also restores the normal Set button colour after a failed write.
            bSetSerialNumber.BackColor = System.Drawing.SystemColors.ButtonHighlight;
        }

        private void bWhatsnew_Click(object sender, EventArgs e)
        {
            // The release notes are opened by the main controller.
            Program.mainController.ShowReleaseNotes();
        }
    }
}
