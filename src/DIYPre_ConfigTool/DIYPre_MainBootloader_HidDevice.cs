/*
 * Wraps a HID device that is in bootloader mode. CreateEditForm builds the bootloader edit form,
 * registers DiyPre_Main_DataReceived as the receive handler and passes the form the
 * BundleUpdateFilename. InitUsb sends a get-info query without waiting for a reply. Warmstart
 * sends a start-application query, then waits for a reply and reads its status byte.
 */
using System;
using HIDInterface;
using System.Text;

namespace DIYPre_ConfigTool
{
    public class DiyPre_MainBootloader_HidDevice : HIDInterface.HidDevice
    {
        public DiyPre_MainBootloader_HidDevice(IntPtr deviceHandle, ushort aVendorId, ushort aProductId, string path, uint usbPacketLen)
            :base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {

        }

        public override System.Windows.Forms.Form CreateEditForm()
        {

            EditDIYPREAMPMainBootloader editForm = new EditDIYPREAMPMainBootloader(this);
            SetReceiveEventProperty(DiyPre_Main_DataReceived);
            editForm.SetFilename(this.BundleUpdateFilename);
            return editForm;
        }
        /// <summary>
        /// Formats the first usbPacketLength bytes as space-separated decimals into a local
        /// builder, so data must hold at least that many bytes or the indexing throws.
        /// </summary>
        public void DiyPre_Main_DataReceived(object sender, byte[] data)
        {
            StringBuilder stringBuilder = new StringBuilder(320);
            for (int n = 0; n < usbPacketLength; ++n)
            { 
                stringBuilder.Append(string.Format("{0:D} ", data[n]));
            }
        }

        public void InitUsb()
        {
            byte[] pData = new byte[usbPacketLength];
            // Byte 0 is left at zero, byte 1 is the query command, byte 2 its sub-command, and
            // byte 3 an argument byte.
            pData[0] = 0x00;
            pData[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            pData[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            pData[3] = 0x01;
            SendUsbCommand(ref pData);
        }
        /*Warm start
         *--Send a buffer to warm restart the bootloader to the main app.
         * returns true when the bootloader acknowledges the command.
         */
        public bool Warmstart()
        {
            bool result = false;
            byte[] pData = new byte[usbPacketLength];
            byte[] inBuffer = new byte[usbPacketLength];
            //clear buffer
            Array.Clear(pData, 0, pData.Length);
            pData[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            pData[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_START_APPLICATION;

            // The reply is examined only when the read-after-write call reports success; a zero in
            // inBuffer[1] counts as success, and any other value, or a failed exchange, gives
            // false.
            if (ReadAfterWriteUsbCommand(ref pData, ref inBuffer, UPDATE_RECORD_ROOM_SIZE))
            {
                if (inBuffer[1] == 0)
                    result = true;
            }
            return result;
        }
    }
}
