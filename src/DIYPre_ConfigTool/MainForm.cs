/*
 * Acts as the start window. It creates the shared MainController with DeviceStateEvent as its
 * attach and detach handler and starts scanning every 250 ms. On attach the form hides itself,
 * sends an info query, and decodes the reply into version numbers and bootloader flags. It logs
 * those values, records the serial, then either gets update files through the controller or reads
 * versions from a loaded bundle. It warns about leftover bootloaders or an interrupted main
 * update. On detach it flags interrupted module updates, clears the serial and shows itself again.
 * InformUpdateInfo lets other threads append text to the same log list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Reflection;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Net.Http;
using HIDInterface;



namespace DIYPre_ConfigTool
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shown again by the restore button. It is cleared on detach and set from outside through
        /// LastHiddenDevice.
        /// </summary>
        private HidDevice _lastHiddenDevice;
        /// <summary>
        /// The last string passed to InformUpdateInfo.
        /// </summary>
        private string _retrieveUpdateInfoResult;
        bool _updateInfoLoadedFromWebsite;
        bool _newVersionInformed;
        /// <summary>
        /// Latches true once any attached device reports UpdateStarted, and is reset only in the
        /// constructor. From then on, every attach calls UpdateFormButtons.
        /// </summary>
        bool _updateStarted;
        /// <summary>
        /// Reset at each attach. Set at detach when an update of a module other than main was
        /// running. MainForm_Shown reads it to show the interrupted warning.
        /// </summary>
        bool _updateInterrupted;
        
        public MainForm()
        {
           InitializeComponent();
           _retrieveUpdateInfoResult = "";
           _newVersionInformed = false;
           _lastHiddenDevice = null;
           _updateStarted = false;
           // Assigned before enableScanner, because DeviceStateEvent reads Program.mainController
           // as soon as the first event arrives.
           Program.mainController = new MainController(DeviceStateEvent, this, 250); // check every 250 ms
           Program.mainController.enableScanner();
        }

        public HidDevice LastHiddenDevice
        {
            get { return this._lastHiddenDevice; }
            set { this._lastHiddenDevice = value; }
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Shuts down the controller once the window has closed.
            Program.mainController.Close();
        }

        private string CheckBootloaderRunning(bool bootldrRunning)
        {
            if (bootldrRunning)
                return " (bootloader active)";
            else
                return "";
        }

        /// <summary>
        /// Reads and writes controls directly, so it must run on the UI thread. The device count is
        /// read on entry: an attach shows it unchanged, while a detach lowers it by one.
        /// </summary>
        async void DeviceStateEvent(HidDeviceLogic device, AttachDetachEnum attachDetached)
        {
            int nrOfDevices = Program.mainController.connectedDevices.Count; // start with current number of devices

            switch (attachDetached)
            {
                case AttachDetachEnum.AD_ATTACHED:

                    // The form stays hidden while a device is attached and is shown again on
                    // detach.
                    this.Hide();
                    if (device.IsOEMDevice)
                        this.Text = "OEM PreAmplifier";
                    else
                        this.Text = "Dorlerix Direct PreAmplifier";
                    lbInfo.Items.Add(string.Format("{0} connected\r", this.Text));
                    // The OEM icon is chosen if either the device reports OEM or the controller's
                    // OEM startup string is not empty.
                    if(device.IsOEMDevice || !string.IsNullOrEmpty(Program.mainController.OEMStartupStr()))
                    {
                        this.Icon = Properties.Resources.IconOem;
                    }
                    else
                    {
                        this.Icon = Properties.Resources.IconRenritroDirect;
                    }

                    lbInfo.Items.Add(string.Format("Manufacturer= {0}\r", device.ManufacturerString));
                    lbInfo.Items.Add(string.Format("ProductString= {0}\r", device.ProductString));
                    lbInfo.Items.Add(string.Format("SerialNumber= {0}\r", device.SerialnumberString));
                    this._updateInterrupted = false; // Assume all is ok

                    // When attached, always get the id and appl
                    byte[] payload = new byte[HidDevices.USB_2_ARM_BUFFER_LENGTH];
                    byte[] returnpayload = new byte[HidDevices.ARM_2_USB_BUFFER_LENGTH];

                    // Byte 0 is left at zero. Byte 1 holds the query command, byte 2 the get-info
                    // subcommand and byte 3 the value 1.
                    payload[0] = 0x00;
                    payload[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
                    payload[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
                    payload[3] = 0x01;
                    // When this returns false, nothing is decoded and only the timeout line is
                    // logged.
                    if (device.ReadAfterWriteUsbCommand(ref payload, ref returnpayload, 100))
                    {
                        // Reply layout as read below: byte 1 says which firmware runs, and bytes
                        // 3, 4 and 5 hold BCD versions for the app, the hardware and the
                        // bootloader. Bit 0 of bytes 6, 12, 19, 24 and 29 flags an active
                        // bootloader for main, front, digin, phono and EQ. Bit 1 of byte 12 flags
                        // the Bluetooth module, and bytes 58 to 60 hold the bundle version.
                        float hardwareVersion = HidDeviceLogic.BcdToFloat(returnpayload[4]);
                        byte cmplrSubMinor = returnpayload[58];
                        byte cmplrMinor = returnpayload[59];
                        byte cmplrMajor = returnpayload[60];
                        bool btModuleInstalled = ((returnpayload[12] & 0x02) == 0x02);
                        device.BTModuleInstalled = btModuleInstalled;
                        bool mainBootloaderActive = ((returnpayload[06] & 0x01) == 0x01);
                        device.MainBootloaderActive = mainBootloaderActive;
                        bool frontBootloaderActive = ((returnpayload[12] & 0x01) == 0x01);
                        device.FrontBootloaderActive = frontBootloaderActive;
                        bool diginBootloaderActive = ((returnpayload[19] & 0x01) == 0x01);
                        device.DiginBootloaderActive = diginBootloaderActive;
                        bool phonoBootloaderActive = ((returnpayload[24] & 0x01) == 0x01);
                        device.PhonoBootloaderActive = phonoBootloaderActive;
                        bool eqBootloaderActive = ((returnpayload[29] & 0x01) == 0x01);
                        device.EqualizerBootloaderActive = eqBootloaderActive;



                        float mainAppFirmwareVersion;
                        float mainBtldrFirmwareVersion;

                        // -1 marks a version that does not apply. For example, byte 1 = 2 leaves
                        // the app version at -1, so only the bootloader version line is logged.
                        switch (returnpayload[1])
                        {
                            case 1: // main application
                                lbInfo.Items.Add(string.Format("Mainboard application is running\r"));
                                if (btModuleInstalled)
                                    lbInfo.Items.Add(string.Format("Bluetooth module installed\r"));
                                mainAppFirmwareVersion = HidDeviceLogic.BcdToFloat( returnpayload[3]);
                                mainBtldrFirmwareVersion = -1.0f;
                                break;
                            case 2: // main bootloader
                                lbInfo.Items.Add(string.Format("Mainboard bootloader is running\r"));
                                mainAppFirmwareVersion = -1.0f;
                                mainBtldrFirmwareVersion = HidDeviceLogic.BcdToFloat(returnpayload[5]);
                                break;
                            default:
                                lbInfo.Items.Add(string.Format("Don't know what connected\r"));
                                mainAppFirmwareVersion = -1.0f;
                                mainBtldrFirmwareVersion = -1.0f;
                                // An unknown run mode also discards the hardware version, which
                                // leads to the "Unable to detect hardware" line.
                                hardwareVersion = -1.0f;
                                break;
                        }
                        if (mainAppFirmwareVersion >= 0)
                            lbInfo.Items.Add(string.Format("Mainboard application firmware version= {0:0.0}\r", mainAppFirmwareVersion));
                        if (mainBtldrFirmwareVersion >= 0)
                            lbInfo.Items.Add(string.Format("Mainboard bootloader firmware version= {0:0.0}\r", mainBtldrFirmwareVersion));

                        if (hardwareVersion >= 0)
                            lbInfo.Items.Add(string.Format("Hardware version= {0:0.0}\r", hardwareVersion));
                        else
                            lbInfo.Items.Add(string.Format("Unable to detect hardware\r"));

                        // Printed as major.minor.subminor. Bytes 58 = 3, 59 = 2 and 60 = 1 give
                        // "v1.2.3".
                        lbInfo.Items.Add($"Loaded bundlefirmware version: v{cmplrMajor}.{cmplrMinor}.{cmplrSubMinor}");
                        // A serial read from the device wins and fills the text box. If the device
                        // returns none, whatever the user typed in the box is used instead.
                        Program.mainController.PcbSerialnumber = device.ReadSerialNumberStr();
                        device.SetUpdateInfo(hardwareVersion, mainAppFirmwareVersion, cmplrSubMinor, cmplrMinor, cmplrMajor, btModuleInstalled);
                        if (string.IsNullOrEmpty(Program.mainController.PcbSerialnumber))
                        {
                            Program.mainController.PcbSerialnumber = this.edSerialNumber.Text;
                        }
                        else
                        {
                            this.edSerialNumber.Text = Program.mainController.PcbSerialnumber;
                        }

                        // RetrieveUpdateFiles runs on a thread-pool task. Awaiting it returns
                        // control to the message loop, and the rest of this handler resumes on the
                        // UI thread, so other events can be handled in between.
                        if (!this._updateInfoLoadedFromWebsite)
                        {
                            Program.mainController.ResetHttpsEvent();
                            await System.Threading.Tasks.Task.Run(async () =>
                            {
                                await Program.mainController.RetrieveUpdateFiles(device);
                            });
                        }
                        else // update bundle file has been loaded
                        {
                            // A null ForcedBundleUpdateFile marks this as a web update; a forced
                            // file marks it as not one.
                            Program.mainController.ExtractFirmwareVersions(hardwareVersion, device.IsOEMDevice);
                            if (Program.mainController.ForcedBundleUpdateFile == null)
                                device.IsWebUpdate = true;
                            else
                                device.IsWebUpdate = false;
                        }
                        if(device.UpdateStarted == true)
                        {
                            _updateStarted = true; // Update interrupted.Continue update always from now
                        }

                        // A version of 0 or less means the main bootloader is not running. In that
                        // case, the module-bootloader check runs only when no update is in
                        // progress.
                        if (mainBtldrFirmwareVersion <= 0)
                        {
                            if (device.UpdateStarted == false)
                            {
                                // The device overview is fetched only when the device's module
                                // list is still empty.
                                if(device.ModuleListCount == 0)
                                    device.GetDeviceOverview(hardwareVersion, mainAppFirmwareVersion);
                                StringBuilder sb = new StringBuilder();

                                if ((device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT)) && frontBootloaderActive)
                                                sb.AppendLine("- FRONT bootloader is running");
                                if ((device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN)) && (diginBootloaderActive))
                                    sb.AppendLine("- DIGIN bootloader is running");
                                if ((device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO)) && (phonoBootloaderActive))
                                    sb.AppendLine("- PHONO bootloader is running");
                                if ((device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ)) && (eqBootloaderActive))
                                    sb.AppendLine("- EQ bootloader is running");
                                // Lists only modules that are both present and have their
                                // bootloader flag set. It stays silent when none match.
                                if(sb.Length != 0)
                                {
                                    sb.Insert(0, "The connected device seems to be updated or is in error state. Did you forget to power-cycle the PREAMP after updating the firmware? If so, please power-cycle the device before continuing.\r" +
                                        "If the update failed, please try again.\r" +
                                        "Detected bootloaders:\r");
                                    MessageBox.Show(sb.ToString(), "Bootloaders detected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                        }
                        else if(device.FirstAttach == true)
                        {
                            // The main bootloader is running on the first attach this session, so
                            // the unit is forced into a main-only update. A later reattach of the
                            // same unit skips this because FirstAttach is false.
                            MessageBox.Show("It appears that the DIYPREAMP is in an interrupted update state. Recovery of the main-module will now commence.\r" +
                                "Only the main-module will be updated!\r" +
                                "Please hit one of the update buttons in 'Update settings'", "DIYPREAMP already update-state", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            device.mainUpdateOnly = true; // The only safe state for this device now is updating the main module
                        }

                        // The main module is always listed, together with its bootloader state.
                        lbInfo.Items.Add("Found MAIN module" + CheckBootloaderRunning(mainBootloaderActive));
                        if (mainBootloaderActive)
                            lbInfo.Items.Add("Please update mainboard first. The updateprocess can then continue using the mainboard application.");
                        if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT))
                        {
                            lbInfo.Items.Add("Found FRONT module" + CheckBootloaderRunning(frontBootloaderActive));
                        }
                        if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                        {
                            lbInfo.Items.Add("Found DIGIN module" + CheckBootloaderRunning(diginBootloaderActive));
                        }
                        if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO))
                        {
                            lbInfo.Items.Add("Found PHONO module" + CheckBootloaderRunning(phonoBootloaderActive));
                        }
                        if (device.ModuleInPreAmp(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ))
                        {
                            lbInfo.Items.Add("Found EQ module" + CheckBootloaderRunning(eqBootloaderActive));
                        }

                        // Once an update has started in this session, the device restores its form
                        // buttons on every attach.
                        if (this._updateStarted == true)
                        {
                            device.UpdateFormButtons();
                        }
                    }
                    else
                    {
                        lbInfo.Items.Add("Timeout occured on last command\r");
                    }
                        break;
                case AttachDetachEnum.AD_DETACHED:
                    // A detach counts as interrupted only if an update was running on a module
                    // other than main.
                    if((device.UpdateStarted == true) && (device.CurrentUpdateModule != HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN))
                        this._updateInterrupted = true; // Update interrupted. device hidden at attach
                    _lastHiddenDevice = null;
                    lbInfo.Items.Add("DIY-PRE Amplifier removed\r");
                    this.edSerialNumber.Text = "";
                    Program.mainController.PcbSerialnumber = "";
                   this.edSerialNumber.Enabled = true;

                    // Never drops below zero. One device connected gives 0 after detach, which
                    // disables the restore button.
                    if(nrOfDevices > 0 )
                        nrOfDevices--;
                    this.Show();
                    // Called by hand after Show so that the interrupted-update warning appears
                    // once the form is visible.
                    MainForm_Shown(this, EventArgs.Empty);
                    break;
            }
            // Runs for both events. The count label is updated, the restore button stays enabled
            // only while devices remain, and the list scrolls to its newest line.
            lblNrOfDevicesConnected.Text = nrOfDevices.ToString();
            bRestoreScreen.Enabled = nrOfDevices > 0;
            lbInfo.TopIndex = lbInfo.Items.Count - 1;
        }

        private void bRestoreScreen_Click(object sender, EventArgs e)
        {
            // Does nothing when no hidden device is recorded.
            if(this._lastHiddenDevice != null)
            {
                this._lastHiddenDevice.ShowEditForm();
            }

        }

        public bool NewVersionInformed
        {
            get { return this._newVersionInformed; }
            set { this._newVersionInformed = value; }
        }

        public void InformUpdateInfo(string infoStr, bool popUpMsg = false) // This method is called from another thread, so it has to be marshalled
        {
            // BeginInvoke queues the call and returns at once. If it throws, Invoke is tried
            // instead, which waits until the call has run. The re-entered call sees InvokeRequired
            // as false and takes the else branch.
            if (this.InvokeRequired)
            {
                MethodInvoker theDelegate = delegate { this.InformUpdateInfo(infoStr, popUpMsg); };
                try
                {
                    this.BeginInvoke(theDelegate);
                }
                catch (Exception)
                {
                    this.Invoke(theDelegate);
                }
            }
            else
            {
                // Every message is logged, and the last one is kept in _retrieveUpdateInfoResult.
                // A popup appears only when popUpMsg is true.
                lbInfo.Items.Add(infoStr);
                this._retrieveUpdateInfoResult = infoStr;
                if(popUpMsg == true)
                    MessageBox.Show(infoStr, "Bundle information", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            // Puts focus on the serial box each time the window is activated.
            this.ActiveControl = this.edSerialNumber;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Shown is raised on the first display only; the detach handler calls this again once
            // it has shown the form, so the interrupted-update warning appears then.
            if (this._updateInterrupted == true)
                MessageBox.Show("It appears that the DIYPREAMP update is interrupted. Please re-attach the pre-amp and restart the update procedure", "DIYPREAMP removed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Chooses the icon the same way as attach does, but before any device is known, from
            // the OEM startup string alone.
            if(!string.IsNullOrEmpty(Program.mainController.OEMStartupStr()))
            {
                this.Icon = Properties.Resources.IconOem;
            }
            else
            {
                this.Icon = Properties.Resources.IconRenritroDirect;
            }
        }
    }
}
