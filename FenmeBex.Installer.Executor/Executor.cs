/*
 * Prepares and launches the installer UI: Start logs system details, detects which SharePoint
 * generation is installed, loads the installer assembly for that generation, and runs the form it
 * produces. Control passes from GetInstalledSPGeneration to CreateMainForm to Application.Run, and
 * any exception from these steps ends up in Start's single handler. That handler shows the user an
 * error dialog, writes the details to the log and exits. CreateMainForm takes the first concrete
 * IAppFormCreator type in the loaded assembly whose CreateMainForm returns a non-null form.
 */
namespace FenmeBex.Installer.Executor
{
    using System;
    using FenmeBex.Installer.Core;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Security.Policy;
    using System.Threading;
    using System.Windows.Forms;
    using System.Linq;

    [SPGenerationDependent(true, true, true, true)]
    class Executor
    {
        /// <summary>
        /// Log message templates; the {0} and {1} placeholders are filled from the extra arguments
        /// passed with them to Log.Write.
        /// </summary>
        private static class StringConstants
        {
            public const string PreparationStarted = "Preparation Started.";
            public const string CoreAssembly = "Core assembly: {0} (version {1}).";
            public const string DetectionSPVersion = "Detection of the installed SP version...";
            public const string FoundInstalledSP = "Found installed SharePoint. Generation: {0}. Edition: {1}.";
            public const string UnableToDetermineSPVersionError = "Unable to determine the version of the installed SharePoint. (error was occured).";
            public const string UnableToDetermineSPVersionUnknown = "Unable to determine the version of the installed SharePoint (unknown version or SharePoint is not installed).";
            public const string UnknownSPGeneration = "Unknown SharePoint generation: {0}.";
            public const string LoadingAssembly = "Loading assembly {0}...";
            public const string SearchingIAppFormCreator = "Assembly {0} (version {1}) has been loaded. Searching IAppFormCreator interface...";
            public const string TryCreateMainForm = "Try to create main form using creator type {0}...";
            public const string MainFormCreated = "Main form has been created.";
            public const string UnableToFindIAppFormCreator = "Unable to find type with inteface {0} in assembly {1}.";
            public const string UnableToStartApplication = "Unable to start application.";
            public const string PreparationCompleted = "Preparation Completed.";
        }

