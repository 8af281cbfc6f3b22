namespace FenmeBex.Installer.Core
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Importance of a log line; Forced lines mark the session itself.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Normal,
        Important,
        Forced
    }

    /// <summary>
    /// The installation log, installation.log beside the program; lines are appended, one session
    /// after another.
    /// </summary>
    public static class Log
    {
        public const string FileName = "installation.log";

        private static readonly object s_lock = new object();
        private static StreamWriter s_writer;

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); }
        }

        public static void Initialize()
        {
            lock (s_lock)
            {
                if (s_writer == null)
                {
                    s_writer = new StreamWriter(FilePath, true) { AutoFlush = true };
                }
            }
        }

        /// <summary>
        /// Writes one line; with arguments the message is a format string. Nothing is written before
        /// Initialize or after Shutdown.
        /// </summary>
        public static void Write(LogLevel level, string message, params object[] args)
        {
            string text = args != null && args.Length > 0 ? string.Format(CultureInfo.InvariantCulture, message, args) : message;
            lock (s_lock)
            {
                if (s_writer != null)
                {
                    s_writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
                }
            }
        }

        public static void WriteException(string message, Exception exception)
        {
            Write(LogLevel.Forced, "{0}{1}{2}", message, Environment.NewLine, exception);
        }

        public static void WriteEmptyLine()
        {
            lock (s_lock)
            {
                if (s_writer != null)
                {
                    s_writer.WriteLine();
                }
            }
        }

        public static void Shutdown()
        {
            lock (s_lock)
            {
                if (s_writer != null)
                {
                    s_writer.Dispose();
                    s_writer = null;
                }
            }
        }

        /// <summary>
        /// The machine, system, runtime, user and culture, on one line.
        /// </summary>
        public static string GetSystemInfo()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "System: machine {0}, OS {1} ({2}-bit), CLR {3}, process {4}-bit, user {5}, culture {6}.",
                Environment.MachineName, Environment.OSVersion, Environment.Is64BitOperatingSystem ? 64 : 32,
                Environment.Version, Environment.Is64BitProcess ? 64 : 32, Environment.UserName, CultureInfo.CurrentCulture.Name);
        }
    }
}
