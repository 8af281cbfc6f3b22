/*
 * Turns console command lines into operations on a host farm and prints the results to the output
 * writer. Execute splits a line into quoted-aware arguments and hands the lowercased first word to
 * Run, which switches to the matching operation. Most operations either read the farm, the root
 * web or the thumbnail service and print what they find, or call Farm to install, upgrade or
 * activate something. Any exception from a command is caught in Execute and printed with its inner
 * exceptions, so one failed command never ends the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceApplication;
using ThumbnailServiceCommon;

namespace FarmHost
{
    /// <summary>The farm administrator's console commands.</summary>
    public class Commands
    {
        /// <summary>
        /// The farm every command works on; it also provides the root web, the solutions and the
        /// hive path.
        /// </summary>
        readonly Farm m_farm;
        /// <summary>
        /// Receives all command output, including error reports.
        /// </summary>
        readonly TextWriter m_out;

        public Commands(Farm farm, TextWriter output)
        {
            m_farm = farm;
            m_out = output;
        }

        public const string Help = @"Commands:
  solutions                                list the solutions and whether they are installed
  install <solution> | uninstall <solution> | upgrade <solution>
  features                                 list the features and where they are active
  activate <feature> [url] | deactivate <feature> [url]
  farm                                     show services, proxies, instances, applications, pools
  jobs | runjobs                           list the timer jobs | run them all now
  thumbnails <document url> [png|jpeg width height keepaspect pages]
  available <document url> | oostatus | defaults
  createlist <title> [doc|custom]          create a list in the root web
  lists                                    show the root web's lists with their columns and views
  site                                     show the site columns, groups, Document content type links, receivers
  webconfig                                show the web.config modifications in force on each web application
  eventlog [n]                             show the last n entries of the Application event log
  item <document url>                      show an item's fields and the thumbnail files written for it
  items                                    list the document library's items with their urls
  log [n]                                  show the last n lines of the ULS log
  help | quit";

        /// <summary>Runs one command line; false when it asks to quit.</summary>
        public bool Execute(string line)
        {
            // A blank line or one holding only whitespace gives no arguments and is ignored.
            var args = Split(line);
            if (args.Count == 0)
                return true;
            try
            {
                // The command word is compared case-insensitively, but the arguments keep their
                // case. For example, "Install thumb" runs "install" with args ["thumb"].
                return Run(args[0].ToLowerInvariant(), args.Skip(1).ToList());
            }
            catch (Exception ex)
            {
                // Printing the whole chain of inner exceptions shows why a farm operation failed
                // when only the outer exception names the step.
                m_out.WriteLine("Error: {0}: {1}", ex.GetType().Name, ex.Message);
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    m_out.WriteLine("  because {0}: {1}", inner.GetType().Name, inner.Message);
                // Returning true keeps the console running after any error.
                return true;
            }
        }

        /// <summary>
        /// Splits on whitespace outside double quotes, and the quote characters themselves are
        /// dropped. For example, 'createlist "My Docs" custom' gives [createlist, My Docs, custom].
        /// An unclosed quote keeps the remaining spaces in the last argument.
        /// </summary>
        static List<string> Split(string line)
        {
            var result = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    // Setting any here means that "" on its own still gives an empty argument
                    // instead of being skipped.
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    // The check on any skips runs of whitespace, so repeated spaces give no empty
                    // arguments.
                    if (any)
                        result.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
                result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Returns false only for quit or exit. Every other command, including unknown ones,
        /// returns true.
        /// </summary>
        bool Run(string command, List<string> args)
        {
            switch (command)
            {
                case "quit":
                case "exit":
                    return false;
                case "help":
                    m_out.WriteLine(Help);
                    break;
                case "solutions":
                    // Installed means the farm's solution store holds the package's id, which
                    // Install adds and Uninstall deletes.
                    foreach (var solution in m_farm.Solutions)
                        m_out.WriteLine("{0}  {1}", solution.Name, SPFarm.Local.Solutions[solution.Id] != null ? "installed" : "not installed");
                    break;
                case "install":
                    // Solution resolves the name by case-insensitive prefix, so "thumb" is enough.
                    // Missing or unmatched names throw before the farm is touched.
                    m_farm.Install(Solution(args));
                    m_out.WriteLine("Installed {0}.", Solution(args).Name);
                    break;
                case "uninstall":
                    m_farm.Uninstall(Solution(args));
                    m_out.WriteLine("Uninstalled {0}.", Solution(args).Name);
                    break;
                case "upgrade":
                    m_farm.Upgrade(Solution(args));
                    m_out.WriteLine("Upgraded {0}.", Solution(args).Name);
                    break;
                case "lists":
                    foreach (var list in m_farm.Site.RootWeb.Lists)
                    {
                        m_out.WriteLine("{0} ({1}): columns {2}", list.Title, list.BaseType, string.Join(", ", list.Fields.Select(f => f.InternalName + ":" + f.TypeAsString)));
                        foreach (var view in list.Views)
                            m_out.WriteLine("  view {0}: {1}", view.Title, string.Join(", ", view.ViewFields.Cast<string>()));
                    }
                    break;
                case "site":
                    {
                        var web = m_farm.Site.RootWeb;
                        m_out.WriteLine("Site columns: {0}", string.Join(", ", web.Fields.Select(f => string.Format("{0}:{1} ({2}, group {3})", f.InternalName, f.TypeAsString, f.GetType().Name, f.Group))));
                        m_out.WriteLine("Groups: {0}", string.Join(", ", web.SiteGroups.Select(g => g.Name)));
                        // The document content type id is looked up directly, so this line throws
                        // if the root web has no such content type.
                        m_out.WriteLine("Document content type links: {0}", string.Join(", ", web.ContentTypes[new SPContentTypeId("0x0101")].FieldLinks.Select(l => l.Name)));
                        m_out.WriteLine("List event receivers: {0}", string.Join(", ", web.EventReceivers.Select(r => r.Type + " " + r.Class)));
                        break;
                    }
                case "webconfig":
                    foreach (var webApplication in new[] { m_farm.WebApplication, m_farm.AdminWebApplication })
                    {
                        m_out.WriteLine("{0}:", Describe(webApplication));
                        // A web application with no applied modifications lists nothing instead of
                        // failing on null.
                        foreach (var modification in webApplication.AppliedWebConfigModifications ?? new List<SPWebConfigModification>())
                            m_out.WriteLine("  {0}", modification);
                    }
                    break;
                case "eventlog":
                    {
                        var entries = new System.Diagnostics.EventLog("Application").Entries.Cast<System.Diagnostics.EventLogEntry>().ToList();
                        // The count defaults to 10, and int.Parse throws on a non-number, which
                        // Execute reports. With 25 entries and n = 10, the first 15 are skipped.
                        // When n exceeds the count, Math.Max keeps the skip at 0 and all entries
                        // show.
                        foreach (var entry in entries.Skip(Math.Max(0, entries.Count - (args.Count > 0 ? int.Parse(args[0]) : 10))))
                            m_out.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", entry.TimeGenerated, entry.EntryType, entry.Source, entry.Message.Replace(Environment.NewLine, " | "));
                        break;
                    }
                case "features":
                    foreach (var feature in m_farm.Solutions.SelectMany(s => s.Features))
                    {
                        // Installed only means the definition is registered. Activity is checked
                        // separately in every place its scope allows, as listed by FeatureScopes.
                        var installed = SPFarm.Local.FeatureDefinitions[feature.Definition.Id] != null;
                        var active = m_farm.FeatureScopes(feature.Definition.Scope).Where(f => f[feature.Definition.Id] != null).Select(f => Describe(f[feature.Definition.Id].Parent));
                        m_out.WriteLine("{0} ({1}, {2}){3}", feature.Name, feature.Definition.Scope, installed ? "installed" : "not installed",
                            active.Any() ? ": active on " + string.Join(", ", active) : "");
                    }
                    break;
                case "activate":
                case "deactivate":
                    {
                        // Features are found by exact, case-insensitive name. The optional URL
                        // picks which web application, site or web to act on, and without it
                        // FeaturesAt uses the main web application or the root site.
                        var feature = m_farm.FindFeature(Arg(args, 0, "feature"));
                        if (feature == null)
                            throw new ArgumentException("No such feature: " + args[0]);
                        // Farm-scoped features ignore the URL because the farm has only one
                        // feature collection.
                        var features = m_farm.FeaturesAt(feature.Definition.Scope, args.Count > 1 ? args[1] : null);
                        if (command == "activate")
                            features.Add(feature.Definition.Id);
                        else
                            features.Remove(feature.Definition.Id);
                        m_out.WriteLine("{0} {1}.", feature.Name, command == "activate" ? "activated" : "deactivated");
                        break;
                    }
                case "farm":
                    ShowFarm();
                    break;
                case "jobs":
                    // Lists only the jobs of the two web applications, while runjobs gathers its
                    // jobs through every farm service.
                    foreach (var job in AllJobs())
                        m_out.WriteLine("{0} '{1}' on {2}, {3}", job.Name, job.Title, Describe(job.Parent), job.Schedule);
                    break;
                case "runjobs":
                    foreach (var job in m_farm.RunTimerJobs())
                        m_out.WriteLine("Ran {0} on {1}.", job.Name, Describe(job.Parent));
                    break;
                case "thumbnails":
                    ShowThumbnails(args);
                    break;
                case "available":
                    // Each thumbnail-service call builds a fresh client through Client, which
                    // talks to the service through the web application's proxy group.
                    m_out.WriteLine(Client().IsThumbnailAvailable(Arg(args, 0, "document url")) ? "available" : "not available");
                    break;
                case "oostatus":
                    m_out.WriteLine(Client().UpdateOOConnectionStatus() ? "office connection: available" : "office connection: not available");
                    break;
                case "defaults":
                    m_out.WriteLine(Client().GetDefaultSettings());
                    break;
                case "createlist":
                    {
                        // A second argument starting with c or C makes a custom list, and anything
                        // else, or nothing, makes a document library. Args[0] on the next lines is
                        // safe because Arg has already checked it.
                        var type = args.Count > 1 && args[1].StartsWith("c", StringComparison.OrdinalIgnoreCase) ? SPListTemplateType.GenericList : SPListTemplateType.DocumentLibrary;
                        m_farm.Site.RootWeb.Lists.Add(Arg(args, 0, "title"), string.Empty, type);
                        m_out.WriteLine("Created {0} '{1}'.", type, args[0]);
                        break;
                    }
                case "item":
                    ShowItem(Arg(args, 0, "document url"));
                    break;
                case "items":
                    foreach (var list in m_farm.Site.RootWeb.Lists.OfType<SPDocumentLibrary>())
                        foreach (SPListItem item in list.Items)
                            m_out.WriteLine("{0} #{1}: {2}", list.Title, item.ID, item["EncodedAbsUrl"]);
                    break;
                case "log":
                    {
                        var path = SPDiagnosticsServiceBase.LogFilePath;
                        var lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
                        // The count defaults to 20 lines. A missing log file prints nothing
                        // instead of failing.
                        foreach (var logLine in lines.Skip(Math.Max(0, lines.Length - (args.Count > 0 ? int.Parse(args[0]) : 20))))
                            m_out.WriteLine(logLine);
                        break;
                    }
                default:
                    m_out.WriteLine("Unknown command '{0}'. Type help for the list.", command);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reports a missing positional argument by its name, and Execute turns that into an error
        /// line.
        /// </summary>
        static string Arg(List<string> args, int index, string name)
        {
            if (args.Count <= index)
                throw new ArgumentException("Missing " + name + ".");
            return args[index];
        }

        /// <summary>
        /// Throws for a missing or unmatched name. Otherwise it returns the first solution whose
        /// name starts with the argument.
        /// </summary>
        SolutionInfo Solution(List<string> args)
        {
            var solution = m_farm.FindSolution(Arg(args, 0, "solution name"));
            if (solution == null)
                throw new ArgumentException("No such solution: " + args[0]);
            return solution;
        }

        /// <summary>
        /// Makes a feature or job parent readable. Sites and webs give their URL, a web application
        /// gives its default-zone address, and the farm gives "the farm". Anything else uses
        /// Convert.ToString, which gives an empty string for null.
        /// </summary>
        static string Describe(object parent)
        {
            if (parent is SPSite)
                return ((SPSite)parent).Url;
            if (parent is SPWeb)
                return ((SPWeb)parent).Url;
            if (parent is SPWebApplication)
                return ((SPWebApplication)parent).GetResponseUri(SPUrlZone.Default).ToString();
            return parent is SPFarm ? "the farm" : Convert.ToString(parent);
        }

        IEnumerable<SPJobDefinition> AllJobs()
        {
            // Only the content and admin web applications are searched, so jobs kept directly on
            // farm services are not listed.
            return new[] { m_farm.WebApplication, m_farm.AdminWebApplication }.SelectMany(w => w.JobDefinitions);
        }

        void ShowFarm()
        {
            var farm = SPFarm.Local;
            // Web services are skipped because they are the content and administration services
            // that hold the web applications, not service applications.
            foreach (var service in farm.Services.Where(s => !(s is SPWebService)))
            {
                m_out.WriteLine("Service: {0}", service);
                foreach (var instance in service.Instances)
                    m_out.WriteLine("  Instance: {0} on {1}", instance, instance.Server.Name);
                foreach (var application in service.Applications)
                    m_out.WriteLine("  Application: {0}{1}", application, application.ManageLink != null ? " manage at " + application.ManageLink.Url : "");
            }
            foreach (var proxy in farm.ServiceProxies)
            {
                m_out.WriteLine("Service proxy: {0}", proxy);
                foreach (var applicationProxy in proxy.ApplicationProxies)
                    m_out.WriteLine("  Application proxy: {0}{1}", applicationProxy,
                        farm.DefaultServiceApplicationProxyGroup.Proxies.Contains(applicationProxy) ? " (default group)" : "");
            }
            foreach (var pool in farm.Objects.OfType<SPIisWebServiceApplicationPool>())
                m_out.WriteLine("Application pool: {0}", pool);
        }

        ThumbnailServiceClient Client()
        {
            // Uses an empty subscription id, so the context is not tied to any site subscription.
            return new ThumbnailServiceClient(SPServiceContext.GetContext(m_farm.WebApplication.ServiceApplicationProxyGroup, new SPSiteSubscriptionIdentifier(Guid.Empty)));
        }

        /// <summary>
        /// With only a URL, the service chooses its own defaults. With settings, width, height and
        /// keepaspect are required, and pages defaults to "all". For example, "thumbnails url jpeg
        /// 200 150 true" asks for JPEG images of 200 by 150, keeping the aspect ratio.
        /// </summary>
        void ShowThumbnails(List<string> args)
        {
            string url = Arg(args, 0, "document url");
            Thumbnail[] thumbnails;
            if (args.Count > 1)
            {
                var settings = new ThumbnailSettings
                {
                    Format = args[1].StartsWith("j", StringComparison.OrdinalIgnoreCase) ? ThumbnailFormat.JPEG : ThumbnailFormat.PNG,
                    ThumbWidth = int.Parse(Arg(args, 2, "width")),
                    ThumbHeight = int.Parse(Arg(args, 3, "height")),
                    KeepAspectRatio = bool.Parse(Arg(args, 4, "keepaspect (true or false)")),
                    Pages = PagesCollection.Parse(args.Count > 5 ? args[5] : "all")
                };
                thumbnails = Client().GetThumbnails(url, settings);
            }
            else
            {
                thumbnails = Client().GetThumbnails(url);
            }
            // Each call writes into a new folder named from the first 8 hex digits of a fresh
            // GUID, so earlier results are never overwritten.
            string folder = Path.Combine(m_farm.Settings.Hive, "thumbnails", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            for (int i = 0; i < thumbnails.Length; i++)
            {
                // Files are numbered from 1 in the order the service returned them, such as 1.png
                // or 2.jpg.
                string path = Path.Combine(folder, string.Format("{0}.{1}", i + 1, thumbnails[i].Format.GetExtensionString()));
                File.WriteAllBytes(path, thumbnails[i].Content);
                // The written file is read back as an image to report its real pixel size. The
                // using block disposes the image, which releases its hold on the file.
                using (var image = System.Drawing.Image.FromFile(path))
                    m_out.WriteLine("{0}: {1} {2}x{3}, {4} bytes", path, thumbnails[i].Format, image.Width, image.Height, thumbnails[i].Content.Length);
            }
            m_out.WriteLine("{0} thumbnail(s).", thumbnails.Length);
        }

        /// <summary>
        /// Opens the site containing the URL and resolves the file in the web it opens. It prints
        /// every field value, then lists the files in the item's thumbnail folder, which is keyed
        /// by list id and item id.
        /// </summary>
        void ShowItem(string url)
        {
            using (var site = new SPSite(url))
            {
                var file = site.OpenWeb().GetFile(url);
                var item = file.Item;
                foreach (SPField field in item.Fields)
                    m_out.WriteLine("{0} ({1}): {2}", field.InternalName, field.TypeAsString, item[field.InternalName]);
                string folder = Path.Combine(Path.Combine(Microsoft.SharePoint.Utilities.SPUtility.GetGenericSetupPath("TEMPLATE"), "images/ThumbnailService"),
                    item.ParentList.ID + "/" + item.ID);
                if (!Directory.Exists(folder))
                {
                    m_out.WriteLine("No thumbnail files in {0}.", folder);
                    return;
                }
                // Files are listed in name order. The contents of .txt files are printed inline on
                // one line, with line breaks shown as " | ".
                foreach (var path in Directory.GetFiles(folder).OrderBy(p => p))
                    m_out.WriteLine("{0} ({1} bytes){2}", path, new FileInfo(path).Length,
                        path.EndsWith(".txt") ? ": " + File.ReadAllText(path).Trim().Replace(Environment.NewLine, " | ") : "");
            }
        }
    }
}
