/*
 * Integration tests drive a real Form1 through its private timer handlers and its UDP port.
 * LoadedLoader builds a temporary ATM/Loader tree with copied executables, points SystemDrive and
 * the working folder at it, and runs the form on its own STA thread until Load has run. xUnit
 * shares that one fixture across every test in LoaderTests, so each test restores the Download and
 * Log folders it changes. Processes are found by scanning /proc command lines for the loader
 * folder path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TaltaVio.Tests
{
    // One Form1, run as Program.Main runs it, in a fresh loader folder inside a parent folder with ATM.exe,
    // with its system drive beside them: the working folder is process-wide, and Form1 listens on UDP 2236 until the tests end.
    public class LoadedLoader : IDisposable
    {
        /// <summary>
        /// A GUID-named root keeps each run's tree apart from others, and Dispose deletes it
        /// recursively.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "TaltaVio-" + Guid.NewGuid().ToString("N"));
        public readonly string Parent, Drive;
        public readonly string Folder;
        public readonly bool StartedAtLoad;
        public Form1 Form;

        public LoadedLoader()
        {
            Parent = Path.Combine(Root, "ATM");
            Drive = Path.Combine(Root, "C");
            // The load test expects the backup folder under this drive, so the variable is set
            // before the form exists.
            Environment.SetEnvironmentVariable("SystemDrive", Drive);
            Folder = Path.Combine(Parent, "Loader");
            Directory.CreateDirectory(Folder);
            // The helper executables and icon sit beside the built assembly and are copied so the
            // form starts them from Folder, where Started looks for them.
            string output = Path.GetDirectoryName(typeof(Form1).Assembly.Location);
            foreach (string file in new[] { "MiterenConsole.exe", "MiterenDetection.exe", "Loader.ico" })
                File.Copy(Path.Combine(output, file), Path.Combine(Folder, file));
            // Any executable serves as ATM.exe, since the ATM test only checks that the backup
            // holds a file of that name.
            File.Copy(typeof(LoadedLoader).Assembly.Location, Path.Combine(Parent, "ATM.exe"));
            Environment.CurrentDirectory = Folder;

            var loaded = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Form = new Form1();
                Form.Load += (s, e) => loaded.Set();
                Application.Run(Form);
            });
            // WinForms needs an STA thread; making it background keeps it from holding the test
            // host open. Wait returns only after Load, and Form is assigned before Run, so the
            // constructor never leaves Form null.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            loaded.Wait();
            // a started process shows its own command line once it has run exec
            StartedAtLoad = Until(() => Started("MiterenConsole.exe").Any() && Started("MiterenDetection.exe").Any());
        }

        /// <summary>
        /// Polls up to 300 times at 50 ms, about 15 seconds, then checks once more so a condition
        /// met during the last sleep still counts.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        // the processes running <loader folder>/exe
        public int[] Started(string exe)
        {
            string path = Path.Combine(Folder, exe);
            // Only all-digit /proc entries are processes. Contains finds the full executable path
            // anywhere in the NUL-separated cmdline, and a process that exits between listing and
            // reading throws an IOException and is skipped.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit)).Where(pid =>
            {
                try { return File.ReadAllText("/proc/" + pid + "/cmdline").Contains(path); }
                catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();
        }

        public void End(string exe)
        {
            // Kill only asks for termination, so callers that need a process gone poll afterwards.
            foreach (int pid in Started(exe))
                Process.GetProcessById(pid).Kill();
        }

        /// <summary>
        /// Runs once after the last test of the class, ending the started helpers before the tree
        /// is removed.
        /// </summary>
        public void Dispose()
        {
            End("MiterenConsole.exe");
            End("MiterenDetection.exe");
            Directory.Delete(Root, true);
        }
    }

    public class LoaderTests : IClassFixture<LoadedLoader>
    {
        private readonly LoadedLoader loader;
        /// <summary>
        /// The form names its log folder by the day in this yyyy-MM-dd form, as the load test
        /// checks.
        /// </summary>
        private readonly string date = DateTime.Now.ToString("yyyy-MM-dd");

        public LoaderTests(LoadedLoader loader)
        {
            this.loader = loader;
        }

        private string InLoader(params string[] parts)
        {
            return Path.Combine(new[] { loader.Folder }.Concat(parts).ToArray());
        }

        // on the form's thread, where its timers run
        private void OnForm(Action action)
        {
            // Invoke blocks until the action has run on the form thread, so lambdas can fill
            // locals the test reads afterwards.
            loader.Form.Invoke(action);
        }

        private void Tick(string handler)
        {
            // Calls a private handler directly with a null sender rather than waiting for the
            // timer; a wrong name makes GetMethod return null and the call throw.
            typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(loader.Form, new object[] { null, EventArgs.Empty });
        }

        private static bool MonitorWindow()
        {
            // A null class name matches any top-level window whose title is exactly the monitor's.
            return Form1.FindWindow(null, "MiterenConsole") != IntPtr.Zero;
        }

        private void NoMonitor()
        {
            loader.End("MiterenConsole.exe");
            // Ending the processes is not enough, since the form checks for the window; this also
            // waits until the window is gone.
            Assert.True(LoadedLoader.Until(() => !MonitorWindow()));
        }

        private static void Files(string folder, string name)
        {
            // Each name is written into the folder itself and three subfolders; the tests expect
            // sub to be copied and .git to be left out.
            foreach (string sub in new[] { "", "sub", ".git", "lib_git2" })
            {
                Directory.CreateDirectory(Path.Combine(folder, sub));
                File.WriteAllText(Path.Combine(folder, sub, name), name);
            }
        }

        private int Logged(string keyword)
        {
            // Counts files in today's exception folder whose names end in the keyword and .txt.
            return Directory.GetFiles(InLoader("Log", "exception", date), "*" + keyword + ".txt").Length;
        }

        private static void Send(string text)
        {
            // text.Length counts chars, which equals the UTF-8 byte count only for ASCII text such
            // as these commands.
            using (var client = new UdpClient())
                client.Send(Encoding.UTF8.GetBytes(text), text.Length, "127.0.0.1", 2236);
        }

        private Form MessageBoxForm()
        {
            Form box = null;
            // The completion box is found by its title, and OpenForms is read on the UI thread.
            OnForm(() => box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "完成"));
            return box;
        }

        [Fact]
        public void LoadCreatesFoldersAndShortcutAndStartsMonitorAndDetection()
        {
            // Everything checked here is done by the form's Load handler, which the fixture waits
            // for before any test runs.
            Assert.True(Directory.Exists(InLoader("Download", "ATM")));
            Assert.True(Directory.Exists(InLoader("Download", "Monitor")));
            Assert.True(Directory.Exists(InLoader("Log", "exception", date)));
            Assert.True(Directory.Exists(Path.Combine(loader.Drive, "backup", "1.2.3.4")));
            // The shortcut is read back as Name=value lines, and its target must be TaltaVio.exe
            // in the loader folder.
            Assert.Contains("TargetPath=" + InLoader("TaltaVio.exe"), File.ReadAllLines(InLoader("TaltaVio-shorcut.lnk")));
            Assert.True(loader.StartedAtLoad);
        }

        [Fact]
        public void CheckFileTickUpdatesMonitorWhenItsWindowIsGoneAndKeepsAnUpdateThatFailsToCopy()
        {
            int[] consoles = null, detections = null;
            OnForm(() =>
            {
                // With the monitor window gone, one tick should copy the waiting files, empty the
                // download folder, restart both helpers and log success. The pids taken before the
                // tick let later checks count only new processes.
                NoMonitor();
                Files(InLoader("Download", "Monitor"), "monitor.txt");
                consoles = loader.Started("MiterenConsole.exe");
                detections = loader.Started("MiterenDetection.exe");
                Tick("Check_file_Tick");
            });
            Assert.Equal("monitor.txt", File.ReadAllText(InLoader("monitor.txt")));
            Assert.True(File.Exists(InLoader("sub", "monitor.txt")));
            Assert.False(Directory.Exists(InLoader(".git")));
            Assert.Empty(Directory.GetFileSystemEntries(InLoader("Download", "Monitor")));
            Assert.True(LoadedLoader.Until(() => loader.Started("MiterenConsole.exe").Except(consoles).Any()));
            Assert.True(LoadedLoader.Until(() => loader.Started("MiterenDetection.exe").Except(detections).Any()));
            Assert.True(LoadedLoader.Until(() => Logged("MonitorUpdatesuccess") == 1));

            // Holding monitor.txt open with FileShare.None makes the second copy fail, so the form
            // must log the error and keep the downloaded files for a later try.
            using (File.Open(InLoader("monitor.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
                OnForm(() =>
                {
                    NoMonitor();
                    Files(InLoader("Download", "Monitor"), "monitor.txt");
                    Tick("Check_file_Tick");
                });
            Assert.True(LoadedLoader.Until(() => Logged("UpdateMonitorError") == 1));
            Assert.True(File.Exists(InLoader("Download", "Monitor", "sub", "monitor.txt")));
            // Clears the kept update so later tests start with an empty monitor download folder.
            Directory.Delete(InLoader("Download", "Monitor"), true);
            Directory.CreateDirectory(InLoader("Download", "Monitor"));
        }

        [Fact]
        public void OutputReturnsWhenTheLogFolderIsGone()
        {
            Directory.Delete(InLoader("Log"), true);
            try
            {
                // Output must still finish within five seconds after its log folder is deleted;
                // the finally rebuilds the folder that later tests count logs in.
                Assert.True(loader.Form.Output("lost", "Lost").Wait(5000));
            }
            finally
            {
                Directory.CreateDirectory(InLoader("Log", "exception", date));
            }
        }

        [Fact]
        public void OpenMonitorHoldsUpdateAndWatchdogStartsNothingWhileUpdateWaits()
        {
            // Starts the monitor if an earlier test left none, then waits for its window so the
            // tick sees it open.
            OnForm(() => { if (!MonitorWindow()) loader.Form.StartMonitor(); });
            Assert.True(LoadedLoader.Until(MonitorWindow));
            bool copied = true;
            int[] started = null;
            OnForm(() =>
            {
                Files(InLoader("Download", "Monitor"), "waiting.txt");
                // While the monitor window is open, the tick must not copy the waiting files.
                Tick("Check_file_Tick");
                copied = File.Exists(InLoader("waiting.txt"));
                NoMonitor();
                int[] consoles = loader.Started("MiterenConsole.exe");
                // The watchdog tick runs with the monitor ended but an update waiting; the
                // one-second sleep gives any process it started time to appear in /proc.
                Tick("timer1_Tick");
                Thread.Sleep(1000);
                started = loader.Started("MiterenConsole.exe").Except(consoles).ToArray();
                // The folder is emptied and ticked once more so the waiting update does not carry
                // into later tests.
                Directory.Delete(InLoader("Download", "Monitor"), true);
                Directory.CreateDirectory(InLoader("Download", "Monitor"));
                Tick("Check_file_Tick");
            });
            Assert.False(copied);
            Assert.Empty(started);
        }

        [Fact]
        public void Timer1TickRestartsMonitorWhenItsWindowIsGone()
        {
            int[] consoles = null;
            OnForm(() =>
            {
                NoMonitor();
                consoles = loader.Started("MiterenConsole.exe");
                Tick("timer1_Tick");
            });
            // Only a pid not seen before the tick counts as a restart.
            Assert.True(LoadedLoader.Until(() => loader.Started("MiterenConsole.exe").Except(consoles).Any()));
            Assert.True(LoadedLoader.Until(MonitorWindow));
        }

        [Fact]
        public void ConfirmedAtmUpdateBacksUpCopiesAndEmptiesDownloadOnceAnswered()
        {
            // The installed copy differs from the downloaded one, so the backup can be told apart
            // from the update.
            File.WriteAllText(Path.Combine(loader.Parent, "atm.txt"), "installed");
            Files(InLoader("Download", "ATM"), "atm.txt");
            OnForm(() => Tick("Check_file_Tick"));
            // The tick only finds the update; this datagram on port 2236 confirms it, after which
            // the form backs up, copies and shows its completion box.
            Send("ATMSureUpdate");
            Form box = null;
            Assert.True(LoadedLoader.Until(() => (box = MessageBoxForm()) != null));

            // The message is not read from a control; any private field of the box holding this
            // exact text passes.
            Assert.Contains("檔案升級完成即將重新啟動", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Select(f => f.GetValue(box)));
            string backup = Path.Combine(loader.Drive, "backup", "1.2.3.4");
            Assert.Equal("installed", File.ReadAllText(Path.Combine(backup, "atm.txt")));
            Assert.True(File.Exists(Path.Combine(backup, "ATM.exe")));
            Assert.True(File.Exists(Path.Combine(backup, "Loader", "MiterenConsole.exe")));
            Assert.Equal("atm.txt", File.ReadAllText(Path.Combine(loader.Parent, "atm.txt")));
            Assert.True(File.Exists(Path.Combine(loader.Parent, "sub", "atm.txt")));
            Assert.False(Directory.Exists(Path.Combine(loader.Parent, ".git")));
            Assert.Contains(Application.OpenForms.OfType<progressForm>(), f => !f.Visible);
            // Until OK is pressed the download folder still holds the update; clicking on the form
            // thread lets the form log success and empty it.
            Assert.NotEmpty(Directory.GetFileSystemEntries(InLoader("Download", "ATM")));

            OnForm(() => box.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick());
            Assert.True(LoadedLoader.Until(() => Logged("ATMUpdatesuccess") == 1));
            Assert.Empty(Directory.GetFileSystemEntries(InLoader("Download", "ATM")));
        }

        // the backup copy steps the bar before UpdateATM sets its range
        [Fact]
        public void ProgressStepsStopAtTheMaximum()
        {
            using (var progress = new progressForm())
            {
                // On a range of one, the second step would pass the maximum, and the test passes
                // as long as neither call throws.
                progress.Set(0, 1);
                progress.Addprogess();
                progress.Addprogess();
            }
        }

        [Fact]
        public void OtherDatagramOrEmptyDownloadStartsNoAtmUpdate()
        {
            Files(InLoader("Download", "ATM"), "other.txt");
            OnForm(() => Tick("Check_file_Tick"));
            // A datagram other than ATMSureUpdate must start nothing: after 3.5 seconds no
            // completion box is open and nothing reached the parent folder.
            Send("ATMUpdate");
            Thread.Sleep(3500);
            Assert.Null(MessageBoxForm());
            Assert.False(File.Exists(Path.Combine(loader.Parent, "other.txt")));

            // With the download folder empty, even the confirming datagram must open no completion
            // box.
            Directory.Delete(InLoader("Download", "ATM"), true);
            Directory.CreateDirectory(InLoader("Download", "ATM"));
            OnForm(() => Tick("Check_file_Tick"));
            Send("ATMSureUpdate");
            Thread.Sleep(3500);
            Assert.Null(MessageBoxForm());
        }
    }
}
