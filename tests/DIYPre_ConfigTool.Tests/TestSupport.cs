using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using HIDInterface;
using Xunit;

// The stand-in preamp is one device for the whole process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DIYPre_ConfigTool.Tests
{
    /// <summary>
    /// The stand-in preamp (stubs/hidapi), reached the way the program reaches it.
    /// </summary>
    static class Preamp
    {
        public const string ApplicationSerial = "0509A1234";
        public const string BootloaderSerial = "0509B1234";

        /// <summary>
        /// Scans as MainController does and returns the device object HidScanner creates for the
        /// preamp; the scan stops once it is attached.
        /// </summary>
        public static HidDevice Attach()
        {
            HidApi.hid_init();
            HidDeviceLogic device = null;
            ManualResetEvent attached = new ManualResetEvent(false);
            List<UsbScanFilter> filter = new List<UsbScanFilter> { new UsbScanFilter(13406, 2000), new UsbScanFilter(13406, 2002) };
            HidScanner scanner = new HidScanner(filter, (d, state) =>
            {
                if (state == AttachDetachEnum.AD_ATTACHED)
                {
                    device = d;
                    attached.Set();
                }
            }, null, 50);
            scanner.StartAsyncScan();
            bool found = attached.WaitOne(10000);
            scanner.StopAsyncScan();
            Thread.Sleep(100);
            Assert.True(found, "the stand-in preamp did not attach");
            return (HidDevice)device;
        }

        /// <summary>
        /// Resets the main board into its bootloader and returns the device object of the
        /// bootloader that attaches next.
        /// </summary>
        public static DiyPre_MainBootloader_HidDevice AttachBootloader()
        {
            HidDevice application = Attach();
            Assert.True(application.StartBootloader(HidDeviceLogic.ModuleHardwareAddress.HW_ADDRESS_MAIN));
            application.Close();
            return Assert.IsType<DiyPre_MainBootloader_HidDevice>(Attach());
        }

        /// <summary>
        /// The preamp as MainForm.DeviceStateEvent sets it up: hardware and bundle version from the
        /// board query, and the overview of the fitted modules.
        /// </summary>
        public static HidDevice AttachWithOverview()
        {
            HidDevice device = Attach();
            float hardwareVersion = HidDeviceLogic.BcdToFloat(0x10);
            device.SetUpdateInfo(hardwareVersion, 1.2f, 0, 0, 1, true);
            Assert.True(device.GetDeviceOverview(hardwareVersion, 1.2f));
            return device;
        }
    }

    static class Ui
    {
        // Mono's WindowsFormsSynchronizationContext posts to the thread of the first one made, so
        // all windows of the test run live on one UI thread, as in the program.
        private static readonly Lazy<SynchronizationContext> _uiContext = new Lazy<SynchronizationContext>(() =>
        {
            SynchronizationContext context = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Application.EnableVisualStyles();
                new Control().CreateControl();
                context = SynchronizationContext.Current;
                ready.Set();
                Application.Run();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            return context;
        });

        /// <summary>
        /// Runs code that creates or uses controls on the UI thread and waits for it.
        /// </summary>
        public static void Run(Action body)
        {
            Exception failure = null;
            _uiContext.Value.Send(delegate
            {
                try { body(); }
                catch (Exception e) { failure = e; }
            }, null);
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Starts the program as Program.Main does (hid_init, then the main window) with no update
        /// bundle to offer, and closes the main window after the body, which ends the program's
        /// scanner and devices. The body runs on the test thread.
        /// </summary>
        public static void RunProgram(Action<MainForm> body)
        {
            Files.UseFreshApplicationData();
            Environment.SetEnvironmentVariable("PREAMP_UPDATE_URL", "http://127.0.0.1:9/");
            HidApi.hid_init();
            MainForm mainForm = null;
            Run(() =>
            {
                mainForm = new MainForm();
                mainForm.Show();
            });
            try
            {
                body(mainForm);
            }
            finally
            {
                Run(() => { if (!mainForm.IsDisposed) mainForm.Close(); });
                Thread.Sleep(500);
                Run(() => { });
                Files.UseFreshApplicationData();
                Environment.SetEnvironmentVariable("PREAMP_UPDATE_URL", "http://127.0.0.1:9/");
            }
        }

        /// <summary>
        /// Starts code on the UI thread that stops at a message box, and returns what it returns
        /// once the box is closed.
        /// </summary>
        public static System.Threading.Tasks.Task<T> Start<T>(Func<T> body)
        {
            System.Threading.Tasks.TaskCompletionSource<T> done = new System.Threading.Tasks.TaskCompletionSource<T>();
            _uiContext.Value.Post(delegate
            {
                try { done.SetResult(body()); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task;
        }

        /// <summary>
        /// Waits for the message box with the given title, as a user would see it, and clicks it
        /// away.
        /// </summary>
        public static void CloseMessageBox(string title)
        {
            Form box = null;
            WaitFor(() =>
            {
                Run(() => box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible));
                return box != null;
            }, "the message box \"" + title + "\"");
            Run(box.Close);
        }

        public static T Invoke<T>(Control control, Func<T> func)
        {
            return (T)control.Invoke(func);
        }

        public static void WaitFor(Func<bool> condition, string what, int timeoutMsecs = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMsecs, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Waits until the program's scanner has attached the preamp and its window is shown, and
        /// until that window's start-up (the device queries of its timer) has run.
        /// </summary>
        public static HidDevice WaitForPreampWindow(MainForm mainForm)
        {
            HidDevice device = null;
            WaitFor(() =>
            {
                device = Program.mainController.connectedDevices.OfType<HidDevice>().FirstOrDefault(d => d.IsConnected);
                return device != null && device.EditForm != null && Invoke(mainForm, () => device.EditForm.Visible);
            }, "the preamp's window");
            if (device.EditForm is EditDIYPREAMPForm)
            {
                WaitFor(() => Items(device.EditForm, "lbDeviceInfo").Any(s => s.StartsWith("Number of times switched on")), "the window's start-up");
            }
            return device;
        }

        public static string[] Items(Form form, string listBoxName)
        {
            return Invoke(form, () => ((ListBox)form.Controls.Find(listBoxName, true)[0]).Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }
    }

    static class Files
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "preamp-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Points Environment.SpecialFolder.ApplicationData (XDG_CONFIG_HOME under Mono) at an empty
        /// folder and returns it.
        /// </summary>
        public static string UseFreshApplicationData()
        {
            string dir = TempDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static string RepositoryRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string HexRecord(string lengthAddressTypeData)
        {
            byte[] bytes = Enumerable.Range(0, lengthAddressTypeData.Length / 2)
                .Select(i => Convert.ToByte(lengthAddressTypeData.Substring(2 * i, 2), 16)).ToArray();
            return ":" + lengthAddressTypeData + ((-bytes.Sum(b => b)) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// An Intel-hex file: the program-type record, data records, the end-of-file record.
        /// </summary>
        public static string[] HexLines(int programType, int seed, int dataLines = 3)
        {
            List<string> lines = new List<string> { HexRecord("01000081" + programType.ToString("X2")) };
            for (int i = 0; i < dataLines; i++)
            {
                string data = string.Concat(Enumerable.Range(0, 16).Select(j => ((seed + 16 * i + j) & 0xFF).ToString("X2")));
                lines.Add(HexRecord("10" + (16 * i).ToString("X4") + "00" + data));
            }
            lines.Add(HexRecord("00000001"));
            return lines.ToArray();
        }

        /// <summary>
        /// Writes a bundle for hardware 1.0 with a section per module (name, program type) into dir
        /// and returns the .upd file.
        /// </summary>
        public static string WriteBundle(string dir, string version, params string[] modules)
        {
            List<string> upd = new List<string> { "[BUNDLEINFO-HW1.0]", "Version=" + version, "Timestamp=20261201-120000" };
            foreach (string module in modules)
            {
                int programType = module == "MAIN" ? 0x10 : module == "FRONT" ? 0x20 : 0x30;
                string[] lines = HexLines(programType, programType);
                File.WriteAllLines(Path.Combine(dir, module + ".hex"), lines);
                upd.AddRange(new[] { "[" + module + "INFO-HW1.0]", "Filename=" + module + ".hex", "NrOfUpdateLines=" + lines.Length });
            }
            string updFilename = Path.Combine(dir, "PreAmp_v" + version + ".upd");
            File.WriteAllLines(updFilename, upd);
            return updFilename;
        }
    }

    /// <summary>
    /// A folder served on 127.0.0.1 by Python's http.server, or the update-server stand-in.
    /// </summary>
    sealed class HttpFolder : IDisposable
    {
        private readonly Process _server;
        public readonly string Url;

        private HttpFolder(string script, string arguments, int port)
        {
            _server = Process.Start(new ProcessStartInfo(script, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            _server.ErrorDataReceived += delegate { };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();
            Url = "http://127.0.0.1:" + port + "/";
            Ui.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) { return true; } }
                catch (SocketException) { return false; }
            }, "the HTTP server");
        }

        public static HttpFolder UpdateServer()
        {
            int port = FreePort();
            return new HttpFolder("bash", Path.Combine(Files.RepositoryRoot(), "stubs", "update-server", "serve.sh") + " " + port, port);
        }

        public static HttpFolder Serve(string folder)
        {
            int port = FreePort();
            return new HttpFolder("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + folder, port);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // serve.sh execs python, so this ends the server itself
            _server.Kill();
            _server.WaitForExit();
        }
    }
}
