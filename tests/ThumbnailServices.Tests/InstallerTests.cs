/*
 * Launches the installer program under a virtual X display, closes its window with key presses,
 * and reads the log file it leaves next to the executable. When a version is given, Run first
 * records it in a registry folder created for that call by a shell script. It then deletes any old
 * log and starts the program, and Shell fails the test after 90 seconds. One test walks through
 * four setups in turn, each depending on the log having been removed before the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ThumbnailServices.Tests
{
    /// <summary>
    /// The installer program under Xvfb as the README starts it, with the registry stand-in script;
    /// xdotool presses the key that closes its window or message box.
    /// </summary>
    public class InstallerTests
    {
        /// <summary>
        /// Without a trailing slash, the expected path built with "/" in the test has a single
        /// separator.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        static readonly string LogPath = Path.Combine(Folder, "installation.log");

        /// <summary>Runs the program once; returns its log, or null when it wrote none.</summary>
        static string Run(string sharePointVersion, string user = null)
        {
            string registry = Path.Combine(FarmFixture.Hive, "registry-" + Guid.NewGuid().ToString("N"));
            string script = Path.GetFullPath(Path.Combine(Folder, "../../../../../stubs/sharepoint-registry.sh"));
            if (sharePointVersion != null)
                Shell(string.Format("MONO_REGISTRY_PATH='{0}' '{1}' install {2}", registry, script, sharePointVersion));
            // Deleting the old log lets a run that writes none return null instead of the previous
            // run's log.
            File.Delete(LogPath);
            string program = string.Format("{0}env HOME=/tmp MONO_REGISTRY_PATH='{1}' mono '{2}/FenmeBexInstallerExecutor.exe'", user == null ? "" : "runuser -u " + user + " -- ", registry, Folder);
            // Starts the program in the background and polls for any visible window for up to 80 ×
            // 0.25 s = 20 s. After a further second it presses Escape then Return and waits for
            // the program to exit.
            Shell("xvfb-run -a -s '-ac -screen 0 800x600x24' sh -c \"" + program + " & pid=\\$!; " +
                  "for i in \\$(seq 80); do xdotool search --onlyvisible --name . >/dev/null 2>&1 && break; sleep 0.25; done; sleep 1; " +
                  "xdotool key Escape Return; wait \\$pid\"");
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : null;
        }

        static void Shell(string command)
        {
            // Backslashes, double quotes and dollar signs are escaped before the command is
            // wrapped in double quotes for bash -c.
            using (var process = Process.Start(new ProcessStartInfo("bash", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$") + "\"") { UseShellExecute = false }))
                Assert.True(process.WaitForExit(90000), "timed out: " + command);
        }

        [Fact]
        public void LoadsTheModuleOfTheInstalledGenerationOrEndsInAMessageAndTheLog()
        {
            string log = Run("15.0");
            Assert.Contains("Found installed SharePoint. Generation: SP2013. Edition: Server.", log);
            Assert.Contains("Main form has been created.", log);
            Assert.Contains("Session Ended", log);

            // With no version recorded, the program must report an unknown version and stop before
            // preparation completes.
            log = Run(null);
            Assert.Contains("Unable to determine the version of the installed SharePoint (unknown version", log);
            Assert.DoesNotContain("Preparation Completed", log);

            log = Run("14.0");
            Assert.Contains("Loading assembly " + Folder + "/FenmeBex.Installer.SP2010.dll", log);
            Assert.Contains("Unable to start application.", log);

            // Run as the "nobody" user, the program is expected to write no log at all.
            Assert.Null(Run("15.0", "nobody"));
        }
    }
}
