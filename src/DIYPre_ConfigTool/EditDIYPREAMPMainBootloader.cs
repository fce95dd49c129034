using System;
using System.IO;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Window of a preamp whose main board runs its bootloader. During an update the MAIN module is
    /// updated from the bundle the device brings along, without being asked; at start (an
    /// interrupted update) the user picks the bundle with one of the update buttons. Either way the
    /// board is warm-started into its application afterwards.
    /// </summary>
    public partial class EditDIYPREAMPMainBootloader : System.Windows.Forms.Form
    {
        private readonly DiyPre_MainBootloader_HidDevice _Owner;
        private string _bundleFilename;
        private bool _abortUpdate;

        public EditDIYPREAMPMainBootloader(DiyPre_MainBootloader_HidDevice aHidDevice)
        {
            InitializeComponent();
            _Owner = aHidDevice;
            if (aHidDevice.IsOEMDevice)
            {
                this.Text = "OEM DIY-PRE amplifier main bootloader";
            }
            bCancelUpdate.Enabled = false;
        }

        public void SetFilename(string aFilename)
        {
            _bundleFilename = aFilename;
        }

        bool UpdateProgressCallback(int minValue, int maxValue, int progressValue, HidDeviceLogic.ModuleHardwareAddress currentModule, double moduleProgress)
        {
            pbUpdate.Minimum = minValue;
            pbUpdate.Maximum = maxValue;
            pbUpdate.Value = Math.Max(minValue, Math.Min(maxValue, progressValue));
            gbUpdate.Text = string.Format("Update {0} module ({1,1:N0}%)", _Owner.ModuleAddressToStr(currentModule), moduleProgress);
            Application.DoEvents();
            return _abortUpdate;
        }

        private void EditDIYPREAMPMainBootloader_Load(object sender, EventArgs e)
        {
            if (_Owner.IsOEMDevice || !string.IsNullOrEmpty(Program.mainController.OEMStartupStr()))
            {
                Icon = Properties.Resources.IconOem;
            }
            else
            {
                Icon = Properties.Resources.IconJallaLin;
            }
            lblUpdateResult.Text = "";
            StartUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Runs once, after the attach handling: an update that reset the main board into its
        /// bootloader continues with the MAIN module.
        /// </summary>
        private void StartUpdateTimer_Tick(object sender, EventArgs e)
        {
            StartUpdateTimer.Enabled = false;
            if (_Owner.UpdateStarted && !string.IsNullOrEmpty(_bundleFilename) && _Owner.CurrentUpdateModule == HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                UpdateMainModule();
            }
        }

        /// <summary>
        /// Starts a MAIN-only update from a bundle file. A bundle that can't update MAIN leaves the
        /// buttons on and shows why.
        /// </summary>
        public bool StartUpdate(string aFilename)
        {
            _Owner.UpdateStarted = true;
            if (_Owner.DetermineUpdateStep(aFilename, true))
            {
                return UpdateMainModule();
            }
            ShowUpdateFailure();
            return false;
        }

        /// <summary>
        /// Updates MAIN from the device's bundle and warm-starts the board into its application.
        /// </summary>
        private bool UpdateMainModule()
        {
            _abortUpdate = false;
            bSelectUpdatefileAndUpdate.Enabled = false;
            bStartMostRecentUpdate.Enabled = false;
            bCancelUpdate.Enabled = true;
            lblUpdateResult.Text = "";
            // The bootloader's overview holds MAIN alone; the update of the other modules reads
            // it after the warm start.
            if (_Owner.ModuleListCount == 0)
            {
                _Owner.GetDeviceOverview(_Owner.HardwareVersion, _Owner.FirmwareVersion);
            }
            string moduleName = _Owner.ModuleAddressToStr(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN);
            gbUpdate.Text = "Update " + moduleName;
            if (_Owner.BundleUpdate(UpdateProgressCallback, moduleName) && _Owner.Warmstart())
            {
                gbUpdate.Text = "MAIN module updated, the preamp restarts...";
                bCancelUpdate.Enabled = false;
                return true;
            }
            ShowUpdateFailure();
            return false;
        }

        private void ShowUpdateFailure()
        {
            gbUpdate.Text = "Update settings";
            lblUpdateResult.Text = _Owner.LastUpdateResultStr;
            bSelectUpdatefileAndUpdate.Enabled = true;
            bStartMostRecentUpdate.Enabled = true;
            bCancelUpdate.Enabled = false;
        }

        private void bSelectUpdatefileAndUpdate_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Update bundle (*.upd)|*.upd";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    _Owner.IsWebUpdate = false;
                    Program.mainController.ForcedBundleUpdateFile = openFileDialog.FileName;
                    Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion, _Owner.IsOEMDevice);
                    _Owner.UpdateUpdateVersionInfo();
                    _Owner.StartUpdateLog();
                    StartUpdate(openFileDialog.FileName);
                }
            }
        }

        private void bStartMostRecentUpdate_Click(object sender, EventArgs e)
        {
            Program.mainController.ForcedBundleUpdateFile = null;
            Program.mainController.ExtractFirmwareVersions(_Owner.HardwareVersion, _Owner.IsOEMDevice);
            _Owner.UpdateUpdateVersionInfo();
            if (string.IsNullOrEmpty(_Owner.BundleFilePath) || string.IsNullOrEmpty(_Owner.BundleUpdateFilename))
            {
                lblUpdateResult.Text = "No web-update available";
                return;
            }
            _Owner.IsWebUpdate = true;
            _Owner.StartUpdateLog();
            StartUpdate(Path.Combine(_Owner.BundleFilePath, _Owner.BundleUpdateFilename));
        }

        private void bCancelUpdate_Click(object sender, EventArgs e)
        {
            _abortUpdate = true;
        }

        /// <summary>
        /// As EditDIYPREAMPForm: a user close of a Tag 0 window only hides it through the owner.
        /// </summary>
        private void EditDIYPREAMPMainBootloader_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && (int)this.Tag == 0)
            {
                e.Cancel = true;
                _Owner.HideEditForm();
            }
        }
    }
}
