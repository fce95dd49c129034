/*
 * Tests the preamp window's accessors for data kept in the front module's memory: custom source
 * names, the Bluetooth name, the logo, and the volume, global and preset blocks used for cloning.
 * Each test goes through WithWindow, which attaches the preamp, builds its edit window on the UI
 * thread and runs the test body there. It then closes the device whether or not the body failed.
 * Values are written and read back through the same window, so each test checks a full round trip.
 */
using System.IO;
using System.Linq;
using HIDInterface;
using Xunit;

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The preamp window's reads and writes of the front's memory: names, logo and clone data.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Casts the window to EditDIYPREAMPForm, so the body fails at once if the device builds
        /// another kind of window. Ui.Run rethrows any failure on the test thread before the device
        /// is closed.
        /// </summary>
        private static void WithWindow(System.Action<EditDIYPREAMPForm, HidDevice> body)
        {
            HidDevice device = Preamp.Attach();
            try
            {
                Ui.Run(() => body((EditDIYPREAMPForm)device.CreateEditForm(), device));
            }
            finally
            {
                device.Close();
            }
        }

        /// <summary>
        /// A 24-bit 128x64 BMP, bottom-up as BMP stores it, with only the top-left pixel white.
        /// </summary>
        private static string WriteBitmap(int width, int height)
        {
            // Each row is padded to a multiple of four bytes, so a 5-pixel row of 15 bytes becomes
            // 16. The 128- and 64-pixel rows used here, 384 and 192 bytes, need no padding.
            int rowSize = (width * 3 + 3) / 4 * 4;
            // The 54 bytes are the 14-byte file header plus the 40-byte info header. The pixels
            // that follow are all zero, which is black.
            byte[] bmp = new byte[54 + rowSize * height];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            // Writes the file size at offset 2, the pixel data offset at 10 and the info header
            // size at 14, then the width, the height, one plane and 24 bits per pixel.
            System.BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            System.BitConverter.GetBytes(54).CopyTo(bmp, 10);
            System.BitConverter.GetBytes(40).CopyTo(bmp, 14);
            System.BitConverter.GetBytes(width).CopyTo(bmp, 18);
            System.BitConverter.GetBytes(height).CopyTo(bmp, 22);
            System.BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            System.BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            // Rows are stored bottom-up, so the image's top row is the last one in the file; for
            // 128x64 it starts at 54 + 384 * 63 = 24246.
            int topLeft = 54 + rowSize * (height - 1);
            // A white pixel sets all three colour bytes.
            bmp[topLeft] = bmp[topLeft + 1] = bmp[topLeft + 2] = 0xFF;
            string filename = Path.Combine(Files.TempDir(), "logo.bmp");
            File.WriteAllBytes(filename, bmp);
            return filename;
        }

        [Fact]
        public void SourceAndBluetoothNamesAreSetAndReadBack()
        {
            WithWindow((form, device) =>
            {
                // Source 1 already has a name; only the names set here are checked exactly.
                Assert.False(string.IsNullOrEmpty(form.getCustomSourceName(1)));
                Assert.True(form.setCustomSourceName(2, "Tuner"));
                Assert.True(form.setCustomSourceName(3, "Phono"));
                Assert.Equal("Tuner", form.getCustomSourceName(2));
                Assert.Equal("Phono", form.getCustomSourceName(3));
                // Source 4 is refused, and source 0 reads as empty.
                Assert.False(form.setCustomSourceName(4, "None"));
                Assert.Equal("", form.getCustomSourceName(0));

                Assert.True(form.setBlueToothName("Living room amp"));
                Assert.Equal("Living room amp", form.getBlueToothName());
            });
        }

        [Fact]
        public void LogoIsConvertedUploadedAndReadBack()
        {
            string bmp = WriteBitmap(128, 64);
            string wrongSize = WriteBitmap(64, 64);
            WithWindow((form, device) =>
            {
                // A 128x64 image becomes 1024 bytes, one bit per pixel (128 * 64 / 8). The white
                // top-left pixel is the high bit of the first byte, 0x80, and every other bit is
                // clear.
                byte[] logo = form.loadBitmapFile(bmp);
                Assert.Equal(1024, logo.Length);
                Assert.Equal(0x80, logo[0]);
                Assert.All(logo.Skip(1), b => Assert.Equal(0, b));
                // An image of any other size gives null.
                Assert.Null(form.loadBitmapFile(wrongSize));

                Assert.True(form.setCustomLogo(logo, null));
                Assert.Equal(logo, form.getCustomLogo(null));
            });
        }

        [Fact]
        public void CloneDataRoundTrip()
        {
            WithWindow((form, device) =>
            {
                byte fwVersion = 0, volumeSize = 0, globalSize = 0, presetSize = 0, numberOfPresets = 0;
                Assert.True(form.getDeviceCloneInformation(ref fwVersion, ref volumeSize, ref globalSize, ref presetSize, ref numberOfPresets));
                // Every size and count the device reports must be non-zero, because the reads
                // below are sized by them.
                Assert.All(new[] { fwVersion, volumeSize, globalSize, presetSize, numberOfPresets }, b => Assert.NotEqual(0, b));

                Assert.True(form.setActualVolumeSetting(300));
                int volume = 0;
                Assert.True(form.getActualVolumeSetting(ref volume));
                Assert.Equal(300, volume);

                // Descending bytes starting at 200 make any shifted or reordered byte show up on
                // read-back.
                byte[] global = Enumerable.Range(0, globalSize).Select(i => (byte)(200 - i)).ToArray();
                Assert.True(form.setGlobalSettings(global));
                byte[] globalRead = new byte[globalSize];
                Assert.True(form.getGlobalSettings(ref globalRead, globalSize));
                Assert.Equal(global, globalRead);

                byte[] preset = Enumerable.Range(0, presetSize).Select(i => (byte)(i * 3)).ToArray();
                // Writes the preset at the index given by the reported number of presets; reading
                // preset 10 is refused.
                Assert.True(form.setPresetSettings(numberOfPresets, preset));
                byte[] presetRead = new byte[presetSize];
                Assert.True(form.getPresetSettings(numberOfPresets, ref presetRead, presetSize));
                Assert.Equal(preset, presetRead);
                Assert.False(form.getPresetSettings(10, ref presetRead, presetSize));
            });
        }
    }
}
