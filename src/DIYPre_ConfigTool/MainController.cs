/*
 * Ties a HID device scanner to a downloadable firmware update bundle. The constructor starts a
 * HidScanner with three scan filters and routes its attach/detach events through deviceAttachEvent
 * to the caller's callback. RetrieveUpdateFiles downloads the bundle zip, plus an allow-list for
 * OEM devices, into the application-data folder and unpacks it. It then sets an event that
 * WaitForHttpsToComplete blocks on. ExtractFirmwareVersions reads the ini-style update info file,
 * checks that each firmware file it names is present, and then either copies the bundle into BAK
 * or falls back to the earlier BAK copy. Release notes and OEM allow-list checks read the state
 * those steps leave behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HIDInterface;

namespace DIYPre_ConfigTool
{
    /// <summary>
    /// Holds the scanner, the bundle paths and versions, and the OEM allow-list for the whole
    /// session. Methods depend on earlier calls: the version getters, BundleFilePath and the
    /// release-notes methods only hold meaningful values after ExtractFirmwareVersions has run.
    /// </summary>
    public class MainController
    {
        /// <summary>
        /// Subfolder of the roaming application-data folder where bundles are unpacked; OEM bundles
        /// go one level deeper, in an "OEM" subfolder.
        /// </summary>
        private const string PREAMP_FOLDERNAME = "PREAMP";
        private const string PREAMP_NAME_PREFIX = "PreAmp";
        /// <summary>
        /// Release notes are looked up under this name directly inside BundleFilePath.
        /// </summary>
        private const string RELEASENOTES_FILENAME = "releaseNotes.txt";

        // HID Driver
        private HidScanner _hidDriver = null;
        /// <summary>
        /// Filters passed to HidScanner, filled once in the constructor.
        /// </summary>
        private List<UsbScanFilter> _usbScanFilter = null;
        /// <summary>
        /// Outside listener that deviceAttachEvent forwards every attach and detach to.
        /// </summary>
        private attachDetachEvent _attachDetachCallback = null;

        // ui
        private MainForm _mainForm = null;

        // bundleInformation
        private string _bundleFilePath = null;

        /// <summary>
        /// Version of the bundle in the BAK folder, read by ExtractFirmwareVersions; -1 means no
        /// readable backup was found.
        /// </summary>
        private int _lastMajorVersion = -1;
        private int _lastMinorVersion = -1;
        private int _lastBuildVersion = -1;

        /// <summary>
        /// Full path of the update info (.upd) file that ExtractFirmwareVersions chose; it switches
        /// to the BAK file when it falls back.
        /// </summary>
        private string _updateInfoFilename = null;
        /// <summary>
        /// When set, ExtractFirmwareVersions uses this file and its folder in place of searching
        /// the application-data folder.
        /// </summary>
        private string _forcedBundleUpdateFile = null;

        /// <summary>
        /// Version read from the current update info file, or copied from the backup version on
        /// fallback; -1 until then.
        /// </summary>
        private int _newMajorVersion = -1;
        private int _newMinorVersion = -1;
        private int _newBuildVersion = -1;

        /// <summary>
        /// Manual-reset event: stays set once RetrieveUpdateFiles finishes, so callers must use
        /// ResetHttpsEvent before a new retrieval, or WaitForHttpsToComplete returns at once.
        /// </summary>
        private ManualResetEvent _signalHttpsEvent = new ManualResetEvent(false);

        private string _pcbSerialnumber = null;

        /// <summary>
        /// Allow-list of OEM ids and bundle URLs filled by RetrieveUpdateFiles and searched by
        /// oemCustomerAllowed.
        /// </summary>
        private List<oemConfigRecord> _oemConfigRecords = null;

        public const string DefaultUserId = "";
        public const string DefaultUserName = "";


        /// <summary>
        /// Builds the three scan filters, then creates the scanner last so that it gets the
        /// finished filter list and this object's deviceAttachEvent as its handler. The
        /// synchronization context current at construction is passed to the scanner, so the thread
        /// that constructs this object matters.
        /// </summary>
        public MainController(attachDetachEvent attachDetachCallback, MainForm aMainForm, int scanIntervalMillisecs = 250)
        {
            _mainForm = aMainForm;

            _attachDetachCallback += attachDetachCallback;
            _usbScanFilter = new List<UsbScanFilter>();
            _usbScanFilter.Add(new UsbScanFilter(13406, 2000));
            _usbScanFilter.Add(new UsbScanFilter(13406, 2002));
            _usbScanFilter.Add(new UsbScanFilter(1240, 65417));

            _pcbSerialnumber = null;
            _oemConfigRecords = new List<oemConfigRecord>();

            _hidDriver = new HidScanner(_usbScanFilter, new attachDetachEvent(deviceAttachEvent), SynchronizationContext.Current, scanIntervalMillisecs);
        }

        public void Close()
        {
            // Scanning stops first so no new attach events arrive while the devices are told to
            // disconnect and the driver is closed.
            disableScanner();
            _hidDriver.SendDisconnectToAllDevices();

            _hidDriver.Close();
        }

        public string UpdateInfoFilename
        {
            get { return _updateInfoFilename; }
            set { _updateInfoFilename = value; }
        }

        public string ForcedBundleUpdateFile
        {
            get { return _forcedBundleUpdateFile; }
            set { _forcedBundleUpdateFile = value; }
        }

        public string PcbSerialnumber
        {
            get { return _pcbSerialnumber; }
            set { _pcbSerialnumber = value; }
        }

        public string BundleFilePath
        {
            get { return _bundleFilePath; }
        }

        public int LastMajorVersion
        {
            get { return _lastMajorVersion; }
        }

        public int LastMinorVersion
        {
            get { return _lastMinorVersion; }
        }

        public int LastBuildVersion
        {
            get { return _lastBuildVersion; }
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

        /// <summary>
        /// Stored on the main form, not here; reads as false and writes are dropped when there is
        /// no form.
        /// </summary>
        public bool NewVersionInformed
        {
            get
            {
                if (_mainForm == null) return false;
                return _mainForm.NewVersionInformed;
            }
            set { if (_mainForm != null) _mainForm.NewVersionInformed = value; }
        }

        /// <summary>
        /// Downloads one file from the update server into aFilePath and returns true only when the
        /// file was fetched, its first four bytes passed the signature check, and it was written to
        /// disk. The base URL comes from the PREAMP_UPDATE_URL environment variable, and a built-in
        /// default is used when that is unset. Every failure, including no network, a non-success
        /// status or an I/O error, ends as false rather than an exception. Being static, it needs
        /// no controller instance.
        /// </summary>
        public static async Task<bool> readReleaseFile(string aFilePath, string aFilename)
        {
            bool result = true;

            bool isZipFile = false;
            bool isDatFile = false;

            // Only the exact lowercase extensions ".zip" and ".dat" are recognised. For any other
            // name both flags stay false, so a download whose first four bytes are read cannot
            // pass the signature check.
            string ext = Path.GetExtension(aFilename);
            if (ext.Equals(".zip")) isZipFile = true;
            else if (ext.Equals(".dat")) isDatFile = true;

            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    using (var client = new HttpClient())
                    {
                        Stream inStream = null;
                        var response = await client.GetAsync((Environment.GetEnvironmentVariable("PREAMP_UPDATE_URL") ?? "https://updates.vendor.example/preamp/") + aFilename);

                        // Throws on a non-success status; the outer catch turns that into a false
                        // result.
                        response.EnsureSuccessStatusCode();

                        inStream = await response.Content.ReadAsStreamAsync();

                        inStream.Seek(0, SeekOrigin.Begin);

                        // The first four bytes are checked before anything is written. A ".zip"
                        // must start with the standard ZIP local-file-header signature, and a
                        // ".dat" must start with its own fixed four-byte signature.
                        bool compareMagicBytes = (4 < inStream.Length);
                        var zipStartSignature = new byte[4];

                        if (inStream.Read(zipStartSignature, 0, zipStartSignature.Length) == zipStartSignature.Length)
                        {
                            compareMagicBytes = ((isZipFile && zipStartSignature[0] == 0x50 && zipStartSignature[1] == 0x4b && zipStartSignature[2] == 0x03 && zipStartSignature[3] == 0x04) ||
                                                 isDatFile && ((zipStartSignature[0] == 0x4f && zipStartSignature[1] == 0x45 && zipStartSignature[2] == 0x4d && zipStartSignature[3] == 0x20)));
                        }

                        if (compareMagicBytes)
                        {
                            FileStream aFileStream = null;
                            string aFullFilename = Path.Combine(aFilePath, aFilename);

                            try
                            {
                                // An old copy is deleted before the new one is created. When there
                                // is none, the folder is created instead; CreateDirectory does
                                // nothing if it already exists.
                                if (File.Exists(aFullFilename)) File.Delete(aFullFilename);
                                else Directory.CreateDirectory(aFilePath);

                                aFileStream = File.Create(aFullFilename);

                                // Rewinds past the four signature bytes read above so the saved
                                // file is complete.
                                inStream.Seek(0, SeekOrigin.Begin);
                                inStream.CopyTo(aFileStream);

                                await aFileStream.FlushAsync();
                            }
                            catch (Exception)
                            {
                                result = false;
                            }
                            finally
                            {
                                // Closed in finally so the file handle is released even when the
                                // copy fails part way.
                                if (aFileStream != null) aFileStream.Close();
                            }
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
                else
                {
                    result = false;                 // nothing downloaded
                }
            }
            catch (Exception)                       // an HTTP error, a timeout or a cancelled download
            {
                result = false;
            }
            return result;
        }


        /// <summary>
        /// Runs the download on a thread-pool thread through Task.Run, so the download does not
        /// start on the caller's synchronization context.
        /// </summary>
        private async Task<bool> GetHttpFile(string outputPath, string outputFilename)
        {
            return (await Task.Run(async () => { return await readReleaseFile(outputPath, outputFilename); }));
        }

        /// <summary>
        /// Deletes the .hex, .upd and .txt files in sourceDir, plus .zip files unless
        /// removeZipfileAlso is false; the extension match ignores case. It returns false if any
        /// delete fails, and files after the failing one are then left in place.
        /// </summary>
        private bool RemoveFiles(string sourceDir, bool removeZipfileAlso = true)
        {
            bool result = true;

            //Get files of specified directory
            DirectoryInfo dir = new DirectoryInfo(sourceDir);

            try
            {

                foreach (FileInfo file in dir.GetFiles())
                {
                    switch (Path.GetExtension(file.Name).ToLower())
                    {
                        case ".hex":
                        case ".upd":
                        case ".txt":
                            file.Delete();
                            break;
                        case ".zip":
                            if (removeZipfileAlso) file.Delete();
                            break;
                    }
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the first match from Directory.GetFiles, which includes the folder path, or null
        /// when the folder is missing or nothing matches. Which file comes first among several
        /// matches is up to the file system.
        /// </summary>
        private string FindFirstFilename(string folder, string filter)
        {
            string result = null;
            if (Directory.Exists(folder))
            {
                string[] files = Directory.GetFiles(folder, filter);
                if (files.Length != 0)
                {
                        result = files[0];
                }
            }
            return result;
        }

        /// <summary>
        /// Creates destinationDir if needed and copies the .hex, .upd, .zip and .txt files into it,
        /// overwriting same-named files; it returns false on the first failure.
        /// </summary>
        private bool CopyFilesToBakFolder(string sourceDir, string destinationDir)
        {
            bool result = true;

            //Get files of specified directory
            DirectoryInfo dir = new DirectoryInfo(sourceDir);

            // Get Files & Copy
            try
            {
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                foreach (FileInfo file in dir.GetFiles())
                {
                    string ext = Path.GetExtension(file.Name).ToLower();
                    if ((ext == ".hex") || (ext == ".upd") || (ext == ".zip") || (ext == ".txt"))
                    {
                        File.Copy(Path.Combine(sourceDir, Path.GetFileName(file.Name)),
                                                       Path.Combine(destinationDir, Path.GetFileName(file.Name)), true);
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Reports true unless both files exist and their MD5 hashes, compared as lowercase hex
        /// strings, are equal; a missing file therefore counts as different.
        /// </summary>
        private bool FilesDiffer(string file1, string file2)
        {
            bool isDifferent = true;

            if (File.Exists(file1) && File.Exists(file2))
            {
                using (MD5 md5 = MD5.Create())
                {
                    string file1_MD5;
                    using (FileStream fs1_MD5 = File.OpenRead(file1))
                    {
                        try
                        {
                            file1_MD5 = BitConverter.ToString(md5.ComputeHash(fs1_MD5)).ToLowerInvariant();
                        }
                        catch(Exception)
                        {
                            // The two failure values differ ("1" and "2"), so a read error on
                            // either file always makes the files compare as different.
                            file1_MD5 = "1" ; // unmatch
                        }
                    }

                    string file2_MD5;
                    using (FileStream fs2_MD5 = File.OpenRead(file2))
                    {
                        try
                        {
                            file2_MD5 = BitConverter.ToString(md5.ComputeHash(fs2_MD5)).ToLowerInvariant();
                        }
                        catch (Exception)
                        {
                            file2_MD5 = "2" ; // unmatch
                        }
                    }
                    isDifferent = !(String.Equals(file1_MD5, file2_MD5));
                }
            }

            return isDifferent;
        }
        /// <summary>
        /// Finds the current and backup update info files, reads the version for this hardware
        /// revision from each, and checks that every firmware file the current one names exists. On
        /// success it copies the bundle into BAK. On failure with a readable backup, it points
        /// BundleFilePath, UpdateInfoFilename and the New* versions at the backup, but still
        /// returns false.
        /// </summary>
        public bool ExtractFirmwareVersions(float hardwareVersion, bool OEMDevice)
        {
            bool result = true;
            string bakFolderPath = null;


            if (_forcedBundleUpdateFile == null)
            {
                if (OEMDevice)
                {
                    _bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(PREAMP_FOLDERNAME,"OEM"));
                }
                else
                {
                    _bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PREAMP_FOLDERNAME);
                }
                bakFolderPath = Path.Combine(_bundleFilePath, "BAK");
            }
            else
            {
                _bundleFilePath = Path.GetDirectoryName(_forcedBundleUpdateFile);
                // With a forced file, the backup folder is always the non-OEM BAK folder, whatever
                // OEMDevice is.
                bakFolderPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PREAMP_FOLDERNAME), "BAK");
            }

            string bakUpdateInfoFilename = FindFirstFilename(bakFolderPath, "PreAmp*.upd");
            bool oldBakFileExists = false;
            bool newFileExists = false;
            IniFile iniFile = null;

            // The hardware version is formatted with one decimal in invariant culture, so 2f gives
            // "BUNDLEINFO-HW2.0" regardless of the user's decimal separator.
            string hwSection = "BUNDLEINFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(bakUpdateInfoFilename) && File.Exists(bakUpdateInfoFilename))
            {
                iniFile = new IniFile(bakUpdateInfoFilename);
                string version = iniFile.IniReadString(hwSection, "Version", "");
                string[] versionNumbers = version.Split('.');
                // Only a three-part version such as "1.4.12" is used; "1.4" or a missing key is
                // skipped and leaves the backup marked absent.
                if (versionNumbers.Length == 3)
                {
                    try
                    {
                        _lastMajorVersion = int.Parse(versionNumbers[0]);
                        _lastMinorVersion = int.Parse(versionNumbers[1]);
                        _lastBuildVersion = int.Parse(versionNumbers[2]);
                        oldBakFileExists = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }

            if (string.IsNullOrEmpty(_forcedBundleUpdateFile))
            {
                _updateInfoFilename = FindFirstFilename(_bundleFilePath, "PreAmp*.upd");
            }
            else
            {
                _updateInfoFilename = _forcedBundleUpdateFile;
            }

            if (!string.IsNullOrEmpty(_updateInfoFilename) && File.Exists(_updateInfoFilename))
            {
                // FindFirstFilename returns an absolute path here, and Path.Combine returns a
                // rooted second argument unchanged, so this opens that file as found.
                iniFile = new IniFile(Path.Combine(_bundleFilePath, _updateInfoFilename));
                string version = iniFile.IniReadString(hwSection, "Version", "");
                iniFile.IniReadString(hwSection, "Timestamp", "20000101-120000");
                string[] versionNumbers = version.Split('.');
                if (versionNumbers.Length == 3)
                {
                    try
                    {
                        _newMajorVersion = int.Parse(versionNumbers[0]);
                        _newMinorVersion = int.Parse(versionNumbers[1]);
                        _newBuildVersion = int.Parse(versionNumbers[2]);
                        // int.Parse would already throw on an empty part, so reaching this line
                        // means all three parts parsed.
                        newFileExists = (!string.IsNullOrEmpty(versionNumbers[0]) &&
                                         !string.IsNullOrEmpty(versionNumbers[1]) &&
                                         !string.IsNullOrEmpty(versionNumbers[2]));
                    }
                    catch
                    {
                        newFileExists = false;
                        result = false;
                    }
                }
                else
                {
                    newFileExists = false;
                }
            }
            else
            {
                newFileExists = false;
            }

            // check new Files are existing
            if (newFileExists)
            {
                string filename;
                // Each of the five component sections is checked the same way: it is only required
                // when it has a Filename key, and then that file must exist in the bundle folder.
                // Each missing file adds its own message.
                string hwSectionPart = "MAININFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
                if (iniFile.KeyExists(hwSectionPart, "Filename"))
                {
                    filename = iniFile.IniReadString(hwSectionPart, "Filename", "");
                    if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename)))
                    {
                        _mainForm.InformUpdateInfo("Missing main updatefile", false);
                        result = false;
                    }
                }
                hwSectionPart = "FRONTINFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
                if (iniFile.KeyExists(hwSectionPart, "Filename"))
                {
                    filename = iniFile.IniReadString(hwSectionPart, "Filename", "");
                    if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename)))
                    {
                        _mainForm.InformUpdateInfo("Missing front updatefile", false);
                        result = false;
                    }
                }
                hwSectionPart = "DIGININFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
                if (iniFile.KeyExists(hwSectionPart, "Filename"))
                {
                    filename = iniFile.IniReadString(hwSectionPart, "Filename", "");
                    if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename)))
                    {
                        _mainForm.InformUpdateInfo("Missing digin updatefile", false);
                        result = false;
                    }
                }
                hwSectionPart = "PHONOINFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
                if(iniFile.KeyExists(hwSectionPart, "Filename"))
                {
                    filename = iniFile.IniReadString(hwSectionPart, "Filename", "");
                    if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename)))
                    {
                        _mainForm.InformUpdateInfo("Missing phono updatefile", false);
                        result = false;
                    }
                }
                hwSectionPart = "EQINFO-HW" + hardwareVersion.ToString("N1", System.Globalization.CultureInfo.InvariantCulture);
                if (iniFile.KeyExists(hwSectionPart, "Filename"))
                {
                    filename = iniFile.IniReadString(hwSectionPart, "Filename", "");
                    if (string.IsNullOrEmpty(filename) || !File.Exists(Path.Combine(_bundleFilePath, filename)))
                    {
                        _mainForm.InformUpdateInfo("Missing eq updatefile", false);
                        result = false;
                    }
                }
            }
            else
            {
                _mainForm.InformUpdateInfo("Unable to download valid update bundle!!", false);
                result = false;
            }

            if (result)
            {
                if (newFileExists) _mainForm.InformUpdateInfo("Bundle information updated", false);
                // always make a copy of the HEX and Update files....
               CopyFilesToBakFolder(_bundleFilePath, bakFolderPath);
            }
            else if (oldBakFileExists)
            {
               // the backup bundle is offered instead, with its own file and version
               _bundleFilePath = bakFolderPath;
               // The backup's version is copied into the New* fields so later code, such as the
               // release-notes check, sees the version of the bundle actually offered.
               _updateInfoFilename = bakUpdateInfoFilename;
               _newMajorVersion = _lastMajorVersion;
               _newMinorVersion = _lastMinorVersion;
               _newBuildVersion = _lastBuildVersion;
            }
            return result;
        }

        /// <summary>
        /// Must be called before starting a new RetrieveUpdateFiles if a caller will wait on its
        /// completion.
        /// </summary>
        public void ResetHttpsEvent()
        {
            _signalHttpsEvent.Reset();
        }

        /// <summary>
        /// Downloads PreAmp.zip, or PreAmpOEM.zip into the OEM folder for OEM devices, clears the
        /// old unpacked files and extracts the zip. For OEM devices it also fetches OEMConfig.dat
        /// and parses it into the allow-list. Returns false only when extraction fails; a failed
        /// download leaves result true and the earlier files in place. Sets the HTTPS event at the
        /// end.
        /// </summary>
        public async Task<bool> RetrieveUpdateFiles(HidDeviceLogic attachedDevice)
        {
            bool result = true;
            string updateZipFilename;
            string bundleFilePath;

            if (attachedDevice.IsOEMDevice)
            {
                bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(PREAMP_FOLDERNAME,"OEM"));
                updateZipFilename = Path.Combine(bundleFilePath, "PreAmpOEM.zip");
            }
            else
            {
                bundleFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PREAMP_FOLDERNAME);
                updateZipFilename = Path.Combine(bundleFilePath, "PreAmp.zip");
            }

            if (await GetHttpFile(bundleFilePath, Path.GetFileName(updateZipFilename)))
            {
                // Old .hex, .upd and .txt files are removed first because ExtractToDirectory
                // throws when a target file already exists; the fresh zip is kept for extraction.
                RemoveFiles(bundleFilePath, false);
                try
                {
                    ZipFile.ExtractToDirectory(updateZipFilename, bundleFilePath);
                }
                catch (Exception ex)
                {
                    _mainForm.InformUpdateInfo("Error retrieving updatebundle\r" + ex.Message, false);
                    result = false;
                    // After a failed extraction the zip and any partly extracted files are removed
                    // too.
                    RemoveFiles(bundleFilePath);
                }
            }

            if (attachedDevice.IsOEMDevice)
            {
                if (await GetHttpFile(bundleFilePath, "OEMConfig.dat"))
                {
                    string oemConfigFilename = Path.Combine(bundleFilePath, "OEMConfig.dat");
                    if (File.Exists(oemConfigFilename))
                    {
                        try
                        {
                            string[] aLines = File.ReadAllLines(oemConfigFilename);
                            try
                            {
                                // The config file is deleted once read, so it does not stay on
                                // disk; a failed delete is ignored.
                                File.Delete(oemConfigFilename);
                            }
                            catch
                            {
                            }
                            
                            _oemConfigRecords.Add(new oemConfigRecord("", ""));
                            parseOemConfig(ref aLines);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
            {
                // Non-OEM devices get a record with an empty id, so oemCustomerAllowed matches an
                // empty id string. A record is added on each call.
                _oemConfigRecords.Add(new oemConfigRecord("", ""));
            }
            _signalHttpsEvent.Set();
            return result;
        }

        /// <summary>
        /// Returns true when RetrieveUpdateFiles has set the event within timeoutMsec milliseconds,
        /// and false on timeout.
        /// </summary>
        public bool WaitForHttpsToComplete(int timeoutMsec)
        {
            return _signalHttpsEvent.WaitOne(timeoutMsec);
        }

        /// <summary>
        /// Replaces the allow-list with one record per line, skipping the first line and any line
        /// whose first field starts with "//" or "&gt;". The first comma-separated field is the id
        /// and the second the bundle URL; fields after the second are ignored. For example,
        /// "X12,path" gives id "X12" and URL "path", and a line without a comma gives an empty URL.
        /// </summary>
        private void parseOemConfig(ref string[] oemAllowList)
        {
            _oemConfigRecords.Clear();
            for (int i = 1; i < oemAllowList.Length; i++)
            {
                string[] splittedLine = oemAllowList[i].Split(',');

                if((splittedLine.Length == 0) || splittedLine[0].StartsWith("//") || splittedLine[0].StartsWith(">")) continue;
                {
                    string aOemId = string.Empty;
                    string aBundleUrl = string.Empty;

                    if (splittedLine.Length > 0) aOemId = splittedLine[0];
                    if (splittedLine.Length > 1) aBundleUrl = splittedLine[1];
                    _oemConfigRecords.Add(new oemConfigRecord(aOemId, aBundleUrl));
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match of oemIdStr against every record id in the list.
        /// </summary>
        public bool oemCustomerAllowed(string oemIdStr)
        {
            foreach (oemConfigRecord oemRec in _oemConfigRecords)
            {
                if (oemRec.oemId.Equals(oemIdStr))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the text after "OEM-" in the first command-line argument that starts with it, so
        /// "OEM-X12" gives "X12", and an empty string when no argument does. The array includes the
        /// program path as its first element.
        /// </summary>
        public string OEMStartupStr()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            foreach (string arg in arguments)
            {
                if (arg.StartsWith("OEM-"))
                {
                    return arg.Substring(4,arg.Length-4);
                }
            } 
            return string.Empty;
        }

        /// <summary>
        /// Handler given to HidScanner. On an attach, when a synchronization context is current,
        /// the device's edit form is prepared on that context before the outside callback runs.
        /// Nothing happens when no callback was supplied.
        /// </summary>
        private void deviceAttachEvent(HidDeviceLogic device, AttachDetachEnum attachDetached)
        {
            if (_attachDetachCallback != null)
            {
                if ((attachDetached == AttachDetachEnum.AD_ATTACHED) && (SynchronizationContext.Current != null))
                {
                     ((HidDevice)device).PrepareEditForm(SynchronizationContext.Current, _mainForm);
                }
                _attachDetachCallback(device, attachDetached);
            }
        }

        /// <summary>
        /// Collects up to three runs of digits from the line and requires all three to equal the
        /// New* versions. For example, "Release 1.4.12" gives 1, 4 and 12 and matches only version
        /// 1.4.12. Further digit runs are ignored, and fewer than three never match.
        /// </summary>
        private bool ReleasenotesMatchVersion(string firstReleasenotesLine)
        {
            int[] firmwareVersion = new int[3];
            int versionPartVersions = 0;

            for (int i = 0; i < firstReleasenotesLine.Length; i++)
            {
                if (Char.IsDigit(firstReleasenotesLine[i]))
                {
                    string number = string.Empty;
                    while (i < firstReleasenotesLine.Length)
                    {
                        if (!Char.IsDigit(firstReleasenotesLine[i])) break;
                        number += firstReleasenotesLine[i];
                        i++;
                    }
                    // A run stops at the first non-digit; the outer loop's increment then skips
                    // that character, which is safe because it is not a digit.
                    if ((number.Length > 0) && (versionPartVersions < firmwareVersion.Length)) firmwareVersion[versionPartVersions++] = int.Parse(number);
                }
            }

            if ((versionPartVersions >= 1) && (NewMajorVersion == firmwareVersion[0]))
            {
                if ((versionPartVersions >= 2) && (NewMinorVersion == firmwareVersion[1]))
                {
                    if ((versionPartVersions >= 3) && (NewBuildVersion == firmwareVersion[2]))
                    {
                        return true;
                    }
                }
            }
            return false;

        }


        /// <summary>
        /// Sets aFilename to the release-notes path inside the bundle folder of
        /// Program.mainController, or to an empty string, and reports whether the file exists. It
        /// depends on ExtractFirmwareVersions having set BundleFilePath.
        /// </summary>
        public bool ReleaseFileExists(ref string aFilename)
        {
            string msgFilename = HidDeviceLogic.IncludeTrailingPathDelimiter(Program.mainController.BundleFilePath) + RELEASENOTES_FILENAME;
            if (File.Exists(msgFilename))
            {
                aFilename = msgFilename;
                return true;
            }
            aFilename = string.Empty;
            return false;
        }
        /// <summary>
        /// Shows the release notes only when their first line, which becomes the message-box title,
        /// names the exact version from ExtractFirmwareVersions. The remaining lines are joined
        /// with '\r' as the body. Read errors are ignored and show nothing.
        /// </summary>
        public void ShowReleaseNotes()
        {
            string msgFilename = string.Empty;
            if (this.ReleaseFileExists(ref msgFilename))
            {
                try
                {
                    string[] textLines = File.ReadAllLines(msgFilename);
                    if (textLines.Length > 0)
                    {
                        string messageBoxTitle = textLines[0];
                        if (ReleasenotesMatchVersion(messageBoxTitle))
                        {
                            StringBuilder sb = new StringBuilder();
                            int i = 1;
                            while (i < textLines.Length)
                            {
                                if (sb.Length > 0) sb.Append('\r');
                                sb.Append(textLines[i++]);
                            }
                            MessageBox.Show(sb.ToString(), messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.None);

                        }
                    }
                }
                catch
                {
                }
            }
        }


        public async void enableScanner()
        {
            _hidDriver.StartAsyncScan();
        }

        public void disableScanner()
        {
            _hidDriver.StopAsyncScan();
        }

        public HidScanner HIDDriver
        {
            get { return _hidDriver; }
        }

        /// <summary>
        /// The list comes straight from the scanner, so it changes as devices attach and detach.
        /// </summary>
        public List<HidDeviceLogic> connectedDevices
        {
            get { return _hidDriver.HidDevices; }
        }
    }
}
