/*
 * Declares a managed copy of a native HID device-enumeration record, read through interop, plus
 * the attach and detach kinds, the event signature that reports them, and a holder that pairs a
 * device with its kind.
 */
using System;
using System.Runtime.InteropServices;

namespace HIDInterface
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order so they match the native record;
    /// reordering or adding a field would misread every field after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct hid_device_info {
        [MarshalAs(UnmanagedType.LPStr)]
        public string path;
        public ushort vendor_id;
        public ushort product_id;
        public IntPtr serial_number;
        public ushort release_number;
        public IntPtr manufacturer_string;
        public IntPtr product_string;
        public ushort usage_page;
        public ushort usage;
        public int interface_number;
        public IntPtr next;
    };

    public enum AttachDetachEnum
    {
        /// <summary>
        /// Zero is the enum's default, so an unset field reads as unknown rather than attached or
        /// detached.
        /// </summary>
        AD_UNKNOWN = 0,
        AD_ATTACHED = 1,
        AD_DETACHED = 2
    };

    // defines the method signature of the OnAttachDetach event
    public delegate void attachDetachEvent(HidDeviceLogic device, AttachDetachEnum attachDetached);

    /// <summary>
    /// The attach or detach that HidScanner posts to the UI thread.
    /// </summary>
    public class AttachDetachInfo
    {
        public HidDeviceLogic device;
        public AttachDetachEnum attachDetached;

        public AttachDetachInfo(HidDeviceLogic device, AttachDetachEnum attachDetached)
        {
            this.device = device;
            this.attachDetached = attachDetached;
        }
    };
}
