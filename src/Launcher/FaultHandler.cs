#pragma warning disable 1591

namespace Launcher
{
    #region Using directives

    using System;
    using System.Windows.Forms;

    #endregion

    static class FaultHandler
    {
        // Installs the handling of unhandled exceptions, of the form's thread and of any other,
        // which shows the error in a message box.
        internal static void Install()
        {
            Application.ThreadException += (sender, e) => ShowFault(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowFault(e.ExceptionObject as Exception);
        }

        private static void ShowFault(Exception exception)
        {
            MessageBox.Show(exception?.ToString(), "Hata", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
    }
}
