/*
 * Wraps a HID device that runs the main application. CreateEditForm builds an EditDIYPREAMPForm
 * and registers DiyPre_Main_DataReceived, which forwards each received buffer to the form's
 * ShowReceivedData while EditForm is set. InitUsb and SetPCAppPresent each build a query packet,
 * send it without waiting, and echo it to the form through WriteUSBOutMessage.
 */
using System;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
    public class DiyPre_Main_HidDevice : HIDInterface.HidDevice
    {
        public DiyPre_Main_HidDevice(IntPtr deviceHandle, ushort aVendorId, ushort aProductId, string path, uint usbPacketLen)
            :base(deviceHandle, aVendorId, aProductId, path, usbPacketLen)
        {

        }

        public override System.Windows.Forms.Form CreateEditForm()
        {
            EditDIYPREAMPForm editForm = new EditDIYPREAMPForm(this);

            SetReceiveEventProperty(DiyPre_Main_DataReceived);
            return editForm;
        }
        public void DiyPre_Main_DataReceived(object sender, byte[] data)
        {
            if (EditForm != null)
            {
                (EditForm as EditDIYPREAMPForm).ShowReceivedData(sender, data);
            }        
        }

        /// <summary>
        /// Unlike DiyPre_Main_DataReceived, this method and SetPCAppPresent dereference EditForm
        /// without a null check, so it must already hold an EditDIYPREAMPForm when they are called.
        /// </summary>
        public void InitUsb()
        {
            byte[] pData = new byte[usbPacketLength];
            pData[0] = 0x00;
            pData[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            pData[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            pData[3] = 0x01;
            SendUsbCommand(ref pData);

            (EditForm as EditDIYPREAMPForm).WriteUSBOutMessage(ref pData);
        }

        /* Command 0x03: inform the device that the PC application is present */
        public void SetPCAppPresent()
        {
            byte[] pData = new byte[usbPacketLength];
            pData[0] = 0x00;
            pData[1] = (byte)DIYUSBCommands.USBCOM_USB_QUERY;
            pData[2] = 0x03;
            (EditForm as EditDIYPREAMPForm).StartTimer();
            SendUsbCommand(ref pData);
            (EditForm as EditDIYPREAMPForm).WriteUSBOutMessage(ref pData);
        }
    }
}
