/*
 * Picks a device class for each scanned HID device and keeps one unit's update state across a
 * detach and the following attach. CallBackAttachDetach receives attach and detach events from the
 * base scanner and posts them through the SynchronizationContext. SynchAttachDetach then runs on
 * that context's thread. On detach it copies the device's update fields into a ParameterPassClass
 * under a key from CreateKey. On attach it looks that key up, copies any saved fields onto the new
 * device object and sets FirstAttach, before calling the user callback. Saved entries are dropped
 * when a device invokes the clear callback that CreateNewHidDevice gives it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HIDInterface;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Holds one unit's update state. SynchAttachDetach fills it from a HidDeviceLogic at detach
    /// and copies it back onto the new device object at the next attach. Every field except the key
    /// can be changed after construction.
    /// </summary>
    public class ParameterPassClass
    {
        /// <summary>
        /// Key built by CreateKey. It is read-only and is matched by substring in ListParameter and
        /// RemoveParamFromList.
        /// </summary>
        private string _key;
        private string _updateDataFilename;
        private string _updateBundleFilename;
        private string _lastUpdateResultStr;
        private HidDeviceLogic.ModuleHardwareAddress _updateHardwareAddress;
        private HidDeviceLogic.UpdateResult _lastUpdateResult;
        private int _progressMin;
        private int _progressMax;
        private int _progress;
        private string _logFilename;
        private bool _updateStarted;
        /// <summary>
        /// The list reference is stored as it is passed in; this class makes no copy of it.
        /// </summary>
        private List<HidDeviceLogic.DeviceOverviewItem> _deviceOverviewItems;
        private bool _mainUpdateOnly;
        private bool _isWebUpdate;

        /// <summary>
        /// The parameter order differs from the field order. The bundle filename comes before the
        /// data filename, and hwAddress fills UpdateHardwareAddress, so callers must pass arguments
        /// in exactly this order.
        /// </summary>
        public ParameterPassClass (string key, string logFilename, string updateBundleFilename, string updateDataFilename, HidDeviceLogic.ModuleHardwareAddress hwAddress, HidDeviceLogic.UpdateResult lastUpdateResult, string lastUpdateResultStr,
            int progressMin, int progressMax, int progress, bool updateStarted, List<HidDeviceLogic.DeviceOverviewItem>modulesInstalled, bool mainUpdateOnly, bool isWebUpdate)
        {
            this._key = key;
            this._logFilename = logFilename;
            this._updateBundleFilename = updateBundleFilename;
            this._updateDataFilename = updateDataFilename;
            this._updateHardwareAddress = hwAddress;
            this._lastUpdateResultStr = lastUpdateResultStr;
            this._lastUpdateResult = lastUpdateResult;
            this._progressMin = progressMin;
            this._progressMax = progressMax;
            this._progress = progress;
            this._updateStarted = updateStarted;
            this._deviceOverviewItems = modulesInstalled;
            this._mainUpdateOnly = mainUpdateOnly;
            this._isWebUpdate = isWebUpdate;
        }
        public string Key { 
            get { return this._key; }
        }
        public string UpdateDataFilename 
        { 
            get { return this._updateDataFilename; }
            set { this._updateDataFilename = value; } 
        }
        public bool IsWebUpdate
        { get { return this._isWebUpdate; }
            set { this._isWebUpdate = value; }
        }

        public bool mainUpdateOnly
        { get { return this._mainUpdateOnly; }
            set { this._mainUpdateOnly = value; }
        }
        public List<HidDeviceLogic.DeviceOverviewItem> modulesInstalled
        {
            get { return this._deviceOverviewItems; }
            set { this._deviceOverviewItems = value; }
        }

        public string UpdateBundleFilename
        {
            get { return this._updateBundleFilename; }
            set { this._updateBundleFilename = value; }
        }
        public HidDeviceLogic.ModuleHardwareAddress UpdateHardwareAddress
        {
            get { return this._updateHardwareAddress; }
            set { this._updateHardwareAddress = value; }
        }
        public string LastUpdateResultStr
        {
            get { return this._lastUpdateResultStr; }
            set { this._lastUpdateResultStr = value; }
        }
        public HidDeviceLogic.UpdateResult LastUpdateResult
        {
            get { return this._lastUpdateResult; }
            set { this._lastUpdateResult = value; }
        }
        public int Progress
        {
            get { return this._progress; }
            set { this._progress = value; }
        }
        public int ProgressMin
        {
            get { return this._progressMin; }
            set { this._progressMin = value; }
        }
        public int ProgressMax
        {
            get { return this._progressMax; }
            set { this._progressMax = value; }
        }
        public string LogFilename
        {
            get { return this._logFilename; }
            set { this._logFilename = value; }
        }
        public bool UpdateStarted
        {
            get { return this._updateStarted; }
            set { this._updateStarted = value; }
        }
    }

    public class HidScanner : HidScannerLogic
    {
        /// <summary>
        /// May be null. In that case CallBackAttachDetach calls the user callback directly and
        /// skips the save and restore step.
        /// </summary>
        private SynchronizationContext _synchronizationContext;
        /// <summary>
        /// The same delegate is also handed to the base constructor. This class invokes it only
        /// after the saved state has been applied.
        /// </summary>
        private event attachDetachEvent _MainThreadCallbackAttachDetachEvent;
        /// <summary>
        /// Saved update states, one per unit key. AddParamToList removes a matching entry before
        /// adding, so a key is normally stored only once.
        /// </summary>
        private List<ParameterPassClass> _parameterPassList = new List<ParameterPassClass>();

        /// <summary>
        /// scanIntervalMillisecs defaults to 250 and is passed to the base scanner together with
        /// the filter list and the callback.
        /// </summary>
        public HidScanner(List<UsbScanFilter> scanList, attachDetachEvent attachDetachCallback, SynchronizationContext synchronizationContext, int scanIntervalMillisecs = 250) :
            base(scanList, attachDetachCallback, scanIntervalMillisecs)
        {
            this._synchronizationContext = synchronizationContext;
            this._MainThreadCallbackAttachDetachEvent += attachDetachCallback;
        }

        /// <summary>
        /// state is the AttachDetachInfo that CallBackAttachDetach posts. The user callback always
        /// runs last, so on attach it sees a device whose fields are already restored.
        /// </summary>
        private void SynchAttachDetach(object state)
        {
            HidDeviceLogic changedDevice = ((AttachDetachInfo)state).device;
            AttachDetachEnum attachDetach = ((AttachDetachInfo)state).attachDetached;
            string theKey = string.Empty;

            if (attachDetach == AttachDetachEnum.AD_DETACHED)
            {
                // Bootloader and application builds of one unit give the same key here. That lets
                // a unit that reconnects in the other mode find its own saved entry.
                theKey = CreateKey(changedDevice.VendorId, changedDevice.ProductId, changedDevice.SerialnumberString);
                // Snapshots the device that is going away. Any earlier entry for this key is
                // replaced.
                AddParamToList(theKey, changedDevice.LogFilename, changedDevice.BundleUpdateFilename, changedDevice.ModuleUpdateFilename, changedDevice.CurrentUpdateModule,
                    changedDevice.LastUpdateResult, changedDevice.LastUpdateResultStr, changedDevice.ProgressMin, changedDevice.ProgressMax, changedDevice.Progress, changedDevice.UpdateStarted, changedDevice.ModulesInstalled,
                    changedDevice.mainUpdateOnly, changedDevice.IsWebUpdate);
                // Writes the device's current Progress into the entry just created.
                UpdateProgressParam(theKey, changedDevice.Progress);
            }
            else
            {
                theKey = CreateKey(changedDevice.VendorId, changedDevice.ProductId, changedDevice.SerialnumberString);
                // Returns null if no stored key is contained in this key.
                ParameterPassClass storedParameters = ListParameter(theKey);
                if (storedParameters != null)
                {
                    // Restores each saved field onto the freshly created device object. Without
                    // this step, an update that was interrupted by a reconnect would start with
                    // default values.
                    changedDevice.BundleUpdateFilename = storedParameters.UpdateBundleFilename;
                    changedDevice.ModuleUpdateFilename = storedParameters.UpdateDataFilename;
                    changedDevice.CurrentUpdateModule = storedParameters.UpdateHardwareAddress;
                    changedDevice.LastUpdateResultStr = storedParameters.LastUpdateResultStr;
                    changedDevice.LastUpdateResult = storedParameters.LastUpdateResult;
                    changedDevice.ProgressMin = storedParameters.ProgressMin;
                    changedDevice.ProgressMax = storedParameters.ProgressMax;
                    changedDevice.Progress = storedParameters.Progress;
                    // ScannerLookupKey is set only when a saved entry is found.
                    // clearScannerDeviceParamsCallBack later uses it to find and delete that
                    // entry.
                    changedDevice.ScannerLookupKey = theKey;
                    changedDevice.LogFilename = storedParameters.LogFilename;
                    changedDevice.UpdateStarted = storedParameters.UpdateStarted;
                    changedDevice.ModulesInstalled = storedParameters.modulesInstalled;
                    changedDevice.mainUpdateOnly = storedParameters.mainUpdateOnly;
                    changedDevice.IsWebUpdate = storedParameters.IsWebUpdate;
                    // False tells the attach handler that this unit was seen before and that its
                    // fields, such as mainUpdateOnly, were restored.
                    changedDevice.FirstAttach = false;
                }
                else
                {
                    // No saved entry exists, so this key is new since the list was last emptied or
                    // since the program started.
                    changedDevice.FirstAttach = true; // first attach
                }
            }
            this._MainThreadCallbackAttachDetachEvent(changedDevice, attachDetach);
        }

        /// <summary>
        /// Builds "VVVV.PPPP.serial" with the character at index 4 removed. CreateNewHidDevice
        /// reads that character as the bootloader marker, so the bootloader and application of one
        /// unit get the same key. Example: vendor 0x0001, product 0x0002, serial "ABCDBEF" gives
        /// "0001.0002.ABCDEF". A serial shorter than 5 characters is used whole. Every device
        /// without a serial shares the one fixed key.
        /// </summary>
        private string CreateKey(ushort vendorId, ushort productId, string serialNumber)
        {
            if(serialNumber != null)
            {
                string truncatedSerial = (serialNumber.Length > 4) ? serialNumber.Substring(0, 4) + serialNumber.Substring(5) : serialNumber;
                return string.Format("{0:X4}.{1:X4}.{2}", vendorId, productId, truncatedSerial);
            }
            else
                return "0000.0000.H050000";

        }

        /// <summary>
        /// Registered on every device by CreateNewHidDevice. It removes the entry whose key is
        /// contained in the sender's ScannerLookupKey, and does nothing when the sender is not a
        /// HidDeviceLogic.
        /// </summary>
        private void clearScannerDeviceParamsCallBack(object sender)
        {
            if(sender is HidDeviceLogic)
            {
                HidDeviceLogic hidSender = (HidDeviceLogic)sender;
                RemoveParamFromList(hidSender.ScannerLookupKey);
            }
        }

        /// <summary>
        /// Chooses the device class from vendor and product ID. For known products, a 'B' at serial
        /// index 4 selects the bootloader class; any other serial, a shorter one or none, selects
        /// the main class. Unknown devices fall back to the generic HidDevice.
        /// </summary>
        protected override HidDeviceLogic CreateNewHidDevice(IntPtr deviceHandle, ushort vendorId, ushort productId, string serialNumber, string path, uint usbPacketLen)
        {
            //check if our interface returned something that was actually an interface
            HidDeviceLogic newHwDevice = null;
            // Only this vendor ID can get the product-specific classes. A device from any other
            // vendor becomes a generic HidDevice further down.
            if (vendorId == 0x345E)
            {
                switch (productId)
                {
                    case (ushort)HidDeviceLogic.USBProductIDs.PRODID_HPX:
                        // Check if in bootloader mode
                        if (serialNumber != null && serialNumber.Length > 4)
                        {
                            // The fifth serial character decides between bootloader and main
                            // class, the same character that CreateKey drops.
                            if (serialNumber.Substring(4, 1) == "B") // check bootloader
                                newHwDevice = new DiyPre_MainBootloader_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                            else if(serialNumber.StartsWith("0509"))
                                newHwDevice = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                            else
                                newHwDevice = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                        }
                        else
                            newHwDevice = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                        break;
                    case (ushort)HidDeviceLogic.USBProductIDs.PRODID_OEM:
                        if (serialNumber != null && serialNumber.Length > 4)
                        {
                            if (serialNumber.Substring(4, 1) == "B") // check bootloader
                                newHwDevice = new DiyPre_MainBootloader_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                            else
                                newHwDevice = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                        }
                        else
                            newHwDevice = new DiyPre_Main_HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);
                        break;
                    // A matching vendor with an unlisted product ID leaves newHwDevice null, so it
                    // falls through to the generic class.
                    default:
                        break;
                }
            }
            if (newHwDevice == null)
                newHwDevice = new HidDevice(deviceHandle, vendorId, productId, path, usbPacketLen);

            // Every created device, generic ones included, gets the callback that clears its saved
            // entry.
            newHwDevice.SetClearScannerParamsCallback(clearScannerDeviceParamsCallBack);
            
            return newHwDevice; 
        }

        /// <summary>
        /// Sets Progress on the matching entry. Returns false when ListParameter finds no entry.
        /// </summary>
        private bool UpdateProgressParam(string key, int progressValue)
        {
            ParameterPassClass tmpEntry = ListParameter(key);

            if (tmpEntry != null)
            {
                tmpEntry.Progress = progressValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replaces any entry that matches the key and then appends the new one. It always returns
        /// false.
        /// </summary>
        public bool AddParamToList(string key, string logFilename, string bundleFilename, string dataFilename, HidDeviceLogic.ModuleHardwareAddress hwAddress, HidDeviceLogic.UpdateResult lastUpdateResult, string lastUpdateResultStr,
            int progressMin, int progressMax, int progress, bool updateStarted, List<HidDeviceLogic.DeviceOverviewItem>installedModules, bool mainUpdateOnly, bool isWebUpdate)
        {
            RemoveParamFromList(key);
            _parameterPassList.Add(new ParameterPassClass(key, logFilename, bundleFilename, dataFilename, hwAddress, lastUpdateResult, lastUpdateResultStr,
                progressMin, progressMax, progress, updateStarted, installedModules, mainUpdateOnly, isWebUpdate));
            return false;
        }

        /// <summary>
        /// Returns the first entry whose key is a substring of the given key. For example, a stored
        /// "0001.0002.ABC" also matches a lookup of "0001.0002.ABCDEF".
        /// </summary>
        public ParameterPassClass ListParameter(string key) //searches for key and gets the parameter
        {
            foreach (ParameterPassClass entry in _parameterPassList)
            {
                if (key.Contains(entry.Key))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same substring match as ListParameter and removes only the first entry it
        /// finds.
        /// </summary>
        public bool RemoveParamFromList(string key) // finds the right entry and removes it, returns true if the entry is found
        {
            for (int i = 0; i < _parameterPassList.Count; i++)
            {
                if (key.Contains(_parameterPassList[i].Key))
                {
                    _parameterPassList.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Empties the whole list, so every unit's next attach counts as a first attach.
        /// </summary>
        public void RemoveAllParamsFromList()
        {
            while (_parameterPassList.Count > 0)
            {
                _parameterPassList.RemoveAt(0);
            }
        }

        /// <summary>
        /// Does nothing when no callback is registered. With a context, the event is queued and
        /// handled later by SynchAttachDetach. Without one, the callback runs at once on the
        /// calling thread and no state is saved or restored.
        /// </summary>
        protected override void CallBackAttachDetach(HidDeviceLogic device, AttachDetachEnum state)
        {
            if (this._MainThreadCallbackAttachDetachEvent != null)
            {
                if (this._synchronizationContext != null)
                {
                    //Context synchronization based upon the thread that we define the sync object, this is crucial to be sure we are in fact posting
                    //the to-overridden-implemented method in a defined receiver thread, in our case, derived implementation is on a subordinate thread
                    this._synchronizationContext.Post(SynchAttachDetach, new AttachDetachInfo(device, state));
                    return; //we now return with the aim to be back once the main thread is ready 
                }
                else
                    this._MainThreadCallbackAttachDetachEvent(device, state);

            }
        }
    }
}
