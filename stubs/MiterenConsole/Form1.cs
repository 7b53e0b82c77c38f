// Stand-in for the maker's monitor program MiterenConsole.exe, which can't be had here:
// a window titled "MiterenConsole" that the loader starts and watches, and the name of the ATM program.
using System;
using System.Windows.Forms;

namespace MiterenConsole
{
    public class Form1 : Form
    {
        // ATM 程式名稱 (上層資料夾的 <application>.exe)
        public static string application = "ATM";

        public Form1()
        {
            this.Text = "MiterenConsole";
        }

        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