        public void Start()
        {
            Log.Write(LogLevel.Normal, StringConstants.PreparationStarted);
            Log.Write(LogLevel.Normal, Log.GetSystemInfo());

            try
            {
                // Log lives in the core assembly, so this finds that assembly, and its file
                // version is then read from disk.
                var assembly = Assembly.GetAssembly(typeof(Log));
                if (assembly != null)
                {
                    Log.Write(LogLevel.Normal, StringConstants.CoreAssembly, assembly.FullName, this.GetFileVersion(assembly.Location));
                }

                // Detection must succeed before any generation-specific assembly is loaded,
                // because the generation picks the assembly path.
                SPGeneration generation = this.GetInstalledSPGeneration();
                Form mainForm = this.CreateMainForm(generation);
                Log.Write(LogLevel.Important, StringConstants.PreparationCompleted);
                // Blocks until the main form closes, so PreparationCompleted is logged before the
                // UI appears rather than after.
                Application.Run(mainForm);
            }
            catch (Exception exc)
            {
                // The dialog points the user to the log file, and the full exception is written to
                // the log just after it.
                MessageBox.Show(
                    string.Format(Resources.StrErrorUnhandledException, Log.FileName, Environment.NewLine, exc.Message),
                    Resources.StrError, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Log.WriteException(StringConstants.UnableToStartApplication, exc);
                Application.Exit();
            }
        }

        /// <summary>
        /// Either failure, an exception while detecting or a generation of Unknown, becomes an
        /// InvalidOperationException with its own message, which Start catches.
        /// </summary>
        private SPGeneration GetInstalledSPGeneration()
        {
            Log.Write(LogLevel.Normal, StringConstants.DetectionSPVersion);
            var result = SPGeneration.Unknown;

            try
            {
                var spVersion = new SPVersion();
                result = spVersion.Generation;
                Log.Write(LogLevel.Normal, StringConstants.FoundInstalledSP, spVersion.Generation, spVersion.Edition);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(StringConstants.UnableToDetermineSPVersionError, ex);
            }

            // Unknown without an exception means SharePoint is absent or its version is not
            // recognised.
            if (result == SPGeneration.Unknown)
                throw new InvalidOperationException(StringConstants.UnableToDetermineSPVersionUnknown);

            return result;
        }

        [SPGenerationDependent(true, true, true, true)]
        private Form CreateMainForm(SPGeneration generation)
        {
            string assemblyPath;
            // Four generations are supported, each with a fixed installer assembly path.
            switch (generation)
            {
                case SPGeneration.SP2007:
                    assemblyPath = Globals.FenmeBexInstallerSP2007Path;
                    break;
                case SPGeneration.SP2010:
                    assemblyPath = Globals.FenmeBexInstallerSP2010Path;
                    break;
                case SPGeneration.SP2013:
                    assemblyPath = Globals.FenmeBexInstallerSP2013Path;
                    break;
                case SPGeneration.SP2016:
                    assemblyPath = Globals.FenmeBexInstallerSP2016Path;
                    break;
                default:
                    // Reached for any enum value other than the four listed, such as Unknown.
                    throw new ArgumentException(string.Format(StringConstants.UnknownSPGeneration, generation));
            }

            Log.Write(LogLevel.Normal, StringConstants.LoadingAssembly, assemblyPath);

            // AddHost rather than AddHostEvidence<T>, which Mono's runtime lacks.
            Evidence evidence = new Evidence();
            evidence.AddHost(new Url(assemblyPath));
            evidence.AddHost(new Zone(SecurityZone.MyComputer));

            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            Log.Write(LogLevel.Normal, StringConstants.SearchingIAppFormCreator, assembly.FullName, this.GetFileVersion(assemblyPath));

            // GetInterface matches on the simple name, so an interface called IAppFormCreator in
            // any namespace qualifies. Filtering out abstract types also drops interfaces, which
            // Activator cannot instantiate.
            var types = assembly.GetTypes().Where(type => type.GetInterface("IAppFormCreator") != null && !type.IsAbstract);

            // Candidates are tried in GetTypes order. A creator that returns null moves the loop
            // on to the next type.
            foreach (var type in types)
            {
                Log.Write(LogLevel.Normal, StringConstants.TryCreateMainForm, type.FullName);

                // This needs a parameterless constructor. Exceptions here fall outside the try
                // below, so they reach Start unchanged.
                var instance = (IAppFormCreator)Activator.CreateInstance(type);
                try
                {
                    var result = instance.CreateMainForm();
                    if (result != null)
                    {
                        Log.Write(LogLevel.Normal, StringConstants.MainFormCreated);
                        Log.Write(LogLevel.Normal, string.Format("Current UI Culture: {0}, Current Culture: {1}", Thread.CurrentThread.CurrentUICulture.Name, Thread.CurrentThread.CurrentCulture.Name));
                        return result;
                    }
                }
                catch (SecurityException ex)
                {
                    throw new SPInstallException(Resources.StrErrorNoPermissionsForMainForm, ex);
                }
            }

            // Reached when there are no candidate types or when every candidate returned null.
            throw new InvalidOperationException(string.Format(StringConstants.UnableToFindIAppFormCreator, "IAppFormCreator", assemblyPath));
        }

        private string GetFileVersion(string path)
        {
            // A relative path is resolved against the current directory, and a missing file yields
            // "unknown" instead of an exception.
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
                return "unknown";

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // This can be null when the file has no version resource.
            return versionInfo.FileVersion;
        }
    }
}
