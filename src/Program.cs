/*
 * Ensures a single instance: Main exits if another process runs the same executable path,
 * otherwise it runs the Form1 message loop.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TaltaVio
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            //if already running
            if (PriorProcess() != null)
                return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        public static Process PriorProcess()
        {

            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);

            foreach (Process p in procs)
            {
                try
                {
                    // Matching on the executable path as well as the name lets copies started from
                    // other folders run; processes whose module cannot be read are ignored.
                    if ((p.Id != curr.Id) &&
                        (p.MainModule.FileName == curr.MainModule.FileName))
                        return p;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // another session's process, which this user may not read
                }
            }
            return null;
        }

    }
}
