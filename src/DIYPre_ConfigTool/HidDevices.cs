using HIDInterface;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Buffer sizes and command codes of the HID layer; like DIYUSBCommands, the codes must match
    /// the device firmware.
    /// </summary>
    public static class HidDevices
    {
        /// <summary>
        /// One 64-byte report plus its leading report ID byte: what hid_write sends and what the
        /// read thread fills.
        /// </summary>
        public const int USB_2_ARM_BUFFER_LENGTH = 65;
        public const int ARM_2_USB_BUFFER_LENGTH = 65;

        /// <summary>
        /// Order codes in byte 2 of USBCOM_CONFIG_DATA, USBCOM_VOLUME_CALIBRATION and
        /// USBCOM_VOLUME_GAINSHIFT (byte 4 when sent to a module).
        /// </summary>
        public enum RECOrderCommands
        {
            ROC_CONFIG_HPX_RESET_TO_BOOTLOADER      = 0x01,
            ROC_CONFIG_HPX_SET_BUSMASTER            = 0x02,
            ROC_CONFIG_VOLUME_CALIBRATION_READ      = 0x10,
            ROC_CONFIG_VOLUME_CALIBRATION_LEFT      = 0x11,
            ROC_CONFIG_VOLUME_CALIBRATION_RIGHT     = 0x12,
            ROC_CONFIG_VOLUME_GAINSHIFT_VALUES      = 0x20,
            ROC_CONFIG_VOLUME_GAINSHIFT_SWITCH_VALUE = 0x21
        }

        /// <summary>
        /// Order codes in byte 2 of OEMUSBCOM_CONFIG and OEMUSBCOM_UPDATELOG.
        /// </summary>
        public enum OEMRECOrderCommands
        {
            ROC_CONFIG_READ_SERIAL_NUMBER   = 0x01,
            ROC_CONFIG_WRITE_SERIAL_NUMBER  = 0x02,
            ROC_CONFIG_READ_LOG_RECORDS     = 0x03,
            ROC_CONFIG_WRITE_LOG_RECORD     = 0x04
        }

        /// <summary>
        /// Bus master request and release, the same codes as USBCOM_REQ_BUS and USBCOM_REL_BUS.
        /// </summary>
        public enum OEMUSBCommands
        {
            OEMUSBCOM_SET_BUSMASTER     = DIYUSBCommands.USBCOM_REQ_BUS,
            OEMUSBCOM_RELEASE_BUSMASTER = DIYUSBCommands.USBCOM_REL_BUS
        }

        /// <summary>
        /// Module commands in byte 3 of a front config data request.
        /// </summary>
        public enum MCCFrontConfigCommands
        {
            MCC_PREAMP_EFFICIENCYDATA   = DIYUSBCommands.USBCOM_USB_READ_SYSTEMMETRICS
        }

        /// <summary>
        /// The module that an update takes after this one: MAIN, FRONT, DIGIN, PHONO, EQ, then
        /// HW_ADDRESS_INVALID, which stays INVALID.
        /// </summary>
        public static HidDeviceLogic.ModuleHardwareAddress Next(this HidDeviceLogic.ModuleHardwareAddress module)
        {
            switch (module)
            {
                case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN:
                    return HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT;
                case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT:
                    return HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN;
                case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                    return HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO;
                case HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO:
                    return HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ;
                default:
                    return HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID;
            }
        }
    }
}
