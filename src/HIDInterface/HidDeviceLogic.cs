/*
 * Drives one USB HID connection to a device made of several addressable modules (main, front,
 * digin, phono, EQ). It sends fixed-size command reports and receives replies through a background
 * read thread. On that exchange it builds module queries, firmware updates from Intel-hex bundle
 * files, and reads and writes of calibration, serial-number and update-log data. A thread started
 * by the constructor polls the device: a reply that arrives while ReadAfterWriteUsbCommand is
 * waiting reaches it through a shared buffer and two semaphores, and every other reply goes to the
 * registered response callback. A bundle update runs DetermineUpdateStep, first with initUpdate
 * set so it totals the progress range, then once per module, followed by BundleUpdate, which puts
 * the chosen module in its bootloader, programs and verifies its hex lines through SendFile and
 * has it sign the result. Step outcomes collect in the shared LastUpdateResult fields and, when
 * StartUpdateLog succeeded, in a text log.
 */
using DIYPre_ConfigTool;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static DIYPre_ConfigTool.HidDevices;

namespace HIDInterface
{
    /// <summary>
    /// One instance per opened HID device. It owns the device handle and the read thread from
    /// construction until the read loop ends, and between calls it keeps the last module overview,
    /// the version data and the update-progress state.
    /// </summary>
    public class HidDeviceLogic
    {
        #region Structure and Enumerator declarations

        /// <summary>
        /// One row of the module overview built by GetDeviceOverview: which module address was
        /// probed, whether it answered in application or bootloader mode, and, for the main row,
        /// the versions the caller passed in.
        /// </summary>
        public struct DeviceOverviewItem
        {
            /// <summary>
            /// The module slot this row describes; ModuleInPreAmp matches rows on this field.
            /// </summary>
            public ModuleHardwareAddress    hardwareAddress;
            /// <summary>
            /// RM_UNKNOWN marks a module that the status byte did not flag as present;
            /// ModuleInPreAmp treats such rows as absent.
            /// </summary>
            public RunMode                  activeFirmware;
            /// <summary>
            /// For the main row this comes from the caller's argument; CreateDeviceOverviewItem
            /// leaves 0 in every other row.
            /// </summary>
            public float                    hardwareVersion;
            /// <summary>
            /// Same rule as hardwareVersion: GetDeviceOverview sets a nonzero value in the main row
            /// alone.
            /// </summary>
            public float                    softwareVersion;
            /// <summary>
            /// Taken from bit 0x02 of the module's status byte when the module is flagged present,
            /// otherwise false.
            /// </summary>
            public bool                     BTpresent;

            /// <summary>
            /// Plain field-by-field copy, with no check on the address or the versions.
            /// </summary>
            public DeviceOverviewItem( ModuleHardwareAddress hardwareAddress, RunMode activeFirmware, float hardwareVersion, float softwareVersion, bool BTpresent)
            {
              this.hardwareAddress = hardwareAddress;
              this.activeFirmware = activeFirmware;
              this.hardwareVersion = hardwareVersion;
              this.softwareVersion = softwareVersion;
              this.BTpresent = BTpresent;
            }
        } 

        /// <summary>
        /// Program-type codes carried in the data byte of a 0x81 hex record. The upper nibble
        /// equals the module's hardware address (0x20 front, 0x30 digin) and the lower nibble picks
        /// a target within that module, which is why SendFile compares the two hex digits after
        /// ":01000081" with the current module.
        /// </summary>
        private enum IntelHexPGMType
        {
            PGM_NONE = 0x00,
            PGM_MAIN_PIC = 0x10,
            PGM_FRONT_PIC = 0x20,
            PGM_FRONT_I2C_MEMORY = 0x21,
            PGM_FRONT_SPI_MEMORY = 0x22,
            PGM_DIGIN_PIC = 0x30,
            PGM_DIGIN_I2C_MEMORY = 0x31,
            PGM_DIGIN_SPI_MEMORY = 0x32,
            PGM_PHONO_PIC = 0x40,
            PGM_EQ_PIC = 0x50,
        }

        /// <summary>
        /// Values of the type field of a hex line. 0x00 to 0x05 are the standard Intel-hex record
        /// types; 0x80 and 0x81 are the extra types used for the info header and for program-mode
        /// lines.
        /// </summary>
        private enum IntelHexRecordType
        {
            INTEL_HEX_INFO_TYPE = 0x80,
            INTEL_HEX_PGMMODE_TYPE = 0x81,

            INTEL_HEX_DATA_RECORD = 0x00,
            INTEL_HEX_ENDOFFILE_RECORD = 0x01,
            INTEL_HEX_EXTENDED_SEGMENTADDRESS_RECORD = 0x02,
            INTEL_HEX_START_SEGMENTADDRESS_RECORD = 0x03,
            INTEL_HEX_EXTENDED_LINEARADDRESS_RECORD = 0x04,
            INTEL_HEX_START_LINEARADDRESS_RECORD = 0x05,
        }

        /// <summary>
        /// Bus addresses of the modules. They rise from main to EQ, and DetermineUpdateStep relies
        /// on that order when it compares CurrentUpdateModule with &lt;=. Shifted right by four
        /// bits, an address also indexes bin2hex for the SPI info header.
        /// </summary>
        public enum ModuleHardwareAddress
        {
            HW_ADDRESS_INVALID = 0x00,
            HW_ADDRESS_MAIN = 0x10,
            HW_ADDRESS_FRONT = 0x20,
            HW_ADDRESS_DIGIN = 0x30,
            HW_ADDRESS_PHONO = 0x40,
            HW_ADDRESS_EQ = 0x50,
            HW_ADDRESS_HTS = 0x90,
        }

        /// <summary>
        /// Compared with the USB product id in IsOEMDevice; PRODID_OEM is the only value tested in
        /// this class.
        /// </summary>
        public enum USBProductIDs
        {
            PRODID_HPX = 2000,
            PRODID_OEM = 2002,
        }

        /// <summary>
        /// The ASCII ACK and NAK control codes. Modules other than main answer update, sign and
        /// display commands with one of them in reply byte 1, and after a NAK the signed result
        /// code sits in byte 2.
        /// </summary>
        public enum MessageAckNak
        {
            MSG_ACK = 0x06,
            MSG_NAK = 0x15,
        }

        /// <summary>
        /// Decoded from bit 0 of a module status byte by CreateDeviceOverviewItem: a clear bit
        /// means application and a set bit means bootloader. RM_UNKNOWN is used when the module is
        /// not flagged present.
        /// </summary>
        public enum RunMode
        {
            RM_UNKNOWN = 0,
            RM_APPLICATION = 1,
            RM_BOOTLOADER = 2,
        }

        /// <summary>
        /// Result codes that the firmware sends as one signed byte. Callers cast the reply byte
        /// through sbyte, so 0xF6 becomes -10, CCMD_HEX_REC_CRC_ERROR. Failures are negative, while
        /// CCMD_OK and the end-of-file code are not, which is what SendFile tests with
        /// (int)_updateResult &gt;= 0.
        /// </summary>
        public enum UpdateResult
        {
            CCMD_WRONG_FILE_TYPE = -103,
            CCMD_FILE_NOT_EXIST = -102,
            CCMD_NOTHING_TO_DO = -101,
            CCMD_USER_CANCELLED = -100,
            CCMD_HEX_REC_VERIFY_ERROR = -99,
            CCMD_HEX_REC_DEVID_ERROR = -98,
            CCMD_MODULE_SETUP_FAILURE = -53,
            CCMD_CONFIGTOOLCMD_ERROR = -52,
            CCMD_SWADDRESS_ERROR = -51,
            CCMD_MESSAGE_ERROR = -50,
            CCMD_SIGN_APPLICATION_ERROR = -22,
            CCMD_NO_APPLICATION = -21,
            CCMD_COMMAND_ERROR = -20,
            CCMD_HEX_REC_CRC_ERROR = -10,
            CCMD_HEX_REC_DECODE_ERROR = -9,
            CCMD_HEX_REC_PGM_ERROR = -5,
            CCMD_HEX_REC_UNKNOW_TYPE = -1,
            CCMD_OK = 0,
            CCMD_HEX_REC_END_OF_FILE_FOUND = 1,
        }

        /// <summary>
        /// Sub-command byte of a USBCOM_CONF_UPDATE_DATA command. PrepareUpdate sends
        /// USC_InitUpdate, SendUpdateBinaryLine sends StartPgm or StartVerify depending on program
        /// mode, ShowFrontInfo sends ShowUpdateItem and SignApplication sends USC_SignApplication.
        /// </summary>
        public enum UpdateSubCommand
        {
            USC_InitUpdate = 0,
            USC_StartPgm = 1,
            USC_StartVerify = 2,
            USC_HourGlassOnOff = 3,
            USC_ShowUpdateItem = 4,
            USC_SignApplication = 5,
        }

        public enum ModuleBootloaderCommands
        {
            BC_USBCOM_USB_QUERY = 0x01,
            BC_Firm_Update = 0x40,
        }

        /// <summary>
        /// ShowFrontInfo packs these into bits 2 and 3 of its display flags byte, so AL_CENTER (2)
        /// becomes 0x08 and AL_RIGHT (1) becomes 0x04.
        /// </summary>
        public enum LabelAlignment
        {
            AL_LEFT = 0,
            AL_RIGHT = 1,
            AL_CENTER = 2
        }

        /// <summary>
        /// Values of GetModuleStatus: I2C_NO_ERROR (0) is a module that is present and runs its
        /// application.
        /// </summary>
        public static class BusSlaveErrorCode
        {
            public const int I2C_NO_ERROR = 0;
        }
        #endregion

        #region Member variable declarations

        /// <summary>
        /// Used as a reply timeout of 500 milliseconds for update-record exchanges, ShowFrontInfo
        /// and WriteCalibration, not as a size.
        /// </summary>
        public const int UPDATE_RECORD_ROOM_SIZE = 500;

        /// <summary>
        /// await this semaphore as an indication for the availability of new data (read asynchronously)
        /// </summary>
        private SemaphoreSlim _dataPacketReceived = new SemaphoreSlim(0, 1);

        /// <summary>
        /// usb read wait time in msec.
        /// </summary>
        private const int READ_TIMEOUT_MSECS = 50;

        /// <summary>
        /// Set when an SendUsbCommand expects data from the tool
        /// </summary>
        private SemaphoreSlim _dataPacketTransmit = new SemaphoreSlim(0, 1);

        private Thread _readThread;
        private IntPtr _deviceHandle;
        /// <summary>
        /// Serialises hid_write calls with the read thread's close of a lost handle, so a write
        /// cannot run on a handle that is being closed.
        /// </summary>
        private object sendUsbLock = new object();
        /// <summary>
        /// Loop condition of the read thread. Clearing it ends the loop after the current pass, and
        /// the thread then closes the handle through CleanUpObject.
        /// </summary>
        private bool _asyncReadOn;
        /// <summary>
        /// Length of one output report. Every write sends this many bytes, with byte 0 left at 0x00
        /// in each command built here, and the read thread accepts a report only when exactly one
        /// byte fewer arrives.
        /// </summary>
        private readonly uint _usbPacketLen;
        /// <summary>
        /// Cleared by the read thread when a read fails. SendUsbCommand and
        /// ReadAfterWriteUsbCommand refuse to send while it is false.
        /// </summary>
        private bool _deviceConnected;
        /// <summary>
        /// True only for the span of one ReadAfterWriteUsbCommand call. While it is set, the read
        /// thread routes the next full report to _readAfterWriteDataBuf instead of the callback.
        /// </summary>
        private bool _busyReadAfterWrite;
        /// <summary>
        /// Set by the read thread together with the buffer and checked after the wait, so a
        /// timed-out wait can be told apart from a delivered reply.
        /// </summary>
        private bool _readAfterWriteDataAvailable;
        /// <summary>
        /// Replaced by a fresh copy of each captured report, so an array already handed to a caller
        /// is not overwritten by a later reply.
        /// </summary>
        private byte[] _readAfterWriteDataBuf;
        /// <summary>
        /// Starts true; only the FirstAttach property reads or changes it.
        /// </summary>
        private bool _firstAttach = true;
        private string _manufacturerStr;
        private string _productStr;
        private string _serialNumberStr;
        /// <summary>
        /// Exposed through SerialNumberLastAttachedStr; nothing in this class writes it except that
        /// setter.
        /// </summary>
        private string _serialNumberLastAttachedStr;
        private readonly string _usbPath;
        /// <summary>
        /// Kept for callers; this class only stores it through MarkedForDisconnected.
        /// </summary>
        private bool _markForDisconnected;
        private string _lookupPathStr;
        /// <summary>
        /// Folder that StartUpdateLog combines with _bundleUpdateFilename to place the log file.
        /// </summary>
        private string _bundleFilePath;
        private bool _isWebUpdate;
        /// <summary>
        /// When true, DetermineUpdateStep neither counts nor selects any module except main, and a
        /// bundle without a main section fails the update.
        /// </summary>
        private bool _mainUpdateOnly;
        /// <summary>
        /// Path of the bundle description file. DetermineUpdateStep stores it when called with
        /// initUpdate, and BundleUpdate passes it back for every later step.
        /// </summary>
        private string _bundleUpdateFilename;
        /// <summary>
        /// Full path of the hex file for the module chosen by the last DetermineUpdateStep;
        /// BundleUpdate loads the lines from it.
        /// </summary>
        private string _moduleUpdateFilename;
        /// <summary>
        /// -1 until UpdateUpdateVersionInfo copies the offered version. A -1 never compares greater
        /// than a bundle byte, so before that copy CheckUpdateNecessary reports no update.
        /// </summary>
        private int _newMajorVersion = -1;
        private int _newMinorVersion = -1;
        private int _newBuildVersion = -1;
        private ushort _vendorId;
        private ushort _productId;
        /// <summary>
        /// Progress range and position passed to the updateProgress callback. DetermineUpdateStep
        /// sets them in init mode, and SendFile raises the value by one for each line the module
        /// accepts.
        /// </summary>
        private int _ProgressMin;
        private int _progressValue;
        private int _ProgressMax;
        /// <summary>
        /// Line counts for the digin step, filled by DetermineUpdateStep when it selects the digin;
        /// the worked example is at that assignment.
        /// </summary>
        private int _DIGIN_UC_HEX_LINES;
        private int _DIGIN_SPI_HEX_LINES;
        private int _DIGIN_SPI_STARTLINE;
        private int _DIGIN_TOTAL_HEX_LINES;
        /// <summary>
        /// The module an update step targets. SendFile reads it, BundleUpdate passes it to
        /// StartBootloader and SignApplication, and DetermineUpdateStep moves it to the module it
        /// selects.
        /// </summary>
        private ModuleHardwareAddress _currentUpdateModule;
        /// <summary>
        /// Module chosen by the current DetermineUpdateStep; HW_ADDRESS_INVALID means no further
        /// module qualifies.
        /// </summary>
        private ModuleHardwareAddress _ProgressModule;
        /// <summary>
        /// Lookup from an index to a signed value: index 0 gives -7000, index 5 gives -6000 and
        /// index 6 gives -5900. Steps are 200 at the low end, then 100, then 50 from -5150 up to
        /// 900, and 100 again up to the last entry, 1300.
        /// </summary>
        public int[] indexToVolIndBArray = new int[]
        {
          -7000,
          -6800,
          -6600,
          -6400,
          -6200,
          -6000,
          -5900,
          -5800,
          -5700,
          -5600,
          -5500,
          -5400,
          -5300,
          -5200,
          -5150,
          -5100,
          -5050,
          -5000,
          -4950,
          -4900,
          -4850,
          -4800,
          -4750,
          -4700,
          -4650,
          -4600,
          -4550,
          -4500,
          -4450,
          -4400,
          -4350,
          -4300,
          -4250,
          -4200,
          -4150,
          -4100,
          -4050,
          -4000,
          -3950,
          -3900,
          -3850,
          -3800,
          -3750,
          -3700,
          -3650,
          -3600,
          -3550,
          -3500,
          -3450,
          -3400,
          -3350,
          -3300,
          -3250,
          -3200,
          -3150,
          -3100,
          -3050,
          -3000,
          -2950,
          -2900,
          -2850,
          -2800,
          -2750,
          -2700,
          -2650,
          -2600,
          -2550,
          -2500,
          -2450,
          -2400,
          -2350,
          -2300,
          -2250,
          -2200,
          -2150,
          -2100,
          -2050,
          -2000,
          -1950,
          -1900,
          -1850,
          -1800,
          -1750,
          -1700,
          -1650,
          -1600,
          -1550,
          -1500,
          -1450,
          -1400,
          -1350,
          -1300,
          -1250,
          -1200,
          -1150,
          -1100,
          -1050,
          -1000,
          -950,
          -900,
          -850,
          -800,
          -750,
          -700,
          -650,
          -600,
          -550,
          -500,
          -450,
          -400,
          -350,
          -300,
          -250,
          -200,
          -150,
          -100,
          -50,
          0,
          50,
          100,
          150,
          200,
          250,
          300,
          350,
          400,
          450,
          500,
          550,
          600,
          650,
          700,
          750,
          800,
          850,
          900,
          1000,
          1100,
          1200,
          1300
        };
        private string _scannerLookupKey;
        private string _logFilename;
        private string _idSerialNumber;
        /// <summary>
        /// Maps 0 to 15 to an upper-case hex digit. The SPI upload methods turn a module address
        /// into one character by indexing with address &gt;&gt; 4, so 0x20 gives '2' and 0x30 gives
        /// '3'.
        /// </summary>
        private char[] bin2hex = new char[]
        {
          '0',
          '1',
          '2',
          '3',
          '4',
          '5',
          '6',
          '7',
          '8',
          '9',
          'A',
          'B',
          'C',
          'D',
          'E',
          'F'
        };
        /// <summary>
        /// The constructor sets -1 to mean unknown. RetrieveBoardStatus overwrites it from the BCD
        /// byte of each info reply, and createSectionName formats it into the bundle section names.
        /// </summary>
        private float _hardwareVersion;
        /// <summary>
        /// Set to -1 by the constructor; after that only SetUpdateInfo changes it.
        /// </summary>
        private float _firmwareVersion;
        /// <summary>
        /// Bundle version bytes, refreshed by RetrieveBoardStatus from reply bytes 58 to 60 (build,
        /// minor, major) or set by SetUpdateInfo; CheckUpdateNecessary compares them with the
        /// offered version.
        /// </summary>
        private byte _bundleBuild;
        private byte _bundleMinor;
        private byte _bundleMajor;
        private bool _btModuleInstalled;
        /// <summary>
        /// Per-module bootloader flags kept for callers; this class only stores them through the
        /// matching properties.
        /// </summary>
        private bool _mainBootloaderActive;
        private bool _frontBootloaderActive;
        private bool _diginBootloaderActive;
        private bool _phonoBootloaderActive;
        private bool _eqBootloaderActive;
        /// <summary>
        /// Read by StartBootloader as part of its reset condition; callers set it through
        /// UpdateStarted.
        /// </summary>
        private bool _updateStarted;
        /// <summary>
        /// Null until GetDeviceOverview first runs; ModuleListCount and ModuleInPreAmp treat null
        /// as an empty list.
        /// </summary>
        private List<DeviceOverviewItem> _deviceModulesList;
        /// <summary>
        /// Human-readable outcome of the last failing or finished update operation, paired with
        /// _updateResult. SendFile prefixes it with the step description before logging it.
        /// </summary>
        protected string _updateResultStr;
        protected UpdateResult _updateResult;
        // an object of the clear device parameter callback function must be passed to the device object
        public delegate void clearScannerDeviceParamsCallBack(object sender);
        /// <summary>
        /// Multicast delegate invoked by RemoveCacheData; SetClearScannerParamsCallback adds a
        /// given handler at most once.
        /// </summary>
        private clearScannerDeviceParamsCallBack _clrScannerParam;

