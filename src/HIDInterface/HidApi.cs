/*
 * Binds the native hidapi library so the device layer can list, open, read, write and close HID
 * devices. The usual order is hid_init, then hid_enumerate to find paths, hid_open_path to get a
 * handle, hid_write and hid_read_timeout on that handle, hid_close, and hid_exit at shutdown. The
 * public wrappers take uint lengths and widen them to UIntPtr, so one signature fits size_t on
 * both 32- and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HIDInterface
{
    /// <summary>
    /// P/Invoke declarations of the hidapi C library, only the functions this program calls.
    /// Strings use CharSet.Auto, as HidScannerLogic reads hid_device_info.serial_number with
    /// Marshal.PtrToStringAuto.
    /// </summary>
    public static class HidApi
    {
        /// <summary>
        /// DllImport looks up this bare name, so on Windows the library file is hidapi.dll beside
        /// the program or on the search path.
        /// </summary>
        private const string HIDAPI_DLL = "hidapi";

        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_init();

        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_exit();

        /// <summary>
        /// Vendor and product 0 match any device. The result is the head of a linked list of
        /// hid_device_info, or IntPtr.Zero when nothing matches, and it must go back through
        /// hid_free_enumeration once its fields are copied.
        /// </summary>
        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr hid_enumerate(ushort vendor_id, ushort product_id);

        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hid_free_enumeration(IntPtr devs);

        /// <summary>
        /// The path is a narrow char string in C, hence Ansi here rather than Auto; IntPtr.Zero
        /// means the open failed.
        /// </summary>
        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr hid_open_path(string path);

        [DllImport(HIDAPI_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hid_close(IntPtr device);

        // The length parameters are size_t in C. The callers pass uint, which these wrappers widen.
        [DllImport(HIDAPI_DLL, EntryPoint = "hid_write", CallingConvention = CallingConvention.Cdecl)]
        private static extern int native_hid_write(IntPtr device, byte[] data, UIntPtr length);

        /// <summary>
        /// [Out] makes the marshaller copy what the library wrote back into the managed array.
        /// </summary>
        [DllImport(HIDAPI_DLL, EntryPoint = "hid_read_timeout", CallingConvention = CallingConvention.Cdecl)]
        private static extern int native_hid_read_timeout(IntPtr device, [Out] byte[] data, UIntPtr length, int milliseconds);

        /// <summary>
        /// maxlen counts wide characters, so the StringBuilder needs at least that capacity; the
        /// call returns 0 on success and -1 on error.
        /// </summary>
        [DllImport(HIDAPI_DLL, EntryPoint = "hid_get_manufacturer_string", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int native_hid_get_manufacturer_string(IntPtr device, StringBuilder str, UIntPtr maxlen);

        [DllImport(HIDAPI_DLL, EntryPoint = "hid_get_product_string", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int native_hid_get_product_string(IntPtr device, StringBuilder str, UIntPtr maxlen);

        [DllImport(HIDAPI_DLL, EntryPoint = "hid_get_serial_number_string", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int native_hid_get_serial_number_string(IntPtr device, StringBuilder str, UIntPtr maxlen);

        /// <summary>
        /// The first byte of data is the report ID and counts in length; the result is the number
        /// of bytes written, or -1.
        /// </summary>
        public static int hid_write(IntPtr device, byte[] data, uint length)
        {
            return native_hid_write(device, data, (UIntPtr)length);
        }

        /// <summary>
        /// Returns the bytes read, 0 when the timeout passes with no report, or -1 on error.
        /// </summary>
        public static int hid_read_timeout(IntPtr device, byte[] data, uint length, int milliseconds)
        {
            return native_hid_read_timeout(device, data, (UIntPtr)length, milliseconds);
        }

        public static int hid_get_manufacturer_string(IntPtr device, StringBuilder str, uint maxlen)
        {
            return native_hid_get_manufacturer_string(device, str, (UIntPtr)maxlen);
        }

        public static int hid_get_product_string(IntPtr device, StringBuilder str, uint maxlen)
        {
            return native_hid_get_product_string(device, str, (UIntPtr)maxlen);
        }

        public static int hid_get_serial_number_string(IntPtr device, StringBuilder str, uint maxlen)
        {
            return native_hid_get_serial_number_string(device, str, (UIntPtr)maxlen);
        }
    }
}
