/*
 * Entry point: it registers the crash and exit handlers, refuses to continue without administrator
 * rights, opens the log, and hands control to Executor.Start, which runs the message loop.
 */
namespace FenmeBex.Installer.Executor
{
    using System;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;
    using FenmeBex.Installer.Core;

    static class Program
    {
        /// <summary>
        /// WinForms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.ApplicationExit += Application_ApplicationExit;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // ThreadException covers exceptions on the UI thread during the message loop, and
            // UnhandledException covers the rest; both write a crash file.
            Application.ThreadException += Application_ThreadException;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The check comes before Log.Initialize, so non-administrator runs produce no log
            // session.
            if (!IsRunAsAdmin())
            {
                MessageBox.Show(Resources.StrErrorAdminRequired, Resources.StrError, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            Log.Initialize();
            Log.Write(LogLevel.Forced, "================ Session Started ================");
            Executor executor = new Executor();
            executor.Start();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the cast passes null.
            Globals.DumpErrorToCrashFile("Installer", e.ExceptionObject as Exception);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Globals.DumpErrorToCrashFile("Installer", e.Exception);
        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            Log.Write(LogLevel.Forced, "================ Session Ended ================");
            Log.WriteEmptyLine();
            // Shutdown comes after the end marker so that the final lines reach the log.
            Log.Shutdown();
        }

        private static bool IsRunAsAdmin()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // With UAC, a non-elevated process run by an administrator account returns false here.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
