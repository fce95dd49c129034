/*
 * Checks the INI reader and writer against real .upd and .cln files in the temp folder, and checks
 * the order in which Next walks the modules. Values are written through one IniFile and read
 * through a new instance on the same path, so the tests prove what reaches the disk, not only what
 * an instance remembers.
 */
using System.IO;
using DIYPre_ConfigTool;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void ReadsWritesAndReportsKeys()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".upd");
            // The text has a comment line, spaces around one equals sign and a blank line between
            // sections, and the reader must cope with all of them.
            File.WriteAllText(path, "; bundle\n[BUNDLEINFO-HW1.0]\nVersion = 1.2.3\n\n[MAININFO-HW1.0]\nFilename=main.hex\nNrOfUpdateLines=12\n");
            IniFile ini = new IniFile(path);

            // The section and key are given in a different case from the file. The value comes
            // back without the spaces that surround the equals sign.
            Assert.Equal("1.2.3", ini.IniReadString("bundleinfo-hw1.0", "VERSION", ""));
            Assert.Equal(12, ini.IniReadInteger("MAININFO-HW1.0", "NrOfUpdateLines", 0));
            Assert.True(ini.KeyExists("MAININFO-HW1.0", "Filename"));
            // A key is looked up only in its own section.
            Assert.False(ini.KeyExists("MAININFO-HW1.0", "Version"));
            Assert.False(ini.KeyExists("FRONTINFO-HW1.0", "Filename"));
            Assert.Equal("none", ini.IniReadString("MAININFO-HW1.0", "Timestamp", "none"));
            // A value that is not an integer, such as 1.2.3, yields the default.
            Assert.Equal(-1, ini.IniReadInteger("BUNDLEINFO-HW1.0", "Version", -1));

            // Replaces an existing key, adds a key to an existing section and adds a new section.
            ini.IniWriteString("MAININFO-HW1.0", "Filename", "other.hex");
            ini.IniWriteInteger("BUNDLEINFO-HW1.0", "Build", 7);
            ini.IniWriteString("NAMES", "BlueToothName", "My amp");

            // A second instance reads the file anew, so these checks see what was saved, including
            // the untouched Version.
            IniFile reread = new IniFile(path);
            Assert.Equal("other.hex", reread.IniReadString("MAININFO-HW1.0", "Filename", ""));
            Assert.Equal(7, reread.IniReadInteger("BUNDLEINFO-HW1.0", "Build", 0));
            Assert.Equal("1.2.3", reread.IniReadString("BUNDLEINFO-HW1.0", "Version", ""));
            Assert.Equal("My amp", reread.IniReadString("NAMES", "BlueToothName", ""));
        }

        [Fact]
        public void MissingFileGivesDefaultsAndWriteCreatesIt()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cln");
            // Reading a missing file gives the default instead of failing.
            IniFile ini = new IniFile(path);
            Assert.Equal(57, ini.IniReadInteger("VOLUME", "ActualVolumeIndex", 57));
            Assert.False(ini.KeyExists("VOLUME", "ActualVolumeIndex"));

            // The first write creates the file.
            ini.IniWriteInteger("VOLUME", "ActualVolumeIndex", 33);
            Assert.True(File.Exists(path));
            Assert.Equal(33, new IniFile(path).IniReadInteger("VOLUME", "ActualVolumeIndex", 57));
        }

        [Fact]
        public void NextWalksTheUpdateOrder()
        {
            // Next steps through MAIN, FRONT, DIGIN, PHONO, EQ and then INVALID, and stays at
            // INVALID from there.
            HidDeviceLogic.ModuleHardwareAddress module = HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN;
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_FRONT, module = module.Next());
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_DIGIN, module = module.Next());
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_PHONO, module = module.Next());
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_EQ, module = module.Next());
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID, module = module.Next());
            Assert.Equal(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_INVALID, module.Next());
        }
    }
}
