/*
 * Tracks attached HID devices by polling on a background thread. Each pass marks every listed
 * device, re-enumerates each vendor/product filter through HidApi, opens devices that are new or
 * were disconnected, and clears the mark on every device that is still present. Devices left
 * marked are reported as detached and then closed and removed. All access to the device list from
 * the scanner and from SendDisconnectToAllDevices and Close goes through _deviceListLock. Attach
 * and detach callbacks therefore run on the scanner thread while that lock is held.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using System.Globalization;
using DIYPre_ConfigTool;


namespace HIDInterface
{
    /// <summary>
    /// One vendor/product pair; every scan pass makes one enumeration call for each filter in the
    /// list.
    /// </summary>
    public class UsbScanFilter
    {
        ushort _vendorID;
        ushort _productID;
        public UsbScanFilter(ushort VendorID, ushort ProductID)
        {
            _vendorID = VendorID;
            _productID = ProductID;
        }
        public ushort VendorID
        {
            get { return _vendorID; }
        }
        public ushort ProductID
        {
            get { return _productID; }
        }
    }

    public class HidScannerLogic
    {
        #region Constants ...
        /// <summary>
        /// Passed as the packet length to every device the scanner creates, and used as the size of
        /// the disconnect buffers.
        /// </summary>
        public const UInt32 USBPACKETLEN = 65;
        #endregion

        #region Globals ...
        private List<UsbScanFilter> _scanList;

        private Thread _scannerThread;
        /// <summary>
        /// Read by the scanner thread at the top of each pass and written by StartAsyncScan,
        /// StopAsyncScan and the catch in ScanLoop, so volatile keeps each thread seeing the latest
        /// value.
        /// </summary>
        private volatile bool _asyncScanOn = false;
        // Held by a scan pass and by every walk of the device list from another thread.
        private readonly object _deviceListLock = new object();
        #endregion

        #region Properties ...
        /// <summary>
        /// Subscribed only in the constructor; it is raised from the scanner thread inside the list
        /// lock, so a handler that blocks or waits on another thread holding that lock stalls
        /// scanning.
        /// </summary>
        protected event attachDetachEvent _callbackAttachDetachEvent;
        public bool IsScanning
        {
            get { return _asyncScanOn; }
        }
        #endregion

        #region Constructor, Destructors ...
        private int _scanIntervalMillisecs = 250;
        private List<HidDeviceLogic> _hidDevices;
        /// <summary>
        /// The scan list reference is stored as given, and ScanLoop walks it on every pass.
        /// </summary>
        public HidScannerLogic(List<UsbScanFilter> scanList,
            attachDetachEvent attachDetachCallback,
            int scanIntervalMillisecs = 250)
        {
            _hidDevices = new List<HidDeviceLogic>();
            _scanList = scanList;
            _scanIntervalMillisecs = scanIntervalMillisecs;
            _callbackAttachDetachEvent += attachDetachCallback;
        }
        #endregion

        /// <summary>
        /// Because this runs under the list lock, it waits for any scan pass in progress and holds
        /// off the next one, with one 100-unit timeout per device, so N devices can block for up to
        /// N timeouts.
        /// </summary>
        public void SendDisconnectToAllDevices()
        {
            // The same buffers are reused for every device, so each reply overwrites inBuf; only
            // the sends matter here.
            byte[] outBuf = new byte[USBPACKETLEN];
            byte[] inBuf = new byte[USBPACKETLEN];
            outBuf[0] = 0;
            outBuf[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            outBuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_PC_APP_CLOSED;

            lock (_deviceListLock)
            {
                foreach(var device in _hidDevices)
                {
                    device.ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, 100);
                }
            }
        }

        /// <summary>
        /// Returns the live list itself, without taking the lock.
        /// </summary>
        public List<HidDeviceLogic> HidDevices
        {
            get
            {
                return _hidDevices;
            }
        }

        #region Static: ScanOnce
        /// <summary>
        /// Only the returned pointer value is compared, so freeing the enumeration first does not
        /// affect the result; it is true when at least one matching device was listed. No device is
        /// opened and the device list is not touched.
        /// </summary>
        public static bool ScanOnce(ushort vid, ushort pid)
        {
            IntPtr pUsblist = HidApi.hid_enumerate(vid, pid);
            HidApi.hid_free_enumeration(pUsblist);
            return pUsblist != IntPtr.Zero;
        }
        #endregion

        #region Scan/Open/Close/Write/Read ...

        /// <summary>
        /// A new Thread is a foreground thread by default, so it keeps the process alive until the
        /// scan flag is cleared.
        /// </summary>
        public void StartAsyncScan()
        {
            if (_asyncScanOn) return;

            _asyncScanOn = true;
            _scannerThread = new Thread(ScanLoop);
            _scannerThread.Name = "RenritroAsyncDeviceScanThread";
            _scannerThread.Start();
        }
        public void StopAsyncScan()
        {
            // Only clears the flag; the thread quits after its current pass and sleep, and this
            // call does not wait for it. A thread that a later StartAsyncScan has replaced quits
            // as well.
            _asyncScanOn = false;
        }

        // special wrappers to facility External Edit-form code which checks state of IsConnected
        public bool SendUsbCommand(HidDeviceLogic hidDevice, ref byte[] outBuf)
        {
            bool result = false;
            if((hidDevice != null) && hidDevice.IsConnected) result = hidDevice.SendUsbCommand(ref outBuf);
            return result;
        }

        public bool ReadAfterWriteUsbCommand(HidDeviceLogic hidDevice, ref byte[] outBuf, ref byte[] inBuf, int timeout)
        {
            bool result = false;
            if ((hidDevice != null) && hidDevice.IsConnected) result = hidDevice.ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, timeout);
            return result;
        }

        /// <summary>
        /// No detach callbacks are raised for the devices removed here.
        /// </summary>
        public void Close()
        {
            StopAsyncScan();
            // Removes from the front until the list is empty, closing each device before it leaves
            // the list. A scan pass still running finishes first.
            lock (_deviceListLock)
            {
                while (_hidDevices.Count > 0)
                {
                    _hidDevices[0].Close(); // request to close
                    _hidDevices.RemoveAt(0);
                }
            }
        }
        #endregion

        #region Job Thread ...
        /// <summary>
        /// These three list helpers take no lock themselves; they are called only from within a
        /// scan pass, which already holds _deviceListLock.
        /// </summary>
        private void AddToDeviceList(HidDeviceLogic device)
        {
            _hidDevices.Add(device);
        }
        /// <summary>
        /// Returns the first device whose key matches exactly, or null when none does.
        /// </summary>
        private HidDeviceLogic LookupDeviceInList(string uniquePathStr)
        {
            foreach (HidDeviceLogic device in _hidDevices)
                if (device.LookupPathStr.Equals(uniquePathStr))
                    return device;
            return null;
        }
        /// <summary>
        /// Closes the first matching device before removing it; returns false and changes nothing
        /// when no key matches.
        /// </summary>
        private bool DeleteDeviceFromList(string uniquePathStr)
        {
            for (int i = 0; i < _hidDevices.Count; i++)
            {
                if (_hidDevices[i].LookupPathStr.Equals(uniquePathStr))
                {
                    _hidDevices[i].Close();
                    _hidDevices.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overriding this lets a subclass return its own HidDeviceLogic subtype for each newly
        /// opened device.
        /// </summary>
        protected virtual HidDeviceLogic CreateNewHidDevice(IntPtr deviceHandle, UInt16 vendorId, UInt16 productId, String serialnumber, String path, UInt32 usbPacketLen)
        {
            return new HidDeviceLogic(deviceHandle, vendorId, productId, path, usbPacketLen);
        }

        // base class implementation is noop. call base class method at bottom of overridden method.
        protected virtual void CallBackAttachDetach(HidDeviceLogic device, AttachDetachEnum state)
        {
            // Raises the event only when a handler is attached.
            _callbackAttachDetachEvent?.Invoke(device, state);
        }

        // general case device enumeration
        private int EnumerateUsbDevices(ushort vendorId, ushort productId)
        {
            int result = 0;
            IntPtr pUsblist = HidApi.hid_enumerate(vendorId, productId);
            if (pUsblist != IntPtr.Zero)
            {
                IntPtr pCur = pUsblist;
                try
                {
                    string uniquePathStr = null;
                    string serialnumber = null;
                    HidDeviceLogic tempDevice = null;
                    while (pCur != IntPtr.Zero)
                    {
                        hid_device_info DevInfo = (hid_device_info)System.Runtime.InteropServices.Marshal.PtrToStructure(pCur, typeof(hid_device_info));

                        serialnumber = System.Runtime.InteropServices.Marshal.PtrToStringAuto(DevInfo.serial_number);
                        uniquePathStr = DevInfo.path + serialnumber;

                        tempDevice = LookupDeviceInList(uniquePathStr);
                        // Devices that are already listed and connected are not reopened; they
                        // only have their mark cleared below.
                        if ((tempDevice == null) || !tempDevice.IsConnected)
                        {
                            IntPtr pUsbDevice = HidApi.hid_open_path(DevInfo.path);
                            // If the open fails, an unknown device is not added. A listed but
                            // disconnected device stays in the list, has its mark cleared below,
                            // and is retried on the next pass rather than being swept as detached.
                            if (pUsbDevice != IntPtr.Zero)
                            {
                                if (tempDevice == null)
                                {
                                    tempDevice = CreateNewHidDevice(pUsbDevice, vendorId, productId, serialnumber, DevInfo.path, USBPACKETLEN);
                                    tempDevice.LookupPathStr = uniquePathStr;
                                    AddToDeviceList(tempDevice);
                                }
                                else tempDevice.SetDeviceHandle(pUsbDevice); // found but was disconnected

                                CallBackAttachDetach(tempDevice, AttachDetachEnum.AD_ATTACHED);
                            }
                        }
                        if (tempDevice != null)
                        {
                            tempDevice.MarkedForDisconnected = false;
                            result++; // signal program to stop scanning until we connect/disconnect a device
                        }
                        pCur = DevInfo.next;
                    }
                }
                finally
                {
                    // The enumeration is freed even when a callback or device creation throws.
                    HidApi.hid_free_enumeration(pUsblist);
                }
            }
            return result;
        }
        private void ScanLoop()
        {
            // The scanner thread runs under the invariant culture.
            CultureInfo ci = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            // The flag and thread identity are checked only between passes, so stopping takes
            // effect after at most one pass plus one sleep interval.
            while (_asyncScanOn && _scannerThread == Thread.CurrentThread)
            {
                Monitor.Enter(_deviceListLock);
                try
                {
                    // Mark phase: any device the enumeration below does not find keeps this mark
                    // and is swept afterwards.
                    foreach (HidDeviceLogic device in _hidDevices)
                        device.MarkedForDisconnected = true;

                    foreach (UsbScanFilter scanFilter in _scanList)
                        EnumerateUsbDevices(scanFilter.VendorID, scanFilter.ProductID);

                    // The search restarts after each removal. Example: with three devices of which
                    // two were unplugged, two rounds each report and remove one device, and the
                    // third round finds none and exits. The callback runs before the delete, so
                    // the handler sees the device still listed and not yet closed.
                    while (true)
                    {
                        HidDeviceLogic detachedDevice = null;
                        foreach (HidDeviceLogic device in _hidDevices)
                        {
                            if (device.MarkedForDisconnected)
                            {
                                detachedDevice = device;
                                break; // avoid modifying the container while iterating through it
                            }
                        }
                        if (detachedDevice == null)
                            break;
                        CallBackAttachDetach(detachedDevice, AttachDetachEnum.AD_DETACHED);
                        DeleteDeviceFromList(detachedDevice.LookupPathStr);
                    }
                }
                catch (Exception) { _asyncScanOn = false; }
                finally { Monitor.Exit(_deviceListLock); }
                // The sleep happens outside the lock so that other threads can take it between
                // passes.
                Thread.Sleep(_scanIntervalMillisecs);
            }
        }

        #endregion
    }
}
