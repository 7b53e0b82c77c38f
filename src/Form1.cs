/*
 * Runs as a hidden tray loader that starts MiterenConsole.exe and MiterenDetection.exe, keeps the
 * console running, and installs update files dropped under Download\ATM and Download\Monitor.
 * Form1_Load sets the backup and log folders, creates the drop folders, starts both programs, the
 * 60-second watchdog timer1, the UDP socket and the 3-second timer2. Check_file polls every 10
 * seconds, refreshes the two "have file" flags, and runs UpdateMonitor when Monitor files are
 * waiting and the console window is gone. The ATM update starts only when timer2 sees the socket's
 * ATMSureUpdate flag. Errors are written through Output as timestamped text files under the day's
 * log folder.
 */
using MiterenConsole;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace TaltaVio
{
    public partial class Form1 : Form
    {
        // Using Class "progressForm"
        //
        // 建立進度顯示物件
        private progressForm Progress = new progressForm();

        /// <summary>
        /// Running file count shared by the ComputeLen recursion; it is never cleared inside
        /// ComputeLen, so callers must reset it to 0 after reading the result.
        /// </summary>
        private int totallen = 0;
        private string MonitorTargetdir = Environment.CurrentDirectory;
        /// <summary>
        /// Parent of the working folder with a trailing separator, e.g. working folder
        /// C:\App\Loader gives C:\App\, so ATM files are installed one level above the loader.
        /// </summary>
        private string ATMTargetdir = Environment.CurrentDirectory.Substring(0, Environment.CurrentDirectory.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
        private string bkdir = "";
        private string LogFileName = "";
        /// <summary>
        /// Relative path, resolved against the working folder like the Monitor drop folder below.
        /// </summary>
        private string ATMSourcedir = "Download" + Path.DirectorySeparatorChar + "ATM";
        private string MonitorSourcedir = "Download" + Path.DirectorySeparatorChar + "Monitor";
        /// <summary>
        /// Set by Check_file_Tick and read by UpdateATM; if the drop folder is missing, the flag
        /// keeps its previous value.
        /// </summary>
        public bool ATMHaveFile = false;
        private bool MonitorHaveFile = false;

        /// <summary>
        /// Created in Form1_Load; timer2_Tick polls its ATMSureUpdate flag to trigger the ATM
        /// update.
        /// </summary>
        private UDPSocket _udpSocket { get; set; } // 建立Socket連線

        #region Dll連結
        /// <summary>
        /// Win32 lookup by window title; it returns IntPtr.Zero when no top-level window has that
        /// title, which is how the timers test whether the console is open.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "FindWindow")]
        public extern static IntPtr FindWindow(string lpClassName, string lpWindowName);
        #endregion

        #region 建構子
        //建構子方法名稱與類別名稱相同
        public Form1()
        {
            // Must run before Start, because Start uses the timers and tray icon that
            // InitializeComponent creates.
            InitializeComponent();
            Start();
        }
        #endregion
        #region 主要功能區
        /// <summary>
        /// Starts the 10-second file polling, loads the tray icon from Loader.ico in the working
        /// folder, and writes the Startup shortcut on every launch.
        /// </summary>
        private void Start()
        {
            Check_file.Start();
            this.WindowState = FormWindowState.Minimized;
            notifyIcon1.Icon = System.Drawing.SystemIcons.Asterisk;

            // 設定通知區圖標檔案
            notifyIcon1.Icon = new System.Drawing.Icon("Loader.ico");
            // Check shortcut
            Createshortcut();

        }

        // 控制存取 Output
        static System.Threading.ManualResetEvent ManualResetEvent = new System.Threading.ManualResetEvent(true);
        //存取 log 用的方式
        public async System.Threading.Tasks.Task Output(string s, string keyword, bool append = true)
        {
            try
            {
                // Each message gets its own file, named from the time plus the keyword; at
                // 14:05:07.123 with keyword CopyFileError the name is 1405_07.123CopyFileError.txt
                // inside LogFileName, which Form1_Load sets to the day's folder.
                string hourminsec = System.DateTime.Now.ToString("HHmm_ss.fff");
                // 用時-分-秒區分檔案
                // 以 keyword 來決定訊息是屬於哪個部分
                string fileName = LogFileName + Path.DirectorySeparatorChar + hourminsec + keyword + ".txt";

                // 為寫入 log 順序與DateTime一致，造成 lock
                ManualResetEvent.WaitOne();
                System.Threading.Thread.Sleep(50);
                // Writes in append mode by default, so two messages with the same keyword in the
                // same millisecond end up in one file.
                using (StreamWriter writer = new StreamWriter(fileName, append))
                {
                    await writer.WriteLineAsync(s);
                    writer.Close();
                }
                ManualResetEvent.Set();
            }
            catch (Exception ex)
            {
                // A failed write is logged once more under OutputErrorLoader; if that write also
                // fails, the keyword check stops any further recursion.
                if (keyword != "OutputErrorLoader")
                    await Output(ex.ToString(), "OutputErrorLoader");
            }

        }
        #endregion

        #region Button
        // 檢查檔案
        private async void Check_file_Tick(object sender, EventArgs e)
        {
            try
            {

                IntPtr monitorptr;
                monitorptr = FindWindow(null, "MiterenConsole");

                // Either a file or a subfolder in the drop folder counts as a pending update.
                if (Directory.Exists(ATMSourcedir))
                {
                    if (Directory.GetDirectories(ATMSourcedir).Length != 0 || Directory.GetFiles(ATMSourcedir).Length != 0)
                    {
                        ATMHaveFile = true;
                    }
                    else
                    {
                        ATMHaveFile = false;
                    }
                }

                if (Directory.Exists(MonitorSourcedir))
                {
                    if (Directory.GetDirectories(MonitorSourcedir).Length != 0 || Directory.GetFiles(MonitorSourcedir).Length != 0)
                    {
                        MonitorHaveFile = true;
                    }
                    else
                    {
                        MonitorHaveFile = false;
                    }
                }


                // Only the Monitor update starts from this poll, and only while the console window
                // is absent; the ATM update is driven by timer2 instead.
                if (monitorptr == IntPtr.Zero && MonitorHaveFile)
                {
                    UpdateMonitor();
                }

            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "Check_fileTimerError");
            }
        }

        // 遞迴去複製資料夾
        private async System.Threading.Tasks.Task CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
        {
            // Copies the tree depth-first and overwrites files at the destination; files that are
            // locked are skipped without notice, and exceptions are logged and rethrown so the
            // caller's own catch runs.
            try
            {
                if (Directory.Exists(SourcePath))
                {
                    if (!Directory.Exists(DestinationPath))
                    {
                        Directory.CreateDirectory(DestinationPath);
                    }
                    // 資料夾底下的所有檔案
                    foreach (string file in Directory.GetFiles(SourcePath))
                    {
                        if (!IsFileLocked(file))
                        {
                            FileInfo f = new FileInfo(file);
                            f.CopyTo(DestinationPath + Path.DirectorySeparatorChar + f.Name, true);
                            // Each copied file advances the progress form; DoEvents lets it
                            // repaint because the copy runs on the UI thread.
                            Progress.Addprogess();
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                    // 資料夾底下所有資料夾
                    foreach (string folder in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo f = new DirectoryInfo(folder);
                        // Any subfolder whose name contains "git" (such as .git) is left out,
                        // matching the rule ComputeLen uses when counting.
                        if (!f.Name.Contains("git"))
                        {
                            await CopyDirectory(folder, DestinationPath + Path.DirectorySeparatorChar + f.Name, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "CopyFileError");
                throw;
            }
        }

        /// <summary>
        /// Opens the file for exclusive read/write; any IOException, including a missing file, is
        /// reported as locked, while other exceptions such as access denied propagate to the
        /// caller.
        /// </summary>
        public bool IsFileLocked(string filePath)
        {
            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open)) { }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            //file is not locked
            return false;
        }

        // 利用右鍵直接關閉
        private async void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await Output("Loader Manually Close", "LoaderManuallyClose");
            Environment.Exit(0);
        }

        // 計算檔案數量
        public int ComputeLen(string dir)
        {
            // Example: 3 files at the top, 2 in a subfolder and 4 in .git returns 5 when totallen
            // starts at 0.
            totallen += Directory.GetFiles(dir).Length;


            foreach (string d in Directory.GetDirectories(dir))
            {
                DirectoryInfo f = new DirectoryInfo(d);
                if (!f.Name.Contains("git"))
                {
                    ComputeLen(d);
                }

            }
            return totallen;
        }

        #region 取代
        /// <summary>
        /// Polling is stopped first so Check_file_Tick cannot start a Monitor update while files
        /// are being copied.
        /// </summary>
        private async void UpdateATM()
        {
            try
            {
                string UUID = (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Miteren", "uuid", "");

                if (ATMHaveFile)
                {
                    Check_file.Stop();
                    // Backs up the whole target folder into bkdir, named by version in Form1_Load,
                    // before any file is overwritten.
                    await CopyDirectory(ATMTargetdir, bkdir, true);
                    int len = ComputeLen(ATMSourcedir);
                    Progress.Set(0, len);
                    // Clears the shared counter so the next ComputeLen call starts from zero.
                    totallen = 0;
                    len = 0;
                    Progress.Show();
                    await CopyDirectory(ATMSourcedir, ATMTargetdir, true);
                    Progress.Maxprogess();
                    Progress.Hide();
                    // 讓檔案可以完全放置好
                    DialogResult dialog = MessageBox.Show("檔案升級完成即將重新啟動", "完成", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    if (dialog == DialogResult.OK)
                    {
                        // The drop folder is emptied only after the dialog returns OK, so a later
                        // poll does not see the same files again.
                        DeleteFolder(ATMSourcedir);
                        await Output("ATM Update success", "ATMUpdatesuccess");
                    }
                    Check_file.Start();
                    timer1.Start();
                }
                else
                {
                    Console.WriteLine("ATM沒有更新檔案");
                }
            }
            catch (Exception ex)
            {
                // On failure the drop folder is still cleared and polling resumed, so a broken
                // package is not retried.
                await Output(ex.ToString(), "ATMUpdateError");
                DeleteFolder(ATMSourcedir);
                Progress.Hide();
                Check_file.Start();
            }

        }

        //開機用的
        private void ComputerRestart()
        {
            // Reboots through WMI; EnablePrivileges must be set so the call may use the shutdown
            // privilege.
            ManagementClass managementClass = new ManagementClass("Win32_OperatingSystem");
            managementClass.Scope.Options.EnablePrivileges = true;
            using (var baseObject = managementClass.GetInstances())
            {
                foreach (ManagementObject obj in baseObject)
                {
                    obj.InvokeMethod("Reboot", null, null);

                }

            }
            managementClass.Dispose();
        }
        #endregion

        //Monitorback to Loader function
        private async void UpdateMonitor()
        {
            try
            {
                if (MonitorHaveFile)
                {
                    // Stops polling for the length of the update so the same files are not
                    // processed twice.
                    Check_file.Stop();
                    CloseEXE("MiterenConsole.exe");
                    CloseEXE("MiterenDetection.exe");

                    // Blocks the UI thread for 3 seconds to give the closed programs time to exit
                    // and release their files before they are overwritten.
                    System.Threading.Thread.Sleep(3000);
                    try
                    {
                        await CopyDirectory(MonitorSourcedir, MonitorTargetdir, true);
                        DeleteFolder(MonitorSourcedir);
                    }
                    catch (Exception ex)
                    {
                        // A copy failure is only logged; the flag is still cleared and both
                        // programs restarted, so whatever files are in place keep running.
                        await Output(ex.ToString(), "UpdateMonitorError");
                    }
                    MonitorHaveFile = false;
                    StartMonitor();
                    StartDetection();

                    Check_file.Start();
                    await Output("Monitor Update success", "MonitorUpdatesuccess");
                }
            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "UpdateMonitorError");
            }
        }

        // 資料夾刪除
        public async void DeleteFolder(string SourcePath)
        {
            // Removes the folder's contents but not the folder itself, so the drop folders stay in
            // place for the next poll.
            try
            {
                if (Directory.Exists(SourcePath))
                {
                    if (Directory.GetFiles(SourcePath).Length != 0)
                    {
                        foreach (string file in Directory.GetFiles(SourcePath))
                        {
                            FileInfo f = new FileInfo(file);

                            // Sets attributes to Normal so read-only files can be deleted.
                            File.SetAttributes(file, FileAttributes.Normal);
                            f.Delete();
                        }
                    }

                    foreach (string folder in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo f = new DirectoryInfo(folder);
                        // Folders whose name contains "_git2" are deleted in one recursive call;
                        // others are emptied first because Delete without recursion needs an empty
                        // folder.
                        if (f.Name.Contains("_git2"))
                        {
                            f.Delete(true);
                        }
                        else
                        {
                            // The nested call has no await outside its catch, so its deletions
                            // finish before the next line removes the folder unless it fails.
                            DeleteFolder(folder);
                            f.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "DeleteFolderError");
            }
        }

        //開啟Monitor
        public async void StartMonitor()
        {
            try
            {
                // UseShellExecute is false, so the path must point directly at the executable in
                // the working folder; launch errors are only logged.
                System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo(Environment.CurrentDirectory + Path.DirectorySeparatorChar + "MiterenConsole.exe");
                procInfo.UseShellExecute = false;
                procInfo.Arguments = "MonitorStart";
                System.Diagnostics.Process.Start(procInfo);
            }
            catch (Exception ex)
            {

                await Output(ex.ToString(), "OpenMonitorError");
            }
        }
        //開啟Detection
        public async void StartDetection()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo(Environment.CurrentDirectory + Path.DirectorySeparatorChar + "MiterenDetection.exe");
                procInfo.UseShellExecute = false;
                procInfo.Arguments = "DetectionStart";
                System.Diagnostics.Process.Start(procInfo);
            }
            catch (Exception ex)
            {

                await Output(ex.ToString(), "DetectionError");
            }
        }

        // 初始化
        private async void Form1_Load(object sender, EventArgs e)
        {
            try
            {

                // 先隱藏視窗
                this.Hide();
                try
                {
                    string VersionNumber = VersionNum(Environment.CurrentDirectory.Substring(0, Environment.CurrentDirectory.LastIndexOf(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar + MiterenConsole.Form1.application + ".exe");
                    bkdir = Environment.GetEnvironmentVariable("SystemDrive") + Path.DirectorySeparatorChar + "backup" + Path.DirectorySeparatorChar + VersionNumber;
                    if (!Directory.Exists(bkdir))
                    {
                        Directory.CreateDirectory(bkdir);
                    }
                }
                catch (Exception ex)
                {
                    // If the version cannot be read, bkdir stays empty and loading continues.
                    await Output(ex.ToString(), "CantFindATMexe");
                }


                // 檢查log框框
                string dateinfo = System.DateTime.Now.ToString("yyyy-MM-dd");
                // One log folder per day, relative to the working folder; Output builds file paths
                // from it.
                LogFileName = "Log" + Path.DirectorySeparatorChar + "exception" + Path.DirectorySeparatorChar + dateinfo;
                if (!Directory.Exists(LogFileName))
                {
                    System.IO.Directory.CreateDirectory("Log" + Path.DirectorySeparatorChar + "exception" + Path.DirectorySeparatorChar + dateinfo);
                }

                // 檢查檔案框框
                if (!Directory.Exists(MonitorSourcedir))
                {
                    System.IO.Directory.CreateDirectory(MonitorSourcedir);
                }

                // The drop folders are created here so the polling tick finds them existing.
                if (!Directory.Exists(ATMSourcedir))
                {
                    System.IO.Directory.CreateDirectory(ATMSourcedir);
                }

                if (!Directory.Exists(ATMTargetdir))
                {
                    System.IO.Directory.CreateDirectory(ATMTargetdir);
                }

                //開起監控的function
                StartMonitor();
                StartDetection();

                timer1.Start();

                //連線的監聽或傳送規則
                _udpSocket = new UDPSocket(2236, 2237,2235);
                // The socket is opened before timer2 starts, because timer2_Tick reads _udpSocket;
                // if an earlier step throws, neither happens.
                _udpSocket.Open(); // 開啟監聽Port
                timer2.Start();

            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "TaltaVioError");

            }
        }

        //檢查Monitor有沒有開啟
        private void timer1_Tick(object sender, EventArgs e)
        {
            IntPtr monitorptr;
            monitorptr = FindWindow(null, "MiterenConsole");
            // Does not relaunch the console while a Monitor update is pending, because
            // UpdateMonitor is about to replace and start it.
            if (monitorptr == IntPtr.Zero && !MonitorHaveFile)
            {
                StartMonitor();
            }
        }

        /// <summary>
        /// Writes a shortcut in the user's Startup folder so the loader runs at logon, overwriting
        /// any existing one.
        /// </summary>
        private async void Createshortcut()
        {
            try
            {
                //创建一个快捷方式对象
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)new IWshRuntimeLibrary.WshShell().CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TaltaVio" + "-shorcut.lnk"));
                //指定目标路径
                shortcut.Arguments = "";
                shortcut.TargetPath = System.Environment.CurrentDirectory + Path.DirectorySeparatorChar + "TaltaVio.exe";
                //这个属性指定应用程序的使用方式，如最小化、最大化、标准，分别对应1，3，7。
                shortcut.WindowStyle = 1;
                //备注
                shortcut.Description = "TaltaVio";
                //工作目录
                shortcut.WorkingDirectory = System.Environment.CurrentDirectory;

                //保存快捷方式
                shortcut.Save();
            }
            catch (Exception ex)
            {
                await Output(ex.ToString(), "CreateshortcutError");
            }
        }

        /// <summary>
        /// Matches processes by name without the extension and asks each to close its main window;
        /// it neither waits nor kills, so processes without a main window keep running.
        /// </summary>
        public static void CloseEXE(string exename)
        {
            var proc = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(exename));

            foreach (var x in proc)
            {
                x.CloseMainWindow();
            }
        }

        public static string VersionNum(string exedir)
        {
            FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(exedir);
            return string.Format("{0}.{1}.{2}.{3}", VersionInfo.FileMajorPart, VersionInfo.FileMinorPart, VersionInfo.FileBuildPart, VersionInfo.FilePrivatePart);
        }

        #endregion

        private void timer2_Tick(object sender, EventArgs e)
        {
            if (_udpSocket.ATMSureUpdate == true)
            {
                Console.WriteLine("ATMUpdate : " + _udpSocket.ATMSureUpdate.ToString());
                // The flag is cleared before UpdateATM runs so the next 3-second tick does not
                // start the update again.
                _udpSocket.ATMSureUpdate = false;
                UpdateATM();
            }
        }
    }
}
