using System;
using System.IO;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Byte codes sent as the first command byte to the preamp; values must match the device
    /// firmware exactly, so never renumber them.
    /// </summary>
    public enum DIYUSBCommands
    {
        USBCOM_USB_INVALID          = 0x00,
        USBCOM_USB_QUERY            = 0x01,
        USBCOM_USB_READ_SYSTEMMETRICS = 0x05,
        USBCOM_USB_HW_INIT          = 0x06,
        USBCOM_READEXTMEM           = 0x07,
        USBCOM_ReadCloneInfo        = 0x08,
        USBCOM_USB_INIT             = 0x0A,
        USBCOM_REQ_BUS              = 0x0B,
        USBCOM_REL_BUS              = 0x0C,
        USBCOM_HWA_FRONTBOARD_CONFIGDATA = 0x1E,
        USBCOM_HWA_MAINBOARD        = 0x1F,
        USBCOM_HWA_DIGINBOARD_CONFIGDATA = 0x20,
        USBCOM_HWA_PHONOBOARD_CONFIGDATA = 0x21,
        USBCOM_VERSIONINFO          = 0x28,
        USBCOM_SERIALNUMBER         = 0x29,
        USBCOM_CALIBRATIONFACTORS   = 0x2A,
        USBCOM_TEST_GAIN_SWITCH     = 0x2B,
        USBCOM_FW_UPDATE            = 0x40,
        USBCOM_CRC_CHECK            = 0x41,
        USBCOM_WRITEEXTMEM          = 0x5A,
        USBCOM_WriteCloneInfo       = 0x5B,
        USBCOM_TEST                 = 0x63,

        // Names under which the HID layer sends the commands above, then the logo, update-log and config commands
        USBCOM_CONF_QUERYBOARDDATA  = USBCOM_USB_QUERY,
        USBCOM_CONF_UPDATE_DATA     = USBCOM_FW_UPDATE,
        OEMUSBCOM_CONFIG            = USBCOM_SERIALNUMBER,
        USBCOM_VOLUME_CALIBRATION   = USBCOM_CALIBRATIONFACTORS,
        USBCOM_VOLUME_GAINSHIFT     = USBCOM_TEST_GAIN_SWITCH,
        USBCOM_READLOGO             = 0x09,
        OEMUSBCOM_UPDATELOG         = 0x2C,
        USBCOM_CONFIG_DATA          = 0x30,
        USBCOM_WRITELOGO            = 0x5C
    }

    /// <summary>
    /// Sub-command values mirror USBCOM_USB_QUERY (0x01) and USBCOM_USB_READ_SYSTEMMETRICS (0x05).
    /// </summary>
    public enum DIYConfigToolSubCommands
    {
        CTSC_QUERY                        = 0x01,
        CTSC_ReadSystemMetrics            = 0x05
    }

    /// <summary>
    /// Sub-commands carried with USBCOM_USB_QUERY; answer sizes below must match what the reader
    /// expects.
    /// </summary>
    public enum DIYUSBQUERYSubCommands
    {
        USBQRYSUBCMD_GET_INFO             = 0x01,  // Format: READ Command, Size of Answer: 8 Bytes, contains information about the Querying Device
        USBQRYSUBCMD_PC_APP_CLOSED        = 0x02,  // Format: READ Command, sent by the PC APp when it is closed. First Byte is 0
        USBQRYSUBCMD_MAKE_MAIN_BUSMASTER  = 0x03,  // Format: READ Command, Size of Answer: none! No Acking to this Command.
        USBQRYSUBCMD_GET_CONTROL_RECORD   = 0x04,  // Format: READ Command, Size of Answer: 20 Bytes
        USBQRYSUBCMD_GET_MODULE_STATUS    = 0x05,
        USBQRYSUBCMD_START_APPLICATION    = 0x62,  // Format: READ Command, Size of Answers: None
        USBQRYSUBCMD_START_BOOTLOADER     = 0x63   // Format: READ Command, Size of Answer: None
    }

    /// <summary>
    /// Result of fetching a remote file; RR_OK is 0, so a default-initialized value reads as
    /// success.
    /// </summary>
    public enum RemoteResult
    {
        RR_OK             = 0,
        RR_FILE_NOT_FOUND = 1,
        RR_FILE_INVALID   = 2,
        RR_GENERAL_ERROR  = 3
    }

    /// <summary>
    /// Pairs a fetched stream with its result code; data is only meaningful when remoteResult is
    /// RR_OK.
    /// </summary>
    public struct remoteData
    {
        public Stream data;
        public RemoteResult remoteResult;
    };

    /// <summary>
    /// One line of the OEM customer list (OEMConfig.dat): the customer id and the URL of its
    /// bundle.
    /// </summary>
    public class oemConfigRecord
    {
        public string oemId;
        public string bundleUrl;

        public oemConfigRecord(string oemId, string bundleUrl)
        {
            this.oemId = oemId;
            this.bundleUrl = bundleUrl;
        }
    };

    /// <summary>
    /// Vertical positions used to lay out the form's group boxes.
    /// </summary>
    internal struct ScreenLayout
    {
        public int screenHeight;
        public int topgbAmplifierConfiguration;

        public int topgbSerialNumber;

        public int topgbUpdate;
    };
}
