namespace FenmeBex.Installer.Core
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Creates the installer's main form; each generation's module implements it.
    /// </summary>
    public interface IAppFormCreator
    {
        Form CreateMainForm();
    }

    public class SPInstallException : Exception
    {
        public SPInstallException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public static class Globals
    {
        private static string ProgramFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// The installer module of each SharePoint generation, beside the program.
        /// </summary>
        public static string FenmeBexInstallerSP2007Path
        {
            get { return Path.Combine(ProgramFolder, "FenmeBex.Installer.SP2007.dll"); }
        }

        public static string FenmeBexInstallerSP2010Path
        {
            get { return Path.Combine(ProgramFolder, "FenmeBex.Installer.SP2010.dll"); }
        }

        public static string FenmeBexInstallerSP2013Path
        {
            get { return Path.Combine(ProgramFolder, "FenmeBex.Installer.SP2013.dll"); }
        }

        public static string FenmeBexInstallerSP2016Path
        {
            get { return Path.Combine(ProgramFolder, "FenmeBex.Installer.SP2016.dll"); }
        }

        /// <summary>
        /// Writes the error (or a note that none was given) to a new crash file beside the program,
        /// named after the source and the time; a failure to write is ignored.
        /// </summary>
        public static void DumpErrorToCrashFile(string source, Exception exception)
        {
            try
            {
                string path = Path.Combine(ProgramFolder, string.Format("{0}_crash_{1:yyyyMMdd_HHmmss_fff}.txt", source, DateTime.Now));
                File.WriteAllText(path, exception != null ? exception.ToString() : "An unknown error object was thrown.");
            }
            catch (Exception)
            {
            }
        }
    }
}
