/*
 * Starts the Windows Forms application: it prepares the shell host, visual styles and text
 * rendering, installs a fault handler, then runs the main form until it closes.
 */
#pragma warning disable 1591

namespace Launcher
{
    #region Using directives

    using System;
    using System.Windows.Forms;

    #endregion

    static class AppStartup
    {
        [STAThread]
        static void Main()
        {
            ShellHost.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FaultHandler.Install();
            Application.Run(new ML2Mini.ML2Mini());
        }

        static AppStartup()
        {
            ShellHost.Initialize();
        }
    }
}
