using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Hosting;

namespace FarmHost
{
    /// <summary>
    /// Starts the host: the farm, its pages and the console all run in the ASP.NET application's
    /// domain, so the pages see the same in-memory farm as the commands.
    /// </summary>
    public static class Program
    {
        /// <summary>Each argument Key=Value overrides the setting of that key in the program's config.</summary>
        public static int Main(string[] args)
        {
            var values = new System.Collections.Specialized.NameValueCollection(ConfigurationManager.AppSettings);
            foreach (var arg in args)
                values[arg.Substring(0, Math.Max(0, arg.IndexOf('=')))] = arg.Substring(arg.IndexOf('=') + 1);
            var settings = new HostSettings
            {
                Port = int.Parse(values["Port"] ?? "8080"),
                Hive = Path.GetFullPath(values["SharePointHive"] ?? "farm"),
                ContentFolder = Path.GetFullPath(values["ContentFolder"] ?? "example/content"),
                ProgramFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')
            };
            PrepareWebRoot(settings);
            // The event log (written by the document preview solution) is kept as files in the hive.
            if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(settings.Hive, "eventlog"));
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", settings.WebRoot);
            return host.Run(settings);
        }

        /// <summary>
        /// The web application's folder: the site's files, the program in bin (ASP.NET loads it from
        /// there), and the global resources the deployed solutions carry.
        /// </summary>
        static void PrepareWebRoot(HostSettings settings)
        {
            string root = settings.WebRoot;
            Copy(Path.Combine(settings.ProgramFolder, "site"), root, "*");
            Copy(Path.Combine(settings.ProgramFolder, "hive"), settings.Hive, "*");
            CopyProgram(settings.ProgramFolder, Path.Combine(root, "bin"));
            Copy(Path.Combine(settings.ProgramFolder, "deploy/15/Config/AdminResources"), Path.Combine(root, "App_GlobalResources"), "*.resx");
        }

        /// <summary>This program and the assemblies it references from its folder, and no others.</summary>
        static void CopyProgram(string folder, string bin)
        {
            Directory.CreateDirectory(bin);
            var pending = new System.Collections.Generic.Queue<string>(new[] { typeof(Program).Assembly.GetName().Name });
            var seen = new System.Collections.Generic.HashSet<string>();
            while (pending.Count > 0)
            {
                string name = pending.Dequeue();
                string path = new[] { ".dll", ".exe" }.Select(ext => Path.Combine(folder, name + ext)).FirstOrDefault(File.Exists);
                if (!seen.Add(name) || path == null)
                    continue;
                File.Copy(path, Path.Combine(bin, Path.GetFileName(path)), true);
                foreach (var reference in System.Reflection.Assembly.LoadFrom(path).GetReferencedAssemblies())
                    pending.Enqueue(reference.Name);
            }
        }

        static void Copy(string source, string target, string pattern)
        {
            if (!Directory.Exists(source))
                return;
            foreach (var file in Directory.GetFiles(source, pattern, SearchOption.AllDirectories))
            {
                string path = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(file, path, true);
            }
        }
    }

    /// <summary>The host's object in the ASP.NET application's domain.</summary>
    public class Host : MarshalByRefObject
    {
        /// <summary>Reads commands from this domain's console, so no argument crosses domains.</summary>
        public int Run(HostSettings settings)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var farm = new Farm(settings);
            var commands = new Commands(farm, output);
            using (var server = new WebServer(settings))
            {
                output.WriteLine("Farm ready: {0} (site collection {1}), Central Administration {2}. Type help for the commands.",
                    farm.WebApplication.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default), farm.Site.Url,
                    farm.AdminWebApplication.GetResponseUri(Microsoft.SharePoint.Administration.SPUrlZone.Default));
                while (true)
                {
                    output.Write("> ");
                    output.Flush();
                    string line = input.ReadLine();
                    if (line == null || !commands.Execute(line))
                        return 0;
                }
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
