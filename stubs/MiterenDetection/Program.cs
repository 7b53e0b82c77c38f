// Stand-in for the maker's detection program MiterenDetection.exe, which can't be had here:
// a window titled "MiterenDetection" that runs until it is closed.
using System;
using System.Windows.Forms;

namespace MiterenDetection
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "MiterenDetection" });
        }
    }
}
