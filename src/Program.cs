/*
 * Starts the program: visual styles first, then the main window until it is closed.
 */
using System;
using System.Windows.Forms;

namespace E36Scan
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
