/*
 * Starts the Windows Forms app and runs LauncherForm with the "baseUrl" app setting (or "" if it
 * is missing) and the startup folder.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace BelriNor
{
    enum St { Checking, Downloading, Ready, Error, Busy }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm(ConfigurationManager.AppSettings["baseUrl"] ?? "", Application.StartupPath));
        }
    }
}