        // progress callback used while sending update files
        public delegate bool updateProgress(int minValue, int maxValue, int progressValue, ModuleHardwareAddress currentModule, double moduleProgress);

        #endregion

        #region Send/receive functions and (private) support functions

        // an object of the response received eventhandler delegate must be added to the device object
        public delegate void responseReceivedEvent(HidDeviceLogic device, byte[] dataReceived);
        /// <summary>
        /// Receives each full report the read thread gets while no ReadAfterWriteUsbCommand is
        /// waiting for it.
        /// </summary>
        private event responseReceivedEvent _callbackResponseReceivedLogic;

        /// <summary>
        /// The handle is recorded before the read thread starts, so the first loop pass already
        /// sees a connected device. usbPacketLen sizes the capture buffer here and every write
        /// later.
        /// </summary>
        public HidDeviceLogic(IntPtr deviceHandle, UInt16 aVendorId, UInt16 aProductId, string path, UInt32 usbPacketLen)
        {
            _usbPacketLen = usbPacketLen;
            _asyncReadOn = false;
            // Initial capture buffer; the read thread replaces the array with a new copy for each
            // captured reply.
            _readAfterWriteDataBuf = new byte[usbPacketLen];
            _usbPath = path;
            _callbackResponseReceivedLogic = null;
            _markForDisconnected = false;
            _bundleUpdateFilename = null;
            _vendorId = aVendorId;
            _productId = aProductId;
            _updateStarted = false;
            _scannerLookupKey = "";
            _hardwareVersion = -1f;
            _firmwareVersion = -1f;
            _btModuleInstalled = false;
            _mainBootloaderActive = false;
            _frontBootloaderActive = false;
            _diginBootloaderActive = false;
            _phonoBootloaderActive = false;
            _eqBootloaderActive = false;
            SetDeviceHandle(deviceHandle);                  // setup device info
            StartAsyncRead();                               // create a thread to receive async data
        }

        // after returning from Close(), the calling application must release the HidDevice object
        public virtual void Close()
        {
            // The release command goes out before the loop is told to stop, because
            // ReadAfterWriteUsbCommand gets its reply only through the running read thread.
            ReleaseMainBusController();
            StopAsyncRead();
        }

        public virtual void SetReceiveEventProperty(responseReceivedEvent receiverCallback)
        {
            // Removing first keeps the same handler from being registered twice when this is
            // called again with it.
            _callbackResponseReceivedLogic -= receiverCallback;
            _callbackResponseReceivedLogic += receiverCallback;
        }

        public virtual void SetClearScannerParamsCallback(clearScannerDeviceParamsCallBack clrScannerParam)
        {
            // Same remove-then-add pattern as SetReceiveEventProperty, so repeated calls leave one
            // registration.
            _clrScannerParam -= clrScannerParam;
            _clrScannerParam += clrScannerParam;
        }

        /// <summary>
        /// Exposes the list object itself, so a caller's changes are seen by ModuleInPreAmp;
        /// setting null makes ModuleListCount return 0.
        /// </summary>
        public List<DeviceOverviewItem> ModulesInstalled
        {
            get { return _deviceModulesList; }
            set { _deviceModulesList = value; }
        }

        /// <summary>
        /// Set by callers; StartBootloader reads it in its reset condition.
        /// </summary>
        public bool UpdateStarted
        {
            get { return _updateStarted; }
            set { _updateStarted = value; }
        }

        /// <summary>
        /// The three bundle bytes come from the last RetrieveBoardStatus reply or from
        /// SetUpdateInfo, whichever ran last.
        /// </summary>
        public byte BundleBuild
        {
            get
            {
                return _bundleBuild;
            }
        }

        public byte BundleMinor
        {
            get
            {
                return _bundleMinor;
            }
        }

        public byte BundleMajor
        {
            get
            {
                return _bundleMajor;
            }
        }

        /// <summary>
        /// Changed through this setter or SetUpdateInfo; GetDeviceOverview records Bluetooth per
        /// row and does not touch this field.
        /// </summary>
        public bool BTModuleInstalled
        {
            get
            {
                return _btModuleInstalled;
            }
            set
            {
                _btModuleInstalled = value;
            }
        }

        public bool MainBootloaderActive
        {
            get
            {
                return _mainBootloaderActive;
            }
            set
            {
                _mainBootloaderActive = value;
            }
        }

        public bool FrontBootloaderActive
        {
            get
            {
                return _frontBootloaderActive;
            }
            set
            {
                _frontBootloaderActive = value;
            }
        }

        public bool DiginBootloaderActive
        {
            get
            {
                return _diginBootloaderActive;
            }
            set
            {
                _diginBootloaderActive = value;
            }
        }

        public bool PhonoBootloaderActive
        {
            get
            {
                return _phonoBootloaderActive;
            }
            set
            {
                _phonoBootloaderActive = value;
            }
        }

        public bool EqualizerBootloaderActive
        {
            get
            {
                return _eqBootloaderActive;
            }
            set
            {
                _eqBootloaderActive = value;
            }
        }

        public bool MarkedForDisconnected
        {
            get
            {
                return _markForDisconnected;
            }
            set
            {
                _markForDisconnected = value;
            }
        }

        /// <summary>
        /// Filled by SetDeviceHandle from the USB string descriptors; null until such a query
        /// succeeds.
        /// </summary>
        public string ManufacturerString
        {
            get { return _manufacturerStr; }
        }

        public string ProductString
        {
            get { return _productStr; }
        }
        public string SerialnumberString
        {
            get { return _serialNumberStr; }
        }

        public string SerialNumberLastAttachedStr
        {
            get { return _serialNumberLastAttachedStr; }
            set { _serialNumberLastAttachedStr = value; }
        }

        public ushort VendorId
        {
            get { return _vendorId; }
        }

        public ushort ProductId
        {
            get { return _productId; }
        }

        /// <summary>
        /// The serial read over the command channel by ReadSerialNumberStr, as opposed to
        /// SerialnumberString, which comes from the USB descriptor.
        /// </summary>
        public string IDSerialNumber
        {
            get { return _idSerialNumber; }
        }

        /// <summary>
        /// -1 until a board query or SetUpdateInfo stores a value.
        /// </summary>
        public float HardwareVersion
        {
            get { return _hardwareVersion; }
        }

        public float FirmwareVersion
        {
            get { return _firmwareVersion; }
        }

        public bool IsBootloader
        {
            get
            {
                // True when the descriptor serial has at least five characters and the fifth is
                // "B": "1234B" qualifies, while "1234A", a shorter string or null do not.
                return (_serialNumberStr != null) && (_serialNumberStr.Length >=5) && _serialNumberStr.Substring(4, 1) == "B";
            }
        }

        /// <summary>
        /// Does nothing here; a subclass may override it.
        /// </summary>
        public virtual void UpdateFormButtons()
        {
        }
        /// <summary>
        /// True when the product id given at construction is PRODID_OEM.
        /// </summary>
        public bool IsOEMDevice
        {
            get { return _productId == (ushort)USBProductIDs.PRODID_OEM; }
        }

        public int ModuleListCount
        {
            get
            {
                // A list that was never created counts as empty.
                if (_deviceModulesList == null)
                {
                  return 0;
                }
                else
                  return _deviceModulesList.Count;
            }
        }
        public string ScannerLookupKey
        {
            get { return _scannerLookupKey; }
            set { _scannerLookupKey = value; }
        }

        /// <summary>
        /// Written by SendFile, DetermineUpdateStep, SignApplication and the bus-controller methods
        /// whenever they record an outcome.
        /// </summary>
        public UpdateResult LastUpdateResult
        {
            get { return _updateResult; }
            set { _updateResult = value; }
        }

        public string LastUpdateResultStr
        {
            get { return _updateResultStr; }
            set { _updateResultStr = value; }
        }

        /// <summary>
        /// DetermineUpdateStep moves this from module to module, and SendFile and BundleUpdate act
        /// on whatever it holds.
        /// </summary>
        public ModuleHardwareAddress CurrentUpdateModule
        {
          get { return _currentUpdateModule; }
          set { _currentUpdateModule = value; }
        }

        /// <summary>
        /// StartUpdateLog sets it; an empty or null name makes AddToLog write nothing.
        /// </summary>
        public string LogFilename
        {
            get { return _logFilename; }
            set { _logFilename = value; }
        }

        public string ModuleUpdateFilename
        {
            get { return _moduleUpdateFilename; }
            set { _moduleUpdateFilename = value; }
        }

        public int ProgressMin
        {
            get { return _ProgressMin; }
            set { _ProgressMin = value; }
        }

        public int ProgressMax
        {
            get { return _ProgressMax; }
            set { _ProgressMax = value; }
        }

        /// <summary>
        /// Raised by SendFile for each accepted line, across all modules and both passes, against
        /// ProgressMax.
        /// </summary>
        public int Progress
        {
            get { return _progressValue; }
            set { _progressValue = value; }
        }

        /// <summary>
        /// True when the overview has a row for this address in application or bootloader mode;
        /// false for a null list, no matching row, or a row in RM_UNKNOWN.
        /// </summary>
        public bool ModuleInPreAmp(ModuleHardwareAddress module)
        {
            if (_deviceModulesList != null)
            {
                // loop through
                foreach(DeviceOverviewItem doi in _deviceModulesList)
                {
                    if (doi.hardwareAddress == module && doi.activeFirmware != RunMode.RM_UNKNOWN)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public void RemoveCacheData()
        {
            // Invoked only when at least one handler has been registered.
            if (_clrScannerParam != null)
            {
                _clrScannerParam(this);                 // clear also the concentrator scanner params list
            }
            // With the bundle name emptied, a later BundleUpdate finds no bundle file until
            // DetermineUpdateStep runs again with initUpdate.
            _bundleUpdateFilename = "";    // clear bundle filenames
            _moduleUpdateFilename = "";
            _currentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;
        }

        /// <summary>
        /// Stores versions the caller obtained elsewhere; the three bundle bytes become the
        /// baseline that CheckUpdateNecessary compares against.
        /// </summary>
        public void SetUpdateInfo(float aHardwareVersion, float aFirmwareVersion, byte moduleBuild, byte moduleMinor, byte moduleMajor, bool btModuleInstalled)
        {
            _firmwareVersion = aFirmwareVersion;
            _hardwareVersion = aHardwareVersion;
            _bundleBuild = moduleBuild;
            _bundleMinor = moduleMinor;
            _bundleMajor = moduleMajor;
            _btModuleInstalled = btModuleInstalled;
        }

        public void UpdateUpdateVersionInfo()
        {
            // Copies the offered version and the bundle location from the application's main
            // controller; CheckUpdateNecessary and StartUpdateLog use these values.
            _newMajorVersion = DIYPre_ConfigTool.Program.mainController.NewMajorVersion;
            _newMinorVersion = DIYPre_ConfigTool.Program.mainController.NewMinorVersion;
            _newBuildVersion = DIYPre_ConfigTool.Program.mainController.NewBuildVersion;
            _bundleFilePath = DIYPre_ConfigTool.Program.mainController.BundleFilePath;
            _bundleUpdateFilename = DIYPre_ConfigTool.Program.mainController.UpdateInfoFilename;
            // Counted as a web update whenever the main controller has no forced bundle file.
            _isWebUpdate = (DIYPre_ConfigTool.Program.mainController.ForcedBundleUpdateFile == null);
        }

        public bool IsWebUpdate
        {
            get { return _isWebUpdate; }
            set { _isWebUpdate = value; }
        }

        public string BundleFilePath
        {
            get { return _bundleFilePath; }
            set { _bundleFilePath = value; }
        }

        public bool mainUpdateOnly
        {
            get { return _mainUpdateOnly; }
            set { _mainUpdateOnly = value; }
        }

        public bool FirstAttach
        {
            get { return _firstAttach; }
            set { _firstAttach = value; }
        }

        public string BundleUpdateFilename
        {
            get { return _bundleUpdateFilename; }
            set { _bundleUpdateFilename = value; }
        }

        public int NewMajorVersion
        {
            get { return _newMajorVersion; }
        }
        public int NewMinorVersion
        {
            get { return _newMinorVersion; }
        }
        public int NewBuildVersion
        {
            get { return _newBuildVersion; }
        }
        public string LookupPathStr
        {
            get
            {
                if (_lookupPathStr != null)
                {
                    return _lookupPathStr;
                }
                else
                {
                    return "";
                }
            }
            set { _lookupPathStr = value; }
        }

        /// <summary>
        /// The hidapi path given at construction; it cannot change afterwards.
        /// </summary>
        public string Path
        {
            get { return _usbPath; }
        }

        /// <summary>
        /// Compares major, then minor, then build, each part only when the higher parts are equal.
        /// Example: offered 2.1.0 against bundle 2.0.9 gives "minor "; offered 1.9.9 against 2.0.0
        /// gives false, because the major part is lower and the lower parts are not reached. The
        /// out text keeps a trailing space for use inside a message.
        /// </summary>
        public bool CheckUpdateNecessary(out string whatUpdateVersion)
        {
            if (_newMajorVersion > _bundleMajor)
            {
                whatUpdateVersion = "major ";
                return true;
            }
            if (_newMajorVersion == _bundleMajor && _newMinorVersion > _bundleMinor)
            {
                whatUpdateVersion = "minor ";
                return true;
            }
            if (_newMajorVersion == _bundleMajor && _newMinorVersion == _bundleMinor && _newBuildVersion > _bundleBuild)
            {
                whatUpdateVersion = "build ";
                return true;
            }
            whatUpdateVersion = "";
            return false;
        }

        /// <summary>
        /// Trailing whitespace is trimmed first, and nothing is added when the path already ends in
        /// either separator. Otherwise a path that already contains the alternate separator gets
        /// that one, so "C:/data" becomes "C:/data/", while "C:\data " becomes "C:\data\" where the
        /// primary separator is a backslash.
        /// </summary>
        public static string IncludeTrailingPathDelimiter(string path)
        {
            string PathDelim = "" + System.IO.Path.DirectorySeparatorChar;
            string AltPathDelim = "" + System.IO.Path.AltDirectorySeparatorChar;
            // we might have spaces at the end.
            path = path.TrimEnd();
            if (path.EndsWith(PathDelim) || path.EndsWith(AltPathDelim))
            {
                return path;
            }
            if (path.Contains(AltPathDelim))
            {
                return path + AltPathDelim;
            }
            else
            {
                return path + PathDelim;
            }
        }

        /// <summary>
        /// Short upper-case names for update messages; HW_ADDRESS_HTS and any other address give an
        /// empty string.
        /// </summary>
        public string ModuleAddressToStr(ModuleHardwareAddress hwAddress)
        {
            switch (hwAddress)
            {
                case ModuleHardwareAddress.HW_ADDRESS_MAIN:
                    return "MAIN";
                case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                    return "FRONT";
                case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                    return "DIGIN";
                case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                    return "PHONO";
                case ModuleHardwareAddress.HW_ADDRESS_EQ:
                    return "EQ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reads the firmware's 32-bit timestamp as seconds after the fixed UTC reference that
        /// SecondsSince also uses; 3600 gives one hour after that reference.
        /// </summary>
        public static DateTime ConvertFromHpxTimestamp(UInt32 nrOfSeconds)
        {
            DateTime result = new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return result.AddSeconds(nrOfSeconds);
        }

        /// <summary>
        /// Inverse of ConvertFromHpxTimestamp. The difference to the same reference is floored to
        /// whole seconds, so 90.9 seconds after it gives 90.
        /// </summary>
        public static UInt32 SecondsSince(DateTime date)
        {
            DateTime reference_date = new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            return (UInt32)Math.Floor((date - reference_date).TotalSeconds);
        }

        /// <summary>
        /// Version and result of one update as stored in a firmware log record; each part is a
        /// single byte.
        /// </summary>
        public class UpdateVersion
        {
            public UpdateResult updateResult;
            public byte build;
            public byte minor;
            public byte major;

            public UpdateVersion()
            {
                build = 0;
                minor = 0;
                major = 0;
                updateResult = UpdateResult.CCMD_OK;
            }
        }

        /// <summary>
        /// One update-log entry as exchanged by ReadUpdateLogRecords and WriteUpdateLogRecord: a
        /// version triple with its result, plus a timestamp in the device's seconds format.
        /// </summary>
        public class UpdateLogRecord
        {
            public UpdateVersion versionBCD;
            public UInt32 secondsSince2022;

            public UpdateLogRecord()
            {
                versionBCD = new UpdateVersion();
                secondsSince2022 = 0;
            }

            public DateTime GetDateTime() 
            { 
              return ConvertFromHpxTimestamp(secondsSince2022);
            }

            public void SetRecordTime( DateTime newTime)
            {
              secondsSince2022 = SecondsSince(newTime);
            }
        }

        /// <summary>
        /// Marks the object connected when the handle is nonzero, then asks hidapi for the
        /// manufacturer, product and serial strings, up to 255 characters each. A string is
        /// replaced only when its call returns 0, so a failing call keeps the previous value, and a
        /// zero handle leaves all three untouched.
        /// </summary>
        public void SetDeviceHandle(IntPtr deviceHandle)
        {
            // mark device connected state
            if (_deviceHandle != deviceHandle)
            {
                _deviceHandle = deviceHandle;
            }
            _deviceConnected = (deviceHandle != IntPtr.Zero);

            if (_deviceConnected)
            {
                // One buffer serves all three queries; each value is copied out with ToString
                // before the next call overwrites the buffer.
                StringBuilder buffer = new StringBuilder(255);
                if (HidApi.hid_get_manufacturer_string(_deviceHandle, buffer, 255) == 0)
                {
                    _manufacturerStr = buffer.ToString();
                }
                if (HidApi.hid_get_product_string(_deviceHandle, buffer, 255) == 0)
                {
                    _productStr = buffer.ToString();
                }
                if (HidApi.hid_get_serial_number_string(_deviceHandle, buffer, 255) == 0)
                {
                    _serialNumberStr = buffer.ToString();
                }
                buffer.Clear();
            }
        }

        /// <summary>
        /// Does nothing while the loop already runs. The thread name carries the handle value so
        /// that threads of several devices can be told apart.
        /// </summary>
        private void StartAsyncRead()
        {
            if (_asyncReadOn)
            {
                return;
            }
            // create asynch thread to handle async reads.
            _asyncReadOn = true; 
            _readThread = new Thread(ReadAsyncUsbCommand);
            _readThread.Name = "HpxAsyncReadThread" + _deviceHandle.ToString();
            _readThread.Start();
        }

        /// <summary>
        /// The loop sees the cleared flag on its next pass and the thread closes the handle on its
        /// way out, so this method returns before the close happens.
        /// </summary>
        private void StopAsyncRead()
        {
            // signalling async scanning thread to stop
            _asyncReadOn = false;
        }

        /// <summary>
        /// Forwards the report to the registered handlers with this instance as sender; with no
        /// handler the report is dropped.
        /// </summary>
        protected virtual void CallbackDataAvailable(HidDeviceLogic device, byte[] dataReceived)
        {
            if (_callbackResponseReceivedLogic != null)
                _callbackResponseReceivedLogic(this, dataReceived);
        }
        /// <summary>
        /// Body of the read thread. Each pass waits up to 50 ms on _dataPacketTransmit, cut short
        /// when ReadAfterWriteUsbCommand releases it, then polls for one report with a 1 ms
        /// timeout. A report of exactly _usbPacketLen - 1 bytes goes to a busy
        /// ReadAfterWriteUsbCommand that has not yet been given data, or else to the callback; a
        /// zero or shorter read is ignored. While disconnected, each pass just sleeps 50 ms.
        /// </summary>
        private void ReadAsyncUsbCommand()
        {
            // One array is reused for every read. Handlers that get it through the callback see it
            // overwritten by the next report, while the read-after-write path takes a copy.
            byte[] _inbuf = new byte[_usbPacketLen];
            // stop scanning when asked. 
            while (_asyncReadOn)
            {
                if (_deviceHandle != IntPtr.Zero && _deviceConnected)
                {
                    // only one response at a time!
                    _dataPacketTransmit.WaitAsync(READ_TIMEOUT_MSECS).Wait();
                    // then check for new response data of the hid usb device
                    int readBytes = HidApi.hid_read_timeout(_deviceHandle, _inbuf, (_usbPacketLen-1), 1);
                    // check result
                    if (readBytes == (_usbPacketLen - 1)) // we have a response of predefined type
                    {
                        // data returned
                        if (_busyReadAfterWrite && (_dataPacketReceived.CurrentCount == 0))  // make sure the response is returned to read after write offcourse, but only if it has not been popped by the read after write function
                        {
                            // The copy and the flag are stored before the semaphore is released,
                            // so the woken waiter finds the data in place.
                            _readAfterWriteDataBuf = _inbuf.ToArray();
                            _readAfterWriteDataAvailable = true;
                            _dataPacketReceived.Release();  // to indicate that new data has arrived
                        }
                        else
                        {
                            // call back that we have data (if callback event method has been set, or not... otherwise we are lost if we do not expect this)
                            CallbackDataAvailable(this, _inbuf);
                        }
                    }
                    // check if we lost the device handle to the device
                    else if (readBytes < 0)
                    {
                        // A negative hid_read_timeout result is taken as loss of the device. Its
                        // handle is closed, under the send lock so no write uses it meanwhile. From
                        // then on IsConnected is false and the loop only sleeps until _asyncReadOn
                        // is cleared.
                        lock (sendUsbLock)
                        {
                            _deviceConnected = false;
                            HidApi.hid_close(_deviceHandle);
                            _deviceHandle = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    // retry after a short while
                    Thread.Sleep(READ_TIMEOUT_MSECS);
                }
            }
            // Reached only after StopAsyncRead clears the flag; the handle is closed here, on the
            // read thread, so no read is running when it goes.
            CleanUpObject();
        }

        /// <summary>
        /// Virtual so that a subclass can add its own cleanup; here it only closes the hidapi
        /// handle.
        /// </summary>
        public virtual void CleanUpObject()
        {
            HidApi.hid_close(_deviceHandle);
        }

        /// <summary>
        /// Needs both a nonzero handle and the connected flag; after a lost device the read thread
        /// clears both.
        /// </summary>
        public bool IsConnected
        {
            get { return _deviceHandle != IntPtr.Zero && _deviceConnected; }
        }

        /// <summary>
        /// Writes one full report of _usbPacketLen bytes from outBuf, which must be at least that
        /// long. The result is true only when hidapi reports that many bytes written; while the
        /// device is marked disconnected nothing is sent and false is returned.
        /// </summary>
        public bool SendUsbCommand(ref byte[] outBuf)
        {
            bool retval = false;
            lock (sendUsbLock)
            {
                if (_deviceConnected)
                {
                    retval = (HidApi.hid_write(_deviceHandle, outBuf, _usbPacketLen) == _usbPacketLen);
                }
            }
            return retval;
        }

        /// <summary>
        /// Picks the command byte that routes a message through the main controller to the front,
        /// phono or digin; any other address yields USBCOM_USB_INVALID. Callers put the module's
        /// own command from byte 3 on.
        /// </summary>
        private DIYUSBCommands deviceAddressToConfigData(ModuleHardwareAddress deviceAddress)
        {
            switch (deviceAddress)
            {
                case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                    return DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;

                case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                    return DIYUSBCommands.USBCOM_HWA_PHONOBOARD_CONFIGDATA;

                case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                    return DIYUSBCommands.USBCOM_HWA_DIGINBOARD_CONFIGDATA;

                default:  // should not come here, just a dummy default
                    return DIYUSBCommands.USBCOM_USB_INVALID;
            }
        }

        /// <summary>
        /// Sends outBuf and waits up to timeout milliseconds for the read thread to deliver the
        /// next full report. On success inBuf is replaced by a reference to the captured copy
        /// rather than filled in place, and true is returned. False means the device was
        /// disconnected, the write failed or nothing arrived in time, and inBuf is then left as
        /// passed. A reply that arrives after the timeout goes to the response callback instead.
        /// </summary>
        public bool ReadAfterWriteUsbCommand(ref byte[] outBuf, ref byte[] inBuf, int timeout)
        {
            bool retval = false;
            if (_deviceConnected)
            {
                // Resetting the flag before the write keeps data from an earlier call from
                // counting as this call's answer.
                _readAfterWriteDataAvailable = false;
                _busyReadAfterWrite = true;
                if (SendUsbCommand(ref outBuf))
                {
                    // Wakes the read thread so it reads right after the write instead of at the
                    // end of its 50 ms wait. A wake-up it has not taken yet, because it read the
                    // last reply on its own poll, still stands and is not given twice.
                    if (_dataPacketTransmit.CurrentCount == 0) _dataPacketTransmit.Release();
                    _dataPacketReceived.WaitAsync(timeout).Wait(); //  20200910 [Issue] sequential message does not complete correctly - In this case, a due time (of 1 ms) cannot elapse and the task is not terminated. 
                    // This is the point that the responsethread released the semaphore, which means we are waiting, before the read is done by the service!!! (so there WILL be BUSY response later)
                    // The problem is solved by setting this action to be transmitted first, before the read-after write flag is activated.... and data WILL be returned into the _inbuf now for sure
                    if (_readAfterWriteDataAvailable)                           // check if there's any result
                    {
                        inBuf = _readAfterWriteDataBuf;
                        retval = true;
                    }
                }
                // Once the busy flag is cleared, later reports, including a late reply to this
                // command, go back to the callback.
                _busyReadAfterWrite = false;
            }
            return retval;
        }

        /// <summary>
        /// Short texts for messages and the log. CCMD_SIGN_APPLICATION_ERROR shares "Programming
        /// error" with CCMD_HEX_REC_PGM_ERROR, and codes without a case, such as
        /// CCMD_MODULE_SETUP_FAILURE, give an empty string.
        /// </summary>
        public string UpdateResultToStr(UpdateResult anUpdateResult)
        {
            switch (anUpdateResult)
            {
                case UpdateResult.CCMD_CONFIGTOOLCMD_ERROR:
                    return "Update command error";
                case UpdateResult.CCMD_NOTHING_TO_DO:
                    return "No update needed";
                case UpdateResult.CCMD_FILE_NOT_EXIST:
                    return "File did not exist";
                case UpdateResult.CCMD_WRONG_FILE_TYPE:
                    return "Wrong file content found";
                case UpdateResult.CCMD_NO_APPLICATION:
                    return "No application found";                             // Somehow unexpected. Returned after verify of main bootloader
                case UpdateResult.CCMD_USER_CANCELLED:
                    return "User cancelled";
                case UpdateResult.CCMD_COMMAND_ERROR:
                    return "Command error";
                case UpdateResult.CCMD_MESSAGE_ERROR:
                    return "Syntax error";
                case UpdateResult.CCMD_SWADDRESS_ERROR:
                    return "Invalid register";
                case UpdateResult.CCMD_HEX_REC_CRC_ERROR:
                    return "CRC error detected";
                case UpdateResult.CCMD_HEX_REC_DECODE_ERROR:
                    return "Decoding error";
                case UpdateResult.CCMD_HEX_REC_VERIFY_ERROR:
                    return "Verify error";
                case UpdateResult.CCMD_HEX_REC_PGM_ERROR:
                    return "Programming error";
                case UpdateResult.CCMD_HEX_REC_UNKNOW_TYPE:
                    return "Invalid update datafile";
                case UpdateResult.CCMD_HEX_REC_DEVID_ERROR:
                    return "Wrong module selected";
                case UpdateResult.CCMD_OK:
                    return "OK";
                case UpdateResult.CCMD_HEX_REC_END_OF_FILE_FOUND:
                    return "End of file";
                case UpdateResult.CCMD_SIGN_APPLICATION_ERROR:
                    return "Programming error";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Frames one binary hex record (count, address high, address low, type, data, checksum)
        /// into a command and returns the module's verdict. For main the record starts at byte 3,
        /// after the update command and the program or verify sub-command. For other modules it
        /// starts at byte 5, behind the routing command, a length byte and the same two command
        /// bytes. A record longer than the room after the header is cut to fit. A failed exchange
        /// gives CCMD_HEX_REC_PGM_ERROR.
        /// </summary>
        public UpdateResult SendUpdateBinaryLine(ModuleHardwareAddress deviceAddress, byte[] intelHexArray, bool aProgramMode)
        {
            UpdateResult result = UpdateResult.CCMD_OK;

            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            int i;
            int nrOfHexBytes;
            int totalBytesToSend;
            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)      // Config command from main busmaster not supported yet
            {
                totalBytesToSend = 3;
                nrOfHexBytes = (intelHexArray.Length < USB_2_ARM_BUFFER_LENGTH - totalBytesToSend) ? intelHexArray.Length : USB_2_ARM_BUFFER_LENGTH - totalBytesToSend;
                _outbuf[1] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[2] = (byte)((aProgramMode) ? UpdateSubCommand.USC_StartPgm : UpdateSubCommand.USC_StartVerify);
            }
            else
            {
                totalBytesToSend = 5;                                                                   // byte 1 = leading null, byte 2 = offset byte 3 = remaining length, byte 4,5 = ptr
                nrOfHexBytes = (intelHexArray.Length < USB_2_ARM_BUFFER_LENGTH - totalBytesToSend) ? intelHexArray.Length : USB_2_ARM_BUFFER_LENGTH - totalBytesToSend;
                _outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                // The length byte is the record length plus 2: a record with 16 data bytes is 21
                // bytes long, so 23 goes here.
                _outbuf[2] = (byte)(nrOfHexBytes + 2);
                _outbuf[3] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[4] = (byte)((aProgramMode) ? UpdateSubCommand.USC_StartPgm : UpdateSubCommand.USC_StartVerify);
            }
            for (i = 0; i < nrOfHexBytes; i++)
            {
                _outbuf[i + totalBytesToSend] = intelHexArray[i];
            }

            if (deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                Thread.Sleep(2); // wait a little. This is to much handshake for writing intel-hex-lines so fast. Only for direct adressed modules
            }
            // UPDATE_RECORD_ROOM_SIZE acts here as a 500 ms limit for the module's answer to this
            // one record.
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, UPDATE_RECORD_ROOM_SIZE))
            {
                // Main puts its signed result in byte 1, so 0xF6 reads as -10. Other modules
                // answer with ACK in byte 1 for success, or with NAK and the signed result in byte
                // 2.
                if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    result = (UpdateResult)(sbyte)_inbuf[1];                         // Result is directly in byte index 1 for main module
                }
                else
                {
                    if (_inbuf[1] == (byte)MessageAckNak.MSG_ACK)                           // If it NAK, byte at index 2 contains the result
                    {
                        result = UpdateResult.CCMD_OK;
                    }
                    else
                    {
                        result = (UpdateResult)(sbyte)_inbuf[2];                   // returned result value is typed as a (signed) byte, convert to enum UpdateResult
                    }
                }
            }
            else
            {
                result = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
            }
            return result;
        }

        /// <summary>
        /// Decodes one text hex line to binary, checks its checksum and passes it to
        /// SendUpdateBinaryLine. A line of 10 characters or fewer, or one not starting with ':', is
        /// neither decoded nor sent and yields CCMD_OK, so blank or stray lines in a file are
        /// skipped. Any exception, including a line shorter than its count field claims, is caught
        /// and reported as CCMD_HEX_REC_PGM_ERROR.
        /// </summary>
        public UpdateResult SendUpdateHexLine(ModuleHardwareAddress deviceAddress, string intelHexLine, bool aProgramMode)
        {
            UpdateResult result = UpdateResult.CCMD_OK;
            // decode intel hex line and prepare binary bytes
            if (intelHexLine.Length > 10 && intelHexLine.StartsWith(":"))
            {
                try
                {
                    var nrOfHexBytes = Int32.Parse(intelHexLine.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                    var recordAddress = Int32.Parse(intelHexLine.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                    var recordType = (IntelHexRecordType)Byte.Parse(intelHexLine.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

                    // Four header bytes, the data and one checksum byte, hence count + 5.
                    byte[] binLine = new byte[nrOfHexBytes + 5];                // Intel hex line will be converted to its binary-equivalent hexline
                    binLine[0] = (byte)nrOfHexBytes;
                    binLine[1] = (byte)((recordAddress >> 8) & 0xFF);
                    binLine[2] = (byte)(recordAddress & 0xFF);
                    binLine[3] = (byte)recordType;
                    // The data field starts after ':' (1 character), the count (2), the address
                    // (4) and the type (2), at index 9.
                    var IntelHexIndex = 9;
                    int binLineIndex;
                    int Checksum = 0;
                    for (binLineIndex = 0; binLineIndex < nrOfHexBytes; binLineIndex++)
                    {
                        binLine[binLineIndex + 4] = Byte.Parse(intelHexLine.Substring(IntelHexIndex, 2), System.Globalization.NumberStyles.HexNumber);
                        Checksum += binLine[binLineIndex + 4];
                        IntelHexIndex += 2;
                    }
                    Checksum += binLine[0] + binLine[1] + binLine[2] + binLine[3];
                    // The checksum is the two's complement of the low byte of the sum of all
                    // record bytes. Example: count 01, address 0000, type 81 and data 22 add up to
                    // 0xA4, and -0xA4 & 0xFF is 0x5C, which must match the last two characters of
                    // ":01000081225C".
                    Checksum = (-Checksum & 0xFF);
                    if (Checksum == Int32.Parse(intelHexLine.Substring(IntelHexIndex, 2), System.Globalization.NumberStyles.HexNumber))
                    {
                        binLine[binLineIndex + 4] = (byte)(Checksum & 0xFF);    // also provide correct checksum to the C code
                        result = SendUpdateBinaryLine(deviceAddress, binLine, aProgramMode);
                    }
                    else
                    {
                        result = UpdateResult.CCMD_HEX_REC_CRC_ERROR;
                    }
                }
                catch
                {
                    result = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends the init-update sub-command, framed like SendUpdateBinaryLine for main or routed
        /// with a fixed length byte of 5 for other modules. It tries up to three times, 100 ms
        /// apart, but repeats only while the module answers CCMD_COMMAND_ERROR; any other answer,
        /// or a failed exchange (CCMD_HEX_REC_PGM_ERROR), ends the loop at once. Three command
        /// errors in a row return CCMD_COMMAND_ERROR.
        /// </summary>
        public UpdateResult PrepareUpdate(ModuleHardwareAddress deviceAddress)
        {
            UpdateResult retval = UpdateResult.CCMD_COMMAND_ERROR;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)                        // Config command from main busmaster not supported yet
            {
                _outbuf[1] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[2] = (byte)UpdateSubCommand.USC_InitUpdate;
            }
            else
            {
                _outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                _outbuf[2] = 5;
                _outbuf[3] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[4] = (byte)UpdateSubCommand.USC_InitUpdate;
            }
            int count = 0;
            // Example: answers -20, -20 and 0 end after the third pass with CCMD_OK; a first
            // answer of -10 returns CCMD_HEX_REC_CRC_ERROR without a retry.
            while (retval == UpdateResult.CCMD_COMMAND_ERROR && ++count <= 3)
            {
                Thread.Sleep(100);
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, UPDATE_RECORD_ROOM_SIZE))
                {
                    if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)                        // Result is directly in the byte for the main module (value typed as a signed byte!)
                    {
                        retval = (UpdateResult)(sbyte)_inbuf[1];
                    }
                    else
                    {
                        if (_inbuf[1] == (byte)MessageAckNak.MSG_ACK)                                  // If it NAK, byte at index 2 contains the result
                        {
                            retval = UpdateResult.CCMD_OK;
                        }
                        else
                        {
                            retval = (UpdateResult)(sbyte)_inbuf[2];                            // returned result value is typed as a (signed) byte, convert to enum UpdateResult
                        }
                    }
                }
                else
                {
                    retval = UpdateResult.CCMD_HEX_REC_PGM_ERROR;
                }
            }
            return retval;
        }

        /// <summary>
        /// Queries the info block and returns the status byte of the given module (main at reply
        /// byte 6, front 12, digin 19, phono 24, EQ 29), or -1 when no reply came or the address is
        /// none of these. Status bit 0x80 means present, 0x20 bus master and 0x01 bootloader. Each
        /// reply also refreshes the hardware and bundle version fields as a side effect.
        /// </summary>
        private int RetrieveBoardStatus(ModuleHardwareAddress deviceAddress)
        {
            int retval = -1;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONF_QUERYBOARDDATA;
            _outbuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            _outbuf[3] = (byte)deviceAddress;
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                switch (deviceAddress)
                {
                    case ModuleHardwareAddress.HW_ADDRESS_MAIN:
                        // A zero status for main or front is turned into 0x80, so either of these
                        // counts as present in application mode even when its byte is empty.
                        if (_inbuf[6] == 0) _inbuf[6] |= 0x80;                                      // Not sure yet whether Main controller displays its BM flag: set Main controller device presence by hand
                        retval = _inbuf[6];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                        if (_inbuf[12] == 0) _inbuf[12] |= 0x80;                                    // Not sure yet whether Hat displays its BM flag
                        retval = _inbuf[12];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                        retval = _inbuf[19];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                        retval = _inbuf[24];
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_EQ:
                        retval = _inbuf[29];
                        break;
                    default:
                        retval = -1;                    // invalid address (and thus not present)
                        break;
                }
                // Byte 4 holds the hardware version as BCD, so 0x12 becomes 1.2; bytes 58, 59 and
                // 60 hold build, minor and major.
                _hardwareVersion = BcdToFloat(_inbuf[4]);
                _bundleBuild = _inbuf[58];
                _bundleMinor = _inbuf[59];
                _bundleMajor = _inbuf[60];

                // Front operating in bootloader mode has no valid device status
                if ((retval >= 0) && (deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN) && ((_inbuf[6] & 1)  != 0))    // What about hwver and btinstall on these boards?
                {
                    // Reached for any module except main when bit 0 of byte 6, the main status
                    // byte, is set; callers then see -1, just as for a missing reply.
                    retval = -1;
                }
            }
            return retval;
        }

        /// <summary>
        /// Turns a status byte into an overview row. Without bit 0x80 the module is RM_UNKNOWN;
        /// with it, bit 0 selects bootloader over application and bit 0x02 gives the Bluetooth
        /// flag. Example: 0x82 is application with Bluetooth, 0x81 bootloader without it, and 0x02
        /// unknown. Both version fields start at 0.
        /// </summary>
        private DeviceOverviewItem CreateDeviceOverviewItem(ModuleHardwareAddress moduleToBeTested, byte mainBufResult)
        {
            DeviceOverviewItem module;
            if (mainBufResult >= 0)
            {
                if ((mainBufResult & 0x80) == 0x80)                                             // Device marked present in busmaster?
                {
                    RunMode mode = ((mainBufResult & 1) == 0) ? RunMode.RM_APPLICATION : RunMode.RM_BOOTLOADER;
                    bool isBTModuleInstalled = (mainBufResult & 0x02) == 0x02;
                    module = new DeviceOverviewItem(moduleToBeTested, mode, 0f,  0f, isBTModuleInstalled); // Hw version and fw version will be extracted later
                }
                else
                {
                    module = new DeviceOverviewItem(moduleToBeTested, RunMode.RM_UNKNOWN, 0f, 0f, false);
                }
            }
            else
            {
                module = new DeviceOverviewItem(moduleToBeTested, RunMode.RM_UNKNOWN, 0f, 0f, false);
            }
            return module;
        }

        /// <summary>
        /// Reads the high nibble as the whole part and the low nibble as tenths: 0x12 gives 1.2 and
        /// 0x30 gives 3.0.
        /// </summary>
        public static float BcdToFloat(byte bcd)
        {
            return (bcd & 0x0F) / 10f + (bcd >> 4);
        }

        /// <summary>
        /// Needs the list to exist; GetDeviceOverview creates it on its first run.
        /// </summary>
        public void ClearDeviceOverviewList()
        {
            _deviceModulesList.Clear();
        }

        /// <summary>
        /// Sends one info query addressed to main and adds a main row carrying the caller's version
        /// numbers. Only when main runs its application does it add rows for front, digin, phono
        /// and EQ from the same reply. Rows are appended, so calling again without
        /// ClearDeviceOverviewList duplicates them. Returns true whenever a reply arrived, even if
        /// only the main row was added.
        /// </summary>
        public bool GetDeviceOverview(float aHardwareVersion, float aFirmwareVersion)
        {
            if (_deviceModulesList == null)
            {
                _deviceModulesList = new List<DeviceOverviewItem>();
            }
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONF_QUERYBOARDDATA;
            _outbuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            _outbuf[3] = (byte)(ModuleHardwareAddress.HW_ADDRESS_MAIN);
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                DeviceOverviewItem module = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_MAIN, _inbuf[6]);
                module.hardwareVersion = aHardwareVersion;
                module.softwareVersion = aFirmwareVersion;
                _deviceModulesList.Add(module);
                if (module.activeFirmware == RunMode.RM_APPLICATION)
                {
                    module = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_FRONT, _inbuf[12]);
                    _deviceModulesList.Add(module);
                    module = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_DIGIN, _inbuf[19]);
                    _deviceModulesList.Add(module);
                    module = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_PHONO, _inbuf[24]);
                    _deviceModulesList.Add(module);
                    module = CreateDeviceOverviewItem(ModuleHardwareAddress.HW_ADDRESS_EQ, _inbuf[29]);
                    _deviceModulesList.Add(module);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Polls RetrieveBoardStatus up to four times, sleeping 250 ms after each attempt that does
        /// not find the module flagged present; a reply without bit 0x80 is retried just like a
        /// missing one. Example: a module that never answers costs four queries and about one
        /// second of sleeping before -1 is returned.
        /// </summary>
        public int GetModuleStatus(ModuleHardwareAddress deviceAddress)                            //   -  returns 1 when the bootloader flag is set, 0 when it is not set
        {
            int retval = -1;                                                                        //   -  -1 when no module info is returned, -2 when the module is not marked present
            int retries = 0;

            while (true)
            {
                int b;
                b = RetrieveBoardStatus(deviceAddress);
                if (b >= 0 && (b & 0x80) != 0)             // Found module
                {
                    if ((b & 0x01) != 0)
                        retval = 1;                        // Module present with bootloader flag set.
                    else
                        retval = 0;                        // Module present with bootloader flag cleared.
                }
                else
                {
                    if (b < 0)                              // Read error, no module info returned at all
                    {
                        retval = -1;
                    }
                    else
                        retval = -2;                       // module NOT present in busmaster (byte bit 8)
                }
                if (retval < 0)            // No luck, we will check a few times more (max 4 attempts)
                    Thread.Sleep(250);
                if (retval >= 0)
                    break;
                if (++retries > 3)
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Sends a module-status query up to twice, sleeping 100 ms after a missing reply, and
        /// returns true as soon as any reply arrives; the content is not examined.
        /// DetermineUpdateStep calls it just before it starts a module's update.
        /// </summary>
        public bool RetrieveModuleStatus(ModuleHardwareAddress hwAddress)
        {
            // wake-up front-POST. Try twice, since the first time the POST is waking up in bootloader mode: PIC works slower in this case!!!
            bool retval = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONF_QUERYBOARDDATA;
            _outbuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_MODULE_STATUS;
            _outbuf[3] = (byte)hwAddress;
            for (int x = 1; x < 3; x++)
            {
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
                {
                    retval = true;
                    break;
                }
                Thread.Sleep(100);
            }
            return retval;
        }

        /// <summary>
        /// A single query without retries; like every RetrieveBoardStatus call it also refreshes
        /// the version fields.
        /// </summary>
        public bool IsBusMaster(ModuleHardwareAddress hwAddress)
        {
            // Bit 0x20 of the status byte is the bus-master flag. No reply (-1) is not bus master.
            int boardStatus = this.RetrieveBoardStatus(hwAddress);
            return (boardStatus >= 0) && ((boardStatus & 0x20) != 0);
        }

        /// <summary>
        /// One info query; the answer is bit 0x02 of reply byte 12, the byte RetrieveBoardStatus
        /// reads as the front status. No reply gives false.
        /// </summary>
        public bool HasBluetoothModule()
        {
            bool btModulePresent = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONF_QUERYBOARDDATA;
            _outbuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_INFO;
            _outbuf[3] = 1;
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                btModulePresent = ((_inbuf[12] & 2) != 0);
            }
            return btModulePresent;
        }

        /// <summary>
        /// Three 32-bit counters read from the front module; all start at zero and go back to zero
        /// when an import fails.
        /// </summary>
        public class SystemMetrics
        {
            private UInt32 _acConnectedTimer;
            private UInt32 _preAMPRunningTimer;
            private UInt32 _preAMPStartCounter;

            public SystemMetrics()
            {
                Init();
            }

            /// <summary>
            /// Reads three little-endian 32-bit values from startIx, startIx + 4 and startIx + 8;
            /// for example the bytes 10 27 00 00 give 10000. When the array is too short, the index
            /// error is caught, every counter is zeroed and false is returned.
            /// </summary>
            public bool ImportFromFront(byte[] frontData, int startIx)
            {
                bool retval = true;
                try
                {
                    _acConnectedTimer = frontData[startIx] + 256u * frontData[startIx + 1] + 65536u * frontData[startIx + 2] + 16777216u * frontData[startIx + 3];
                    _preAMPRunningTimer = frontData[startIx + 4] + 256u * frontData[startIx + 5] + 65536u * frontData[startIx + 6] + 16777216u * frontData[startIx + 7];
                    _preAMPStartCounter = frontData[startIx+8] + 256u * frontData[startIx + 9] + 65536u * frontData[startIx + 10] + 16777216u * frontData[startIx + 11];
                }
                catch
                {
                    Init();
                    retval = false;
                }
                return retval;
            }

            public void Init()
            {
                _acConnectedTimer = 0;
                _preAMPRunningTimer = 0;
                _preAMPStartCounter = 0;
            }

            public UInt32 ACConnectedTimer
            {
                get
                {
                    return _acConnectedTimer;
                }
            }

            public UInt32 PREAMPRunningTimer
            {
                get
                {
                    return _preAMPRunningTimer;
                }
            }

            public UInt32 PREAMPStartCounter
            {
                get
                {
                    return _preAMPStartCounter;
                }
            }
        }

        /// <summary>
        /// Makes main bus master when it is not yet, then asks the front for its efficiency data
        /// through the front routing command. It tries twice, pausing 100 ms before each attempt
        /// and waiting 250 ms for each reply, and reads the counters from reply byte 1. With no
        /// reply the returned object holds zeros.
        /// </summary>
        public SystemMetrics RetrieveSystemMetrics()
        {
            SystemMetrics sm = new SystemMetrics();

            if (!IsBusMaster(ModuleHardwareAddress.HW_ADDRESS_MAIN))
            {
                SetMainBusController();
            }

            byte CopyCount = 1;
            byte[] _outbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_HWA_FRONTBOARD_CONFIGDATA;
            _outbuf[2] = (byte)(CopyCount|0x80);
            _outbuf[3] = (byte)MCCFrontConfigCommands.MCC_PREAMP_EFFICIENCYDATA;
            for (int x = 1; x < 3; x++)
            {
                Thread.Sleep(100);
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 250))
                {
                    sm.ImportFromFront(_inbuf, 1);
                    break;
                }
            }
            return sm;
        }

        /// <summary>
        /// Writes up to three text lines to the front module through the routing command. It goes
        /// ahead only when the overview lists the front as present or the front reports its
        /// bootloader flag; otherwise false is returned and nothing is sent. Each line is copied
        /// one byte per character, which keeps only the low 8 bits, and ends with a 0 byte. Up to
        /// three attempts, 100 ms apart, stop at the first ACK.
        /// </summary>
        public bool ShowFrontInfo(string line1, string line2, string line3, int nrOfLines, bool hourGlassOnOff, LabelAlignment alignLabel)
        {
            bool fReturn = false;

            if (ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_FRONT) || GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_FRONT) == 1)
            {
                byte[] inBuf = new byte[ARM_2_USB_BUFFER_LENGTH];
                byte[] outBuf = new byte[USB_2_ARM_BUFFER_LENGTH];
                Array.Clear(outBuf, 0, outBuf.Length);
                outBuf[1] = (byte)deviceAddressToConfigData(ModuleHardwareAddress.HW_ADDRESS_FRONT);
                // Each line counts its characters plus its terminator, on top of the five header
                // bytes: "MAIN update", "Busy..." and "" give 5 + 12 + 8 + 1 = 26. The lines must
                // not be null.
                outBuf[2] = (byte)(5 + line1.Length + 1 + line2.Length + 1 + line3.Length + 1);     // Do not allow null input
                outBuf[3] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                outBuf[4] = (byte)(UpdateSubCommand.USC_ShowUpdateItem);
                outBuf[5] = (byte)nrOfLines;
                if (hourGlassOnOff)
                {
                    outBuf[5] |= 0x80;
                }

                // The line count sits in the low bits, 0x80 switches the hourglass on and the
                // alignment lands in bits 2 and 3. Example: two lines with hourglass and AL_CENTER
                // give 0x02 | 0x80 | 0x08 = 0x8A.
                outBuf[5] |= (byte)(((byte)alignLabel & 3) << 2);
                int ix = 6;
                for (int i = 0; i < line1.Length; i++)
                {
                    outBuf[ix++] = (byte)line1[i];
                }
                outBuf[ix++] = 0x00;
                for (int i = 0; i < line2.Length; i++)
                {
                    outBuf[ix++] = (byte)line2[i];
                }
                outBuf[ix++] = 0x00;
                for (int i = 0; i < line3.Length; i++)
                {
                    outBuf[ix++] = (byte)line3[i];
                }
                outBuf[ix++] = 0x00;
                int count = 0;
                while (!fReturn && ++count <= 3)
                {
                    Thread.Sleep(100);
                    if (ReadAfterWriteUsbCommand(ref outBuf, ref inBuf, UPDATE_RECORD_ROOM_SIZE))
                    {
                        // A NAK, or any byte other than ACK, leaves fReturn false, so the loop
                        // tries again.
                        switch ((MessageAckNak)inBuf[1])
                        {
                            case MessageAckNak.MSG_ACK:
                                fReturn = true;
                                break;
                            case MessageAckNak.MSG_NAK:
                                fReturn = false;
                                int ErrorCode = inBuf[2];     // not really used
                                break;
                        }
                    }
                }
            }
            return fReturn;
        }

        /// <summary>
        /// Resets a module into its bootloader unless GetModuleStatus already reports it there, in
        /// which case true is returned at once. For main it first takes bus mastership, and any
        /// reply to the reset counts as success. For other modules the reset is routed, and then,
        /// after a 2 s pause, the module status is queried up to three times; success needs a
        /// follow-up GetModuleStatus to return 1.
        /// </summary>
        public bool StartBootloader(ModuleHardwareAddress deviceAddress)
        {
            bool bootloaderStarted = false;
            bool result = false;

            int detectedModuleStatus = GetModuleStatus(deviceAddress);
            if (detectedModuleStatus != 1 || (detectedModuleStatus < 0 && (ModuleInPreAmp(deviceAddress) && UpdateStarted)))
            {

                // Configuration request to PREAMP?
                // ---------------------------------
                byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
                byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
                int count = 0;
                Array.Clear(_outbuf, 0, _outbuf.Length);
                if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    result = SetMainBusController();
                    _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONFIG_DATA;
                    _outbuf[2] = (byte)RECOrderCommands.ROC_CONFIG_HPX_RESET_TO_BOOTLOADER;
                }
                else
                {
                    result = true;
                    _outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                    _outbuf[2] = 5;
                    _outbuf[3] = (byte)DIYUSBCommands.USBCOM_CONFIG_DATA;
                    _outbuf[4] = (byte)RECOrderCommands.ROC_CONFIG_HPX_RESET_TO_BOOTLOADER;
                }

                if (result)
                {
                    result = false;
                    // Each reset attempt comes after a one-second pause. Three unanswered attempts
                    // leave result false, and for other modules the status check below is then
                    // skipped.
                    while (!result && ++count <= 3) // -> it is possible that module was not present on startup
                    {
                        Thread.Sleep(1000);     // wait for boter to start
                        if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 1000))
                        {
                            result = true;
                            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
                            {
                                bootloaderStarted = true;
                            }
                        }
                    }
                }
                if (result && deviceAddress != ModuleHardwareAddress.HW_ADDRESS_MAIN)
                {
                    Array.Clear(_outbuf, 0, _outbuf.Length);
                    _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONF_QUERYBOARDDATA;
                    _outbuf[2] = (byte)DIYUSBQUERYSubCommands.USBQRYSUBCMD_GET_MODULE_STATUS;
                    _outbuf[3] = (byte)deviceAddress;
                    count = 0;
                    int timeout = 1000;
                    Thread.Sleep(2000);
                    // With no replies, the loop sleeps and waits 1 s, then 2 s, then 3 s. The
                    // first reply ends the loop whatever the follow-up GetModuleStatus returns.
                    while (!bootloaderStarted && ++count <= 3)
                    {
                        Thread.Sleep(timeout);
                        if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, timeout))
                        {
                            bootloaderStarted = (GetModuleStatus(deviceAddress) == 1);  // second check to see whether this module wakes up in bootloader mode
                            break;
                        }
                        else
                        {
                            timeout += 1000;
                        }
                    }
                }
            }
            else
            {
                bootloaderStarted = true;
            }
            return bootloaderStarted;
        }

        /// <summary>
        /// Records a wrong-file-type failure that names the module which was expected, and returns
        /// false so callers can assign it straight to their OK flag.
        /// </summary>
        private bool ReturnFalseAndSetUpdateResult(string expectedContent)
        {
            _updateResultStr = "update: wrong file content found, expected " + expectedContent;
            _updateResult = UpdateResult.CCMD_WRONG_FILE_TYPE;
            return false;
        }

        /// <summary>
        /// Sends every line of one module's hex file in program or verify mode and reports
        /// progress. In program mode PrepareUpdate runs first, and a negative result ends the call
        /// with false before any line is sent. A program-type line (":01000081") whose type code
        /// belongs to another module stops the transfer with a wrong-file-type result. Each line
        /// sent must come back CCMD_OK; the first other result stops the loop and is logged with a
        /// "PGM ..." or "VFY ..." prefix. An empty array sets CCMD_NOTHING_TO_DO and returns true.
        /// </summary>
        private bool SendFile(ref string[] lines, bool aProgramMode, updateProgress progressUpdate)
        {
            bool OK = true;
            bool UserCancelled = false;
            string updateStr = "";
            if (lines.Count() > 0)
            {
                int moduleLineCounter = 0;
                _updateResultStr = "";
                _updateResult = UpdateResult.CCMD_OK;
                if (aProgramMode)
                {                                                                                   // Prepare update in intel-hex programming mode only
                    _updateResult = PrepareUpdate(CurrentUpdateModule);
                }
                else
                {
                    _updateResult = UpdateResult.CCMD_OK;                       // Simulate success in verification mode
                    // Starting the counter at the line count makes verify progress run from 50 to
                    // 100 percent, after program mode covered 0 to 50. Example: with 200 lines,
                    // the first verify line reports 50 * 201 / 200 = 50.25 and the last one 100.
                    moduleLineCounter += lines.Count();
                }
                _updateResultStr = UpdateResultToStr(_updateResult);
                string pvs;
                if (aProgramMode)
                {
                    pvs = "PGM";
                }
                else
                {
                    pvs = "VFY";
                }
                switch (CurrentUpdateModule)
                {
                    case ModuleHardwareAddress.HW_ADDRESS_MAIN:
                        updateStr = pvs + " MAIN controller";
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_FRONT:
                        updateStr = pvs + " FRONT controller";
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_DIGIN:
                        updateStr = pvs + " DIGIN controller";
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_PHONO:
                        updateStr = pvs + " PHONO controller";
                        break;
                    case ModuleHardwareAddress.HW_ADDRESS_EQ:
                        updateStr = pvs + " EQ controller";
                        break;
                    default:
                        updateStr = pvs + ": unknown controller";
                        break;
                }
                if ((int)_updateResult >= 0)                         // Not update error, really start updating, jump out when user cancels (or error is detected)
                {
                    foreach (string singleLine in lines)           // for all lines in the file
                    {
                        // A cancel asked for by the callback takes effect at the next line: the
                        // flag is set after a line is sent and checked at the top of the following
                        // pass.
                        if (UserCancelled)
                        {
                            _updateResultStr = "update: user cancelled";
                            _updateResult = UpdateResult.CCMD_USER_CANCELLED;
                            OK = false;
                        }
                        if (OK)
                        {
                            // check for module type in the file, stop on mismatch
                            if (singleLine.StartsWith(":01000081"))         // Program mode indication hex line
                            {
                                switch (singleLine.Substring(9, 2))         // Check pgm type field
                                {
                                    case "10":                                // PGM_MAIN_PIC
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_MAIN)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule));  // expected module did not match the containing module in the datafile
                                        }
                                        break;
                                    case "20":                                // PGM_FRONT_PIC
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule));  // expected module did not match the containing module in the datafile
                                        }
                                        break;
                                    case "21":                                // PGM_FRONT_I2C_MEMORY
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule) + " I2C data");
                                        }
                                        else
                                            updateStr += ", I2C memory";
                                        break;
                                    case "22":                                // PGM_FRONT_SPI_MEMORY (Digin microphone parameters)
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_FRONT)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule) + " SPI data");

                                        }
                                        else
                                            updateStr += ", SPI memory";
                                        break;
                                    case "30":                                // PGM_DIGIN_PIC
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule));  // expected module did not match the containing module in the datafile
                                        }
                                        break;
                                    case "31":                                // PGM_DIGIN_I2C_MEMORY
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule) + " I2C data");
                                        }
                                        else
                                            updateStr += ", I2C memory";
                                        break;
                                    case "32":                                // PGM_DIGIN_SPI_MEMORY
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_DIGIN)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule) + " SPI data");

                                        }
                                        else
                                            updateStr += ", SPI memory";
                                        break;
                                    case "40":                                // PGM_PHONO_PIC
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_PHONO)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule));     // expected module did not match the containing module in the datafile
                                        }
                                        break;
                                    case "50":                                // PGM_EQ_PIC
                                        if (CurrentUpdateModule != ModuleHardwareAddress.HW_ADDRESS_EQ)
                                        {
                                            OK = ReturnFalseAndSetUpdateResult(ModuleAddressToStr(CurrentUpdateModule));
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (OK)
                            {
                                _updateResult = SendUpdateHexLine(CurrentUpdateModule, singleLine, aProgramMode);
                                if (_updateResult == UpdateResult.CCMD_OK)
                                {
                                    if (progressUpdate != null)
                                    {
                                        // The callback returns true to ask for cancellation. The
                                        // first three arguments show overall progress over all
                                        // modules and both passes, and the last shows this
                                        // module's share.
                                        UserCancelled = progressUpdate(_ProgressMin, _ProgressMax, ++_progressValue, CurrentUpdateModule, 50.0 * (double)(++moduleLineCounter) / lines.Count());
                                    }
                                }
                                else
                                {
                                    OK = false;
                                    _updateResultStr = UpdateResultToStr(_updateResult);
                                }
                            }
                        }
                        if (!OK)                                                // stop when error occurred
                        {
                            if (!string.IsNullOrEmpty(updateStr))
                            { updateStr += " => FAIL"; _updateResultStr = updateStr + ": " + _updateResultStr; }
                            AddToLog(_updateResultStr);
                            break;
                        }
                    }
                    // Success is logged only after the verify pass; a successful program pass
                    // writes nothing to the log.
                    if (OK && (!string.IsNullOrEmpty(updateStr)) && (!aProgramMode))
                    {
                        updateStr += " => SUCCESS";
                        AddToLog(updateStr);
                    }
                }
                else
                {
                    OK = false;                                      // the module was not prepared, nothing was sent
                }
            }
            else
            {
                _updateResultStr = "update: nothing to do";
                _updateResult = UpdateResult.CCMD_NOTHING_TO_DO;
            }
            return OK;
        }

        /// <summary>
        /// Builds the bundle section name for the current hardware version with one decimal in
        /// invariant culture: hardware 1.2 with prefix "MAININFO" gives "MAININFO-HW1.2".
        /// </summary>
        public string createSectionName(string sectionPrefix)
        {
            // Now we have found the right section to update all modules, update now
            return sectionPrefix + "-HW" + _hardwareVersion.ToString("N1", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the bundle description file and picks the next module to update. With initUpdate
        /// it first resets the step state to main and computes the progress range. It then takes
        /// the first module, in the order main, front, digin, phono, EQ, whose section names a file
        /// and whose address is not below CurrentUpdateModule; digin, phono and EQ must also be
        /// present in the overview, and with mainUpdateOnly only main is considered. The chosen
        /// module becomes CurrentUpdateModule and its file path ModuleUpdateFilename. True means a
        /// module with an existing file is ready.
        /// </summary>
        public bool DetermineUpdateStep(string aBundleFilename, bool initUpdate)
        {
            // returns true when still modules to be updated, on error or when nothing needs to be updated returns false
            bool result = false;
            if (File.Exists(aBundleFilename))
            {
                // The bundle's folder, with a trailing separator, is later put in front of each
                // module file name.
                string bundleFilePath = IncludeTrailingPathDelimiter(new FileInfo(aBundleFilename).Directory.FullName);
                // Get progress information first (when in init mode)
                IniFile bundleInfo = new IniFile(aBundleFilename);
                string versionStr = bundleInfo.IniReadString(createSectionName("BUNDLEINFO"), "Version", "");   // Version (not used)
                string timestamp = bundleInfo.IniReadString(createSectionName("BUNDLEINFO"), "Timestamp", "20000101-120000");   // timestamp (not used)
                bool continueUpdate = true;
                if (initUpdate)
                {
                    BundleUpdateFilename = aBundleFilename;                     // Reset to empty
                    ModuleUpdateFilename = "";                                  // Init for next
                    CurrentUpdateModule = ModuleHardwareAddress.HW_ADDRESS_MAIN;// take main module first
                    _ProgressMin = 0;
                    _progressValue = 0;
                    _ProgressMax = 0;
                    if (bundleInfo.KeyExists(createSectionName("MAININFO"), "Filename"))
                    {
                        // Example: main with 1000 lines and front with 800 update lines plus 200
                        // SPI lines give 2000, which the doubling below turns into 4000, since
                        // each line is sent once to program and once to verify.
                        _ProgressMax += bundleInfo.IniReadInteger(createSectionName("MAININFO"), "NrOfUpdateLines", 0);
                    }
                    else
                    {
                        if (mainUpdateOnly)
                        {
                            _updateResultStr = "update: datafile MUST contain main-module firmware, to get the DIYPREAMP up and running again!";
                            _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
                            continueUpdate = false;
                        }
                    }
                    if (!mainUpdateOnly & continueUpdate) // only when not doing main update only
                    {
                        if (bundleInfo.KeyExists(createSectionName("FRONTINFO"), "Filename"))
                        {
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "NrOfUpdateLines", 0);
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("DIGININFO"), "Filename") && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                        {
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "NrOfUpdateLines", 0);
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "nrOfSPIDataLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("PHONOINFO"), "Filename") && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_PHONO))
                        {
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("PHONOINFO"), "NrOfUpdateLines", 0);
                        }
                        if (bundleInfo.KeyExists(createSectionName("EQINFO"), "Filename") && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_EQ))
                        {
                            _ProgressMax += bundleInfo.IniReadInteger(createSectionName("EQINFO"), "NrOfUpdateLines", 0);
                        }
                    }
                    _ProgressMax = _ProgressMax * 2;          // for progress bar the 100% range is 50% program + 50% verify
                }
                if (continueUpdate)
                {
                    // Reset so the loop below can tell whether any module qualified; when none
                    // does it stays HW_ADDRESS_INVALID and CurrentUpdateModule follows it there.
                    _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_INVALID;

                  // Check for all modules in the list
                    while (_ProgressModule == ModuleHardwareAddress.HW_ADDRESS_INVALID)
                    {
                        // Main needs CurrentUpdateModule to equal main exactly; the other branches
                        // accept any lower address, which relies on the addresses rising from
                        // front to EQ.
                        if ((bundleInfo.KeyExists(createSectionName("MAININFO"), "Filename")) && CurrentUpdateModule == ModuleHardwareAddress.HW_ADDRESS_MAIN) // For update only
                        {
                            _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_MAIN;                                           // Main module, only once allowed in the file
                            ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("MAININFO"), "Filename", "");
                            break;
                        }
                        else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("FRONTINFO"), "Filename") && CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_FRONT) // Order is important!!!
                        {
                            _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_FRONT;
                            ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("FRONTINFO"), "Filename", "");
                            _DIGIN_SPI_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);
                            RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_FRONT);                                       // Dummy call to make sure that the PIC will wake up in bootloader mode
                            Thread.Sleep(100);
                            break;
                        }
                        else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("DIGININFO"), "Filename") && CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_DIGIN && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                        {
                            _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_DIGIN;
                            _DIGIN_SPI_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("FRONTINFO"), "nrOfSPIDataLines", 0);
                            ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("DIGININFO"), "Filename", "");
                            _DIGIN_UC_HEX_LINES = bundleInfo.IniReadInteger(createSectionName("DIGININFO"), "NrOfUpdateLines", 0);
                            _DIGIN_SPI_STARTLINE = _DIGIN_UC_HEX_LINES + 6;     // four lines for intel-hex info, one line for start address and one line for binary data send definition
                            _DIGIN_TOTAL_HEX_LINES = _DIGIN_UC_HEX_LINES + _DIGIN_SPI_HEX_LINES;
                            RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_DIGIN);                                       // Dummy call to make sure that the PIC will wake up in bootloader mode
                            Thread.Sleep(100);
                            break;
                        }
                        else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("PHONOINFO"), "Filename") && CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_PHONO && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_PHONO))
                        {
                            _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_PHONO;                                           // Update only when available in pre-amp
                            ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("PHONOINFO"), "Filename", "");
                            RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_PHONO);                                       // Dummy call to make sure that the PIC will wake up in bootloader mode
                            Thread.Sleep(100);
                            break;
                        }
                        else if (!mainUpdateOnly && bundleInfo.KeyExists(createSectionName("EQINFO"), "Filename") && CurrentUpdateModule <= ModuleHardwareAddress.HW_ADDRESS_EQ && ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_EQ))
                        {
                            _ProgressModule = ModuleHardwareAddress.HW_ADDRESS_EQ;                                              // Update only when available in pre-amp
                            ModuleUpdateFilename = bundleInfo.IniReadString(createSectionName("EQINFO"), "Filename", "");
                            RetrieveModuleStatus(ModuleHardwareAddress.HW_ADDRESS_EQ);                                          // Dummy call to make sure that the PIC will wake up in bootloader mode
                            Thread.Sleep(100);
                            break;
                        }
                        else 
                        { 
                          break;  // nothing left to do
                        }
                    }
                    if (CurrentUpdateModule != _ProgressModule)     // Only allow to be called when present in preamp, or otherwise only once
                    {
                        // If CurrentUpdateModule is unchanged since the previous step, the same
                        // module is chosen again; reaching the next one needs it moved past the
                        // module just finished.
                        CurrentUpdateModule = _ProgressModule;
                    }
                    if (ModuleUpdateFilename != null && ModuleUpdateFilename != "" && _ProgressModule != ModuleHardwareAddress.HW_ADDRESS_INVALID)
                    {
                        ModuleUpdateFilename = bundleFilePath + ModuleUpdateFilename;  // append filename to bundle path
                        result = true;

                    }
                    // A selected module whose hex file is missing fails the step even though a
                    // module was found.
                    if (_ProgressModule != ModuleHardwareAddress.HW_ADDRESS_INVALID && !(File.Exists(ModuleUpdateFilename)))
                    {
                        _updateResultStr = "update: update datafile does not exist ('" + System.IO.Path.GetFileName(ModuleUpdateFilename) + "')";
                        _updateResult = UpdateResult.CCMD_FILE_NOT_EXIST;
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                _updateResultStr = "update: bundle updatefile does not exist ('" + System.IO.Path.GetFileName(aBundleFilename) + "')";
                _updateResult = UpdateResult.CCMD_FILE_NOT_EXIST;
            }
            return result;
        }

        /// <summary>
        /// Runs one update step. DetermineUpdateStep without init selects the module from the
        /// stored bundle file; the module is put in its bootloader, its hex file is sent once to
        /// program and once to verify, and the module is then told to sign its application. Returns
        /// false when no module is selected or any stage fails.
        /// </summary>
        public bool BundleUpdate(updateProgress pb, string currentModulename)
        {
            bool result = false;

            if (this.DetermineUpdateStep(BundleUpdateFilename, false))
            {
                // If there is displaymodule telling that we are updating firmware, show at the front (try only once)
                if (!string.IsNullOrEmpty(currentModulename))
                {
                    // The display message is sent once and its result ignored, so a front that
                    // does not answer does not stop the update.
                    this.ShowFrontInfo(currentModulename + " update", "Busy...", "", 2, true, LabelAlignment.AL_CENTER);
                }

                if (this._ProgressModule != ModuleHardwareAddress.HW_ADDRESS_INVALID) // Oke, we are now going to update 1 module
                {
                    string[] ihLines = System.IO.File.ReadAllLines(this.ModuleUpdateFilename); // Load file
                    // The front is not put through StartBootloader here; only the digin is, and
                    // only when the overview lists it.
                    if (this.CurrentUpdateModule == ModuleHardwareAddress.HW_ADDRESS_FRONT)        // remember: the Digin is part of the front, so make digin in bootmode when updating the front
                    {
                        if (this.ModuleInPreAmp(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                        {
                            this.StartBootloader(ModuleHardwareAddress.HW_ADDRESS_DIGIN);   // Make sure the Digin is in bootloader mode in case of Front SPI-microphone data update
                        }
                        // The verify pass runs only after a successful program pass because &&
                        // stops at the first false.
                        if (this.SendFile(ref ihLines, true, pb)  // First program the file into the front
                            && this.SendFile(ref ihLines, false, pb)) //second verify the file in the front
                        { // Firmware update and verify ok, now try to sign the firmware
                            result = this.SignApplication(this.CurrentUpdateModule);
                        }
                    }
                    else
                    {
                        if (this.StartBootloader(this.CurrentUpdateModule))     // can be that we are updating two modules from the same hex-file (that's not possible from within the GUI, but from within the test-interface)
                        { // Bootloader running at the module
                            if (this.SendFile(ref ihLines, true, pb)  // First program the file into the module
                                && this.SendFile(ref ihLines, false, pb)) //second verify the file in the module
                            { // Firmware update and verify ok, now try to sign the firmware
                                result = this.SignApplication(this.CurrentUpdateModule);
                            }
                        }
                    }
                }
                else
                {
                    result = true;  // nothing to update, module not available in pre-amp! 
                };
            }
            return result;
        }

        /// <summary>
        /// Sends the sign sub-command, framed for main or routed for other modules like
        /// PrepareUpdate. Main must answer CCMD_OK in byte 1 and the others ACK. Any other answer,
        /// or no reply within 100 ms, records CCMD_SIGN_APPLICATION_ERROR and returns false.
        /// </summary>
        public bool SignApplication(ModuleHardwareAddress deviceAddress)
        {
            bool applicationSigned = false;
            byte[] _outbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            Array.Clear(_outbuf, 0, _outbuf.Length);
            if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)
            {
                _outbuf[1] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[2] = (byte)(UpdateSubCommand.USC_SignApplication);
            }
            else
            {
                _outbuf[1] = (byte)deviceAddressToConfigData(deviceAddress);
                _outbuf[2] = 5;
                _outbuf[3] = (byte)(DIYUSBCommands.USBCOM_CONF_UPDATE_DATA);
                _outbuf[4] = (byte)(UpdateSubCommand.USC_SignApplication);
            }

            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                if (deviceAddress == ModuleHardwareAddress.HW_ADDRESS_MAIN)                                    // Result is directly in the byte for the main module (value typed as a signed byte!)
                {
                    if ((UpdateResult)(sbyte)_inbuf[1] == UpdateResult.CCMD_OK)
                    {
                        applicationSigned = true;
                    }
                }
                else
                {
                    if (_inbuf[1] == (byte)MessageAckNak.MSG_ACK)                                               // If it NAK, byte at index 2 is the result (fine)
                    {
                        applicationSigned = true;
                    }
                    else
                    {
                        applicationSigned = false;
                    }
                }
            }
            if (!applicationSigned)
            {
                _updateResultStr = "Failed to sign " + ModuleAddressToStr(deviceAddress) + " application";
                _updateResult = UpdateResult.CCMD_SIGN_APPLICATION_ERROR;
            }
            return applicationSigned;
        }
        #endregion

        #region configuration 

        /// <summary>
        /// Returns the cached command-channel serial when one was read before, and otherwise asks
        /// the device. With a success flag of 1 in byte 1, the text runs from byte 3 up to the
        /// first byte below 32 or the end of the reply and is decoded with the system default
        /// encoding. Example: bytes 'A', 'B', '1', 0 give "AB1". No reply, or a flag other than 1,
        /// returns null.
        /// </summary>
        public string ReadSerialNumberStr()
        {
            string retval = _idSerialNumber;
            if (retval == null)
            {
                byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
                byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
                _outbuf[0] = 0x00;
                _outbuf[1] = (byte)DIYUSBCommands.OEMUSBCOM_CONFIG;
                _outbuf[2] = (byte)OEMRECOrderCommands.ROC_CONFIG_READ_SERIAL_NUMBER;
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 250))
                {
                    // check for response success
                    if (_inbuf[1] == 1)
                    {
                        // A control byte right at byte 3 means the device holds no serial; the
                        // empty result is not cached, so the next call asks again.
                        if (_inbuf[3] < 32)
                        {
                            retval = "";            // no serialnumber string
                        }
                        else
                        {
                            int ix = 3;
                            while ((ix < ARM_2_USB_BUFFER_LENGTH) && (_inbuf[ix] >= 32))
                            {
                                ix++;
                            }
                            byte[] serialBytes = new byte[ix - 3];
                            Array.Copy(_inbuf, 3, serialBytes, 0, ix - 3);
                            retval = System.Text.Encoding.Default.GetString(serialBytes);
                            _idSerialNumber = retval;
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Copies the characters from byte 4 on, one byte each, and ends them with a 0 byte; at
        /// most ARM_2_USB_BUFFER_LENGTH - 6 characters go out and longer strings are cut. True only
        /// when reply byte 1 is 1. The serial cached by ReadSerialNumberStr is not updated.
        /// </summary>
        public bool WriteSerialNumber(string newSerialNumber)
        {
            bool retval = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            char[] charArray = newSerialNumber.ToCharArray();
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.OEMUSBCOM_CONFIG;
            _outbuf[2] = (byte)OEMRECOrderCommands.ROC_CONFIG_WRITE_SERIAL_NUMBER;
            int ix = 0;
            // Write only printable characters
            while (ix < newSerialNumber.Length && ix < ARM_2_USB_BUFFER_LENGTH - 6)
            {
                _outbuf[ix + 4] = (byte)charArray[ix];
                ix++;
            }
            _outbuf[ix + 4] = 0;                                        // string termination
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 250))
            {
                // check for response success
                if (_inbuf[1] == 1)
                {
                    retval = true;
                }
            }
            return retval;
        }

        /// <summary>
        /// Reads four 32-bit floats from the reply, little-endian at bytes 3, 7, 11 and 15, in the
        /// order left offset, left factor, right offset, right factor; the bytes 00 00 80 3F give
        /// 1.0. The ref arguments change only when reply byte 1 is 1.
        /// </summary>
        public bool ReadCalibration(ref float calLOffset, ref float calLFactor, ref float calROffset, ref float calRFactor)
        {
            bool gotCal = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_VOLUME_CALIBRATION;
            _outbuf[2] = (byte)RECOrderCommands.ROC_CONFIG_VOLUME_CALIBRATION_READ;
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                if (_inbuf[1] == 1)
                {
                    try
                    {
                        uint floatVal = _inbuf[3] + (uint)256 * _inbuf[4] + (uint)65536 * _inbuf[5] + (uint)16777216 * _inbuf[6];
                        // The assembled bits are reinterpreted as a float, not converted by value.
                        // BitConverter gives the bytes back in host order, which on a
                        // little-endian host matches the reply.
                        calLOffset = BitConverter.ToSingle(BitConverter.GetBytes((int)floatVal), 0);
                        floatVal = _inbuf[7] + (uint)256 * _inbuf[8] + (uint)65536 * _inbuf[9] + (uint)16777216 * _inbuf[10];
                        calLFactor = BitConverter.ToSingle(BitConverter.GetBytes((int)floatVal), 0);
                        floatVal = _inbuf[11] + (uint)256 * _inbuf[12] + (uint)65536 * _inbuf[13] + (uint)16777216 * _inbuf[14];
                        calROffset = BitConverter.ToSingle(BitConverter.GetBytes((int)floatVal), 0);
                        floatVal = _inbuf[15] + (uint)256 * _inbuf[16] + (uint)65536 * _inbuf[17] + (uint)16777216 * _inbuf[18];
                        calRFactor = BitConverter.ToSingle(BitConverter.GetBytes((int)floatVal), 0);
                        gotCal = true;
                    }
                    catch
                    {
                        gotCal = false;
                    }
                }
            }
            return gotCal;
        }

        //
        // Read back shift detection values for left and right side
        //
        public bool GetShiftValues(ref ushort shiftLeft, ref ushort shiftRight)
        {
            // Two little-endian 16-bit values, left in bytes 3 and 4 and right in bytes 5 and 6;
            // 0x34 then 0x12 give 0x1234. The ref arguments change only when reply byte 1 is 1.
            bool gotShiftValues = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_VOLUME_GAINSHIFT;
            _outbuf[2] = (byte)RECOrderCommands.ROC_CONFIG_VOLUME_GAINSHIFT_VALUES;
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                if (_inbuf[1] == 1)
                {
                    try
                    {
                        shiftLeft = (ushort)(_inbuf[3] + 256 * _inbuf[4]);
                        shiftRight = (ushort)(_inbuf[5] + 256 * _inbuf[6]);
                        gotShiftValues = true;
                    }
                    catch
                    {
                        gotShiftValues = false;
                    }
                }
            }
            return gotShiftValues;
        }

        //
        // Read back DB value for gain switch on/off. A volume value of -0.01 dB, or 65535 per 1023, means do not use gainswitch at start-up (default switchvalue)
        //
        public bool ConvertGainSwitchValue(float volume, ref float switchValue)
        {
            bool retVal = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            // The volume is scaled by 100 and truncated, and only its low 16 bits go out, in bytes
            // 4 and 5. Example: 12.5 gives 1250, sent as 0xE2 then 0x04.
            UInt32 math = (UInt32)(volume * 100);
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.USBCOM_VOLUME_GAINSHIFT;
            _outbuf[2] = (byte)RECOrderCommands.ROC_CONFIG_VOLUME_GAINSHIFT_SWITCH_VALUE;
            _outbuf[4] = (byte)(math & 0xFF);
            _outbuf[5] = (byte)((math >> 8) & 0xFF);
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                if (_inbuf[1] == 1)
                {
                    try
                    {
                        // The reply holds the switch value as a little-endian float in bytes 3 to
                        // 6, decoded the same way as in ReadCalibration.
                        uint floatVal = _inbuf[3] + (uint)256 * _inbuf[4] + (uint)65536 * _inbuf[5] + (uint)16777216 * _inbuf[6];
                        switchValue = BitConverter.ToSingle(BitConverter.GetBytes((int)floatVal), 0);
                        retVal = true;
                    }
                    catch
                    {
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sends one side's offset and factor as two 4-byte floats in bytes 4 to 11, in
        /// BitConverter byte order, which ReadCalibration reads back as little-endian. Succeeds
        /// when reply byte 1 is 1.
        /// </summary>
        public bool WriteCalibration(bool leftSide, float calOffset, float calFactor)
        {
            bool fReturn = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)(DIYUSBCommands.USBCOM_VOLUME_CALIBRATION);
            if (leftSide)
                _outbuf[2] = (byte)(RECOrderCommands.ROC_CONFIG_VOLUME_CALIBRATION_LEFT);
            else
                _outbuf[2] = (byte)(RECOrderCommands.ROC_CONFIG_VOLUME_CALIBRATION_RIGHT);
            byte[] floatValue = BitConverter.GetBytes(calOffset);
            byte[] floatFactor = BitConverter.GetBytes(calFactor);
            int ix = 0;
            int bix = 4;
            // copy in order that we will get when we read the value in arm (that is otherwise reversed, see test on ReadCalibration when code does not match)
            for (ix = 0; ix < 4; ix++)
                _outbuf[bix++] = floatValue[ix];
            for (ix = 0; ix < 4; ix++)
                _outbuf[bix++] = floatFactor[ix];
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, UPDATE_RECORD_ROOM_SIZE))
            {
                // check for response success   (test for part of tag?)
                if (_inbuf[1] == 1)
                {
                    fReturn = true;
                }
            }
            // The 100 ms pause follows every call, successful or not, before the caller can send
            // the next command.
            Thread.Sleep(100);
            return fReturn;
        }

        /// <summary>
        /// Asks for Count log records starting at index; Count is capped at 6, and 0 returns null
        /// without asking. A reply status of 1 or 2 is accepted. Records follow from byte 3 in
        /// 8-byte steps: build, minor, major, the signed result and a little-endian timestamp, and
        /// a zero timestamp ends the list early. Example: record 1 starts at byte 11 with its
        /// timestamp in bytes 15 to 18. Without an accepted reply the result is null.
        /// </summary>
        public List<UpdateLogRecord> ReadUpdateLogRecords(int index, int Count)
        {
            List<UpdateLogRecord> result = null;
            if (Count > 6)
            {
                Count = 6;
            }
            if (Count == 0)
            {
                return null;
            }
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.OEMUSBCOM_UPDATELOG;
            _outbuf[2] = (byte)OEMRECOrderCommands.ROC_CONFIG_READ_LOG_RECORDS;
            // The index is split around the count, low byte in 3 and high byte in 5: index 300
            // sends 0x2C and 0x01.
            _outbuf[3] = (byte)(index);
            _outbuf[4] = (byte)Count;
            _outbuf[5] = (byte)(index >> 8);
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 100))
            {
                if ((_inbuf[1] == 1) || (_inbuf[1] == 0x02)) // Second condition checks on EOF record
                {
                    int byteIx = 0;

                    result = new List<UpdateLogRecord>(Count);
                    for (int i = 0; i < Count; i++)
                    {
                        uint nrOfSecondsSince2022 = _inbuf[byteIx + 7] + (uint)256 * _inbuf[byteIx + 8] + (uint)65536 * _inbuf[byteIx + 9] + (uint)16777216 * _inbuf[byteIx + 10];
                        if (nrOfSecondsSince2022 == 0)
                        {
                            break;
                        }
                        UpdateLogRecord newLogRecord = new UpdateLogRecord();       // add new record to the list
                        newLogRecord.versionBCD.build = _inbuf[byteIx + 3];
                        newLogRecord.versionBCD.minor = _inbuf[byteIx + 4];
                        newLogRecord.versionBCD.major = _inbuf[byteIx + 5];
                        newLogRecord.versionBCD.updateResult = (UpdateResult)(sbyte)_inbuf[byteIx + 6];
                        newLogRecord.secondsSince2022 = nrOfSecondsSince2022;
                        result.Add(newLogRecord);
                        byteIx += 8;            // length of update log record is 8 bytes
                    }
                }
            }
            return result;
        }

        // This function writes a single update record into the first 12 bytes of the data table
        public bool WriteUpdateLogRecord(int majorVersion, int minorVersion, int buildVersion, UpdateResult updateResult)
        {
            // The record fills bytes 4 to 11: build, minor, major, the result as one byte (-10
            // becomes 0xF6), and the current time in device seconds, little-endian. True when
            // reply byte 1 is 1.
            bool retVal = false;
            UpdateLogRecord newLogRecord = new UpdateLogRecord();           // add new record to the list
            newLogRecord.versionBCD.build = (byte)buildVersion;
            newLogRecord.versionBCD.minor = (byte)minorVersion;
            newLogRecord.versionBCD.major = (byte)majorVersion;
            newLogRecord.versionBCD.updateResult = updateResult;
            newLogRecord.SetRecordTime(DateTime.Now);
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)DIYUSBCommands.OEMUSBCOM_UPDATELOG;
            _outbuf[2] = (byte)OEMRECOrderCommands.ROC_CONFIG_WRITE_LOG_RECORD;
            _outbuf[4] = newLogRecord.versionBCD.build;         // order required by the embedded software module
            _outbuf[5] = newLogRecord.versionBCD.minor;
            _outbuf[6] = newLogRecord.versionBCD.major;
            _outbuf[7] = (byte)newLogRecord.versionBCD.updateResult;
            _outbuf[8] = (byte)(newLogRecord.secondsSince2022 & 0xFF);
            _outbuf[9] = (byte)((newLogRecord.secondsSince2022 >> 8)  & 0xFF);
            _outbuf[10] = (byte)((newLogRecord.secondsSince2022 >> 16) & 0xFF);
            _outbuf[11] = (byte)(( newLogRecord.secondsSince2022>>24) & 0xFF);
            if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 250))
            {
                // check for response success
                if (_inbuf[1] == 1)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Creates or overwrites a log file next to the bundle file with the same name and a ".log"
        /// extension, so a bundle "update.ini" gets "update.log". It writes the offered version,
        /// the current time in US format and the device serial. On any failure the name is cleared,
        /// which makes AddToLog write nothing for the rest of the update.
        /// </summary>
        public bool StartUpdateLog()
        {
            bool result = true;

            this._logFilename = System.IO.Path.ChangeExtension(System.IO.Path.Combine(this._bundleFilePath, this._bundleUpdateFilename), ".log");

            try {
                // The serial is asked from the device only when not cached, and "not available" is
                // written instead when the device gives none.
                if (string.IsNullOrEmpty(_idSerialNumber))
                {
                    ReadSerialNumberStr();
                }
                if (string.IsNullOrEmpty(_idSerialNumber))
                {
                    _idSerialNumber = "not available";
                }
                CultureInfo cultureInfoUS = CultureInfo.CreateSpecificCulture("en-US");
                using (StreamWriter sw = File.CreateText(_logFilename))
                {
                    sw.WriteLine("Update v{0}.{1}.{2} started at {3}", _newMajorVersion, _newMinorVersion, _newBuildVersion, DateTime.Now.ToString("f", cultureInfoUS));
                    sw.WriteLine("Serialnumber: {0}", _idSerialNumber);
                }
            }
            catch
            {
                result = false;
                _logFilename = "";
            }
            return result;
        }

        /// <summary>
        /// Appends one line. Without a log file name it writes nothing and still returns true;
        /// write errors are caught and give false.
        /// </summary>
        public bool AddToLog(string str)
        {
            bool result = true;
            if (!string.IsNullOrEmpty(_logFilename))
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(_logFilename))
                    {
                        sw.WriteLine(str);
                    }
                }
                catch
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the whole log text, or "" when no log is set. Unlike the writing methods it does
        /// not catch file errors.
        /// </summary>
        public string ReadUpdateLogResult()
        {
            string strResult = null;
            if (!string.IsNullOrEmpty(_logFilename))
            {
                using (StreamReader sr = new StreamReader(_logFilename))
                {
                    strResult = sr.ReadToEnd();
                }
            }
            else
            {
                strResult = "";
            }
            return strResult;
        }

        /// <summary>
        /// Picks the bus-master command from main's state: the OEM command when main runs its
        /// application (status 0), the config-data variant when it is in its bootloader (status 1).
        /// A negative status returns false at once and leaves the update result alone. Up to three
        /// attempts: a missing reply waits 250 ms first, and a reply whose byte 1 is not 1 is
        /// retried at once. Failure records CCMD_MODULE_SETUP_FAILURE.
        /// </summary>
        public bool SetMainBusController()
        {
            bool isBusMaster = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];

            int mainboardStatus = GetModuleStatus(ModuleHardwareAddress.HW_ADDRESS_MAIN);
            _outbuf[0] = 0x00;
            if (mainboardStatus == 0)
            {
                _outbuf[1] = (byte)OEMUSBCommands.OEMUSBCOM_SET_BUSMASTER;
            }
            else if (mainboardStatus == 1)
            {
                _outbuf[1] = (byte)DIYUSBCommands.USBCOM_CONFIG_DATA;
                _outbuf[2] = (byte)RECOrderCommands.ROC_CONFIG_HPX_SET_BUSMASTER;
            }
            else
            {
                return false;
            }
            int count = 0;
            while (!isBusMaster && ++count <= 3)
            {
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 1000))
                {
                    // check for response success
                    if (_inbuf[1] == 1)
                    {
                        isBusMaster = true;
                    }
                }
                else
                {
                    Thread.Sleep(250);
                }
            }
            if (!isBusMaster)
            {
                _updateResultStr = "Failed to setup main module";
                _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
            }
            return isBusMaster;
        }

        /// <summary>
        /// Same three-attempt pattern as SetMainBusController, with a single release command
        /// whatever mode main is in; Close calls it before the read thread stops.
        /// </summary>
        public bool ReleaseMainBusController()
        {
            bool stopped = false;
            byte[] _outbuf = new byte[USB_2_ARM_BUFFER_LENGTH];
            byte[] _inbuf = new byte[ARM_2_USB_BUFFER_LENGTH];
            _outbuf[0] = 0x00;
            _outbuf[1] = (byte)OEMUSBCommands.OEMUSBCOM_RELEASE_BUSMASTER;
            int count = 0;
            while (!stopped && ++count <= 3)
            {
                if (ReadAfterWriteUsbCommand(ref _outbuf, ref _inbuf, 1000))
                {
                    // check for response success
                    if (_inbuf[1] == 1)
                    {
                        stopped = true;
                    }
                }
                else
                {
                    Thread.Sleep(250);
                }
            }
            if (!stopped)
            {
                _updateResultStr = "Failed to release main busmaster";
                _updateResult = UpdateResult.CCMD_MODULE_SETUP_FAILURE;
            }
            return stopped;
        }

        /// <summary>
        /// Formats data as an Intel-hex line: ':' followed by the count, a four-digit address, the
        /// type, the data and the two's-complement checksum, all in upper-case hex. lineLen caps
        /// the data used: 0 takes none, which with type 0x01 gives the standard ":00000001FF", and
        /// 1 takes only the first byte. Callers here pass lineLen 0, 1 or 16 with a 16-byte buffer,
        /// so each call yields one line.
        /// </summary>
        private string CreateHexLine(int address, in byte[] data, IntelHexRecordType hexRecordType, int lineLen = 0x10)
        {
            StringBuilder lineBuilder = new StringBuilder(READ_TIMEOUT_MSECS);
            int  i, Checksum;

            var recordType = (byte)hexRecordType;

            int hexLineLen = 0;
            int ix = 0;
            int totalToWriteLen = data.Length;
            if (lineLen == 0)                               // Special case, add a line will all data included, this is black magic for some modules ;-)
            {
                totalToWriteLen = 0;
            }
            else
            {
                if (totalToWriteLen > lineLen)
                {
                    totalToWriteLen = lineLen;
                }
            }
            do   // special case: data.length can be 0
            {
                if (ix > 0)
                {
                  lineBuilder.Append("\r");
                }
                if (totalToWriteLen > lineLen)                      // still more portions to go!
                {
                    hexLineLen = lineLen;
                    totalToWriteLen = totalToWriteLen - lineLen;
                }
                else
                {
                    hexLineLen = totalToWriteLen;
                    totalToWriteLen = 0;
                }

                lineBuilder.Clear();
                lineBuilder.Append(":");
                lineBuilder.Append(hexLineLen.ToString("X2"));       // data length
                lineBuilder.Append((address).ToString("X4"));
                lineBuilder.Append(recordType.ToString("X2"));
                if (hexLineLen > 0)
                {
                    lineBuilder.Append(BitConverter.ToString(data, ix, hexLineLen).Replace("-", ""));
                }
                // Example: the program-mode line for front SPI memory sums 1 + 0 + 0 + 0x81 + 0x22
                // = 0xA4, giving a checksum of 0x5C.
                Checksum = hexLineLen + (address >> 8 & 0xFF) + (address & 0xFF) + recordType;

                for (i = 0; i < hexLineLen; i++)
                {
                    Checksum += data[ix + i];                   // control byte for the UART
                }
                ix = ix + lineLen;                            // index for the next portion to copy
                Checksum = -Checksum & 0xFF;
                lineBuilder.Append(Checksum.ToString("X2"));
            } while (totalToWriteLen > 0);
            return lineBuilder.ToString();
        }

        /******************************************************
         * SPI (EEPROM) microphone common section
         */

        public bool SetFrontSPImemory(string filename)
        {
            // Load data file (intel-hex)  : taken from .ihx file 
            // Convert to binary data      : only the data to download
            // prepare data to front       : first(!) send the count (new start address; added -32 bytes of the 256 byte EEPROM buffer) send 64(?) first bytes, then the rest of the bytes
            // Send data to front
            // the end
            bool result = true;
            // Builds and sends an SPI memory upload to the front: main becomes bus master, the
            // front is reset into its bootloader and prepared, and then the list of lines goes out
            // in program mode. The list is a generated info header (type 0x80), a program-mode
            // line that selects PGM_FRONT_SPI_MEMORY, each line of the file that starts with ':'
            // and is longer than 10 characters, and a generated end-of-file record. Lines not
            // starting with ':' are ignored. Any failed stage returns false.
            List<string> ihLines = new List<string>();
            if (File.Exists(filename))                                              // check the file
            {
                if (SetMainBusController())                                         //  Make sure the main-module is in 'controller' and in bootloader mode
                {
                    if (StartBootloader(ModuleHardwareAddress.HW_ADDRESS_FRONT))
                    {
                        if (PrepareUpdate(ModuleHardwareAddress.HW_ADDRESS_FRONT) == UpdateResult.CCMD_OK)
                        {                                                               // Make sure the front EEPROM update is ready to go (there is a handshake!) 
                            byte[] buffer = new byte[16];
                            buffer[0] = (byte)IntelHexPGMType.PGM_FRONT_SPI_MEMORY;
                            // With one data byte of 0x22 this gives ":01000081225C", the line
                            // SendFile would also match as front SPI memory.
                            ihLines.Add(CreateHexLine(0, buffer, IntelHexRecordType.INTEL_HEX_PGMMODE_TYPE, 1));

                            using (StreamReader sr = File.OpenText(filename))       // open the file
                            {
                                string inFileLine;
                                // first read lines and collect the data bytes (without any linefeed or CRC characters). Take care for null bytes on the end-of-file
                                while ((inFileLine = sr.ReadLine()) != null)
                                {
                                    if (inFileLine.Length > 0)                                           // Can it ever be null/empty?
                                    {
                                        if (inFileLine.StartsWith(":"))
                                        {
                                            // Lines of 10 characters or fewer mark the file as
                                            // faulty, and a faulty file is not sent.
                                            if (inFileLine.Length > 10)           // this is a data-line (10 is minimum length for a limit indicator (:..0000) )
                                            {
                                                ihLines.Add(inFileLine);          // add the line
                                            } else
                                            {
                                                result = false;                 // error in file
                                            }
                                        }
                                    }
                                }
                                // When the file gave no usable line, nothing is sent and the
                                // result stays true unless a short line already set it false.
                                if (ihLines.Count > 1)      // one line for PGM mode is present always, beside the intel-hex data of 'zero length', we need data!
                                {
                                    buffer[0] = 0;
                                    ihLines.Add(CreateHexLine(0, buffer,IntelHexRecordType.INTEL_HEX_ENDOFFILE_RECORD, 0));                           // add end of file record
                                    // Counted before the info header is inserted: a file of 10
                                    // data lines gives 1 program-mode line + 10 + 1 end-of-file
                                    // record = 12, stored little-endian in header bytes 0 to 3.
                                    int fileDataSize = ihLines.Count;           // nr of lines is remaining nr of bytes (even info line included)

                                    // Now add information about the full message length (fileDataSize)
                                    buffer[0] = (byte)(fileDataSize & 0xFF);
                                    buffer[1] = (byte)(fileDataSize >> 8 & 0xFF);
                                    buffer[2] = (byte)(fileDataSize >> 16 & 0xFF);
                                    buffer[3] = (byte)(fileDataSize >> 24 & 0xFF);
                                    // reserved for versioning
                                    buffer[4] = 0;
                                    buffer[5] = 0;
                                    buffer[6] = 0;
                                    buffer[7] = 0;
                                    // identification of the data block
                                    buffer[8] = (byte)'D';
                                    buffer[9] = (byte)'I';
                                    buffer[10] = (byte)'Y';
                                    buffer[11] = (byte)'P';
                                    buffer[12] = (byte)'R';
                                    buffer[13] = (byte)'E';
                                    buffer[14] = (byte)'-';
                                    // The header ends with the text "DIYPRE-" and the module's
                                    // address digit, '2' for the front.
                                    buffer[15] = (byte)bin2hex[(int)ModuleHardwareAddress.HW_ADDRESS_FRONT >> 4];
                                    // Inserted at position 0, so the module gets the header with
                                    // the line count before any data.
                                    ihLines.Insert(0, CreateHexLine(0, buffer, IntelHexRecordType.INTEL_HEX_INFO_TYPE, 16));
                                    // these lines form the intel-hex header, which will be added separately, without line length information

                                    // and send, unless the file was faulty; the first line that fails ends it
                                    for (int ix = 0; ix < ihLines.Count && result; ix++)
                                    {
                                        // SendUpdateHexLine decodes and checksum-checks each line
                                        // again before it goes out, and the loop condition stops
                                        // at the first failure.
                                        if (SendUpdateHexLine(ModuleHardwareAddress.HW_ADDRESS_FRONT, ihLines[ix], true) != UpdateResult.CCMD_OK)
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            result = false;                                 // the front did not take the init command
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;       // error in main module    
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same sequence as SetFrontSPImemory, aimed at the digin: bus master, digin bootloader,
        /// prepare, then the header, a program-mode line that selects PGM_DIGIN_SPI_MEMORY, the
        /// file's data lines and an end-of-file record, sent in order until one fails.
        /// </summary>
        public bool SetDIGINSPImemory(string filename)
        {
            bool result = true;
            List<string> ihLines = new List<string>();
            if (File.Exists(filename))                                              // check the file
            {
                if (SetMainBusController())                                         //  Make sure the main-module is in 'controller' and in bootloader mode
                {
                    if (StartBootloader(ModuleHardwareAddress.HW_ADDRESS_DIGIN))
                    {
                        if (PrepareUpdate(ModuleHardwareAddress.HW_ADDRESS_DIGIN) == UpdateResult.CCMD_OK)
                        {                                                               // Make sure the digin EEPROM update is ready to go (there is a handshake!) 
                            byte[] buffer = new byte[16];
                            buffer[0] = (byte)IntelHexPGMType.PGM_DIGIN_SPI_MEMORY;
                            // With one data byte of 0x32 this gives ":01000081324C", since 1 +
                            // 0x81 + 0x32 = 0xB4 and its complement is 0x4C.
                            ihLines.Add(CreateHexLine(0, buffer, IntelHexRecordType.INTEL_HEX_PGMMODE_TYPE, 1));

                            using (StreamReader sr = File.OpenText(filename))       // open the file
                            {
                                string inFileLine;
                                // first read lines and collect the data bytes (without any linefeed or CRC characters). Take care for null bytes on the end-of-file
                                while ((inFileLine = sr.ReadLine()) != null)
                                {
                                    if (inFileLine.Length > 0)                                           // Can it ever be null/empty?
                                    {
                                        if (inFileLine.StartsWith(":"))
                                        {
                                            if (inFileLine.Length > 10)           // this is a data-line (10 is minimum length for a limit indicator (:..0000) )
                                            {
                                                ihLines.Add(inFileLine);          // add the line
                                            }
                                            else
                                            {
                                                result = false;                 // error in file
                                            }
                                        }
                                    }
                                }
                                if (ihLines.Count > 1)      // one line for PGM mode is present always, beside the intel-hex data of 'zero length', we need data!
                                {
                                    buffer[0] = 0;
                                    ihLines.Add(CreateHexLine(0, buffer, IntelHexRecordType.INTEL_HEX_ENDOFFILE_RECORD, 0));                           // add end of file record
                                    // Example: 50 data lines give 1 + 50 + 1 = 52 for the header.
                                    int fileDataSize = ihLines.Count;           // nr of lines is remaining nr of bytes (even info line included)

                                    // Now add information about the full message length (fileDataSize)
                                    buffer[0] = (byte)(fileDataSize & 0xFF);
                                    buffer[1] = (byte)(fileDataSize >> 8 & 0xFF);
                                    buffer[2] = (byte)(fileDataSize >> 16 & 0xFF);
                                    buffer[3] = (byte)(fileDataSize >> 24 & 0xFF);
                                    // reserved for versioning
                                    buffer[4] = 0;
                                    buffer[5] = 0;
                                    buffer[6] = 0;
                                    buffer[7] = 0;
                                    // identification of the data block
                                    buffer[8] = (byte)'D';
                                    buffer[9] = (byte)'I';
                                    buffer[10] = (byte)'Y';
                                    buffer[11] = (byte)'P';
                                    buffer[12] = (byte)'R';
                                    buffer[13] = (byte)'E';
                                    buffer[14] = (byte)'-';
                                    // 0x30 >> 4 is 3, so the header text ends in '3'.
                                    buffer[15] = (byte)bin2hex[(int)ModuleHardwareAddress.HW_ADDRESS_DIGIN >> 4];
                                    ihLines.Insert(0, CreateHexLine(0, buffer, IntelHexRecordType.INTEL_HEX_INFO_TYPE, 16));
                                    // these lines form the intel-hex header, which will be added separately, without line length information

                                    // and send, unless the file was faulty; the first line that fails ends it
                                    for (int ix = 0; ix < ihLines.Count && result; ix++)
                                    {
                                        if (SendUpdateHexLine(ModuleHardwareAddress.HW_ADDRESS_DIGIN, ihLines[ix], true) != UpdateResult.CCMD_OK)
                                        {
                                            result = false;
                                        }
                                    }
                                }
                            }

                       }
                        else
                        {
                            result = false;                                 // the DIGIN did not take the init command
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;       // error in main module    
                }
            }
            else
            {
                result = false;
            }
            return result;
        }
        #endregion
    }
}
