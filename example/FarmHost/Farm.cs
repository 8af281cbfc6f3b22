/*
 * Builds a self-contained farm in memory and deploys the two solution packages into it. The
 * constructor creates the server, the content and administration web services, one web application
 * for each, a root site collection with a document library filled from the content folder, and a
 * view page for each document library. Install, Uninstall and Upgrade mirror solution deployment:
 * they copy files into the hive, register field types and feature definitions, and activate,
 * deactivate or reactivate features. FeatureScopes and FeaturesAt map a feature scope to the
 * feature collections where it can be active, and both the commands and the deployment methods
 * rely on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace FarmHost
{
    /// <summary>Where the host keeps its farm and what it serves.</summary>
    [Serializable]
    public class HostSettings
    {
        /// <summary>
        /// The content web application listens on this port and Central Administration on the next
        /// one, so 8080 gives 8080 and 8081.
        /// </summary>
        public int Port = 8080;

        /// <summary>The setup folder ("hive") of the farm.</summary>
        public string Hive;

        /// <summary>Files put in the site collection's document library.</summary>
        public string ContentFolder;

        /// <summary>The folder of the host program, holding the solutions' files.</summary>
        public string ProgramFolder;

        /// <summary>
        /// Both web applications serve from this one folder under the hive, and document library
        /// view pages are written beneath it.
        /// </summary>
        public string WebRoot { get { return Path.Combine(Hive, "wwwroot"); } }
    }

    /// <summary>A feature of a solution as its package defines it.</summary>
    public class FeatureInfo
    {
        public string Name;
        /// <summary>
        /// Carries the id, scope, receiver and provisioning callbacks that the farm registers and
        /// activates.
        /// </summary>
        public SPFeatureDefinition Definition;
    }

    /// <summary>A farm solution package: its id, features and the files it deploys.</summary>
    public class SolutionInfo
    {
        public string Name;
        public Guid Id;
        /// <summary>
        /// The order of this list is the order in which Install registers the features and
        /// Uninstall removes them.
        /// </summary>
        public List<FeatureInfo> Features = new List<FeatureInfo>();

        /// <summary>Files the package puts in the hive's bin folders: folder under the hive, file names from the program folder.</summary>
        public Dictionary<string, string[]> BinFiles = new Dictionary<string, string[]>();

        /// <summary>Custom field types the package's field type definitions declare: type name, field class.</summary>
        public Dictionary<string, Type> FieldTypes = new Dictionary<string, Type>();
    }

    /// <summary>
    /// What SharePoint does for this code: the farm with a web application, Central Administration
    /// and one site collection, and the deployment of the solutions.
    /// </summary>
    public class Farm
    {
        public const string LibraryTitle = "Shared Documents";

        public Farm(HostSettings settings)
        {
            Settings = settings;
            // Set first so that every later GetGenericSetupPath call, such as the bin folders in
            // Install, resolves under this hive.
            SPUtility.HiveFolder = settings.Hive;
            Directory.CreateDirectory(settings.WebRoot);
            Directory.CreateDirectory(Path.Combine(settings.WebRoot, "App_GlobalResources"));

            var farm = new SPFarm();
            // Made the local farm before any server, service or web application is created,
            // because later code looks up SPFarm.Local.
            SPFarm.Local = farm;
            new SPServer(Environment.MachineName, farm).Update();
            var contentService = new SPWebService(string.Empty, farm);
            contentService.Update();
            var adminService = new SPWebService("WSS_Administration", farm);
            adminService.Update();

            WebApplication = new SPWebApplication("SharePoint - " + settings.Port, contentService, new Uri(string.Format("http://127.0.0.1:{0}/", settings.Port)), settings.WebRoot);
            WebApplication.Update();
            AdminWebApplication = new SPWebApplication("SharePoint Central Administration v4", adminService, new Uri(string.Format("http://127.0.0.1:{0}/", settings.Port + 1)), settings.WebRoot);
            AdminWebApplication.Update();

            // The site collection runs in SharePoint 2010 user interface mode (version 4).
            Site = WebApplication.Sites.Add("/", "Team Site", 4);
            // The library is added and then fetched back by title to get it typed as a document
            // library.
            Site.RootWeb.Lists.Add(LibraryTitle, "Documents", SPListTemplateType.DocumentLibrary);
            Library = (SPDocumentLibrary)Site.RootWeb.Lists[LibraryTitle];
            if (!string.IsNullOrEmpty(settings.ContentFolder) && Directory.Exists(settings.ContentFolder))
            {
                // Files are added in sorted path order, so item ids follow file names.
                foreach (var file in Directory.GetFiles(settings.ContentFolder).OrderBy(f => f))
                    Library.AddFile(Path.GetFileName(file), File.ReadAllBytes(file));
            }

            Solutions = new List<SolutionInfo> { PreviewSolution(), ThumbnailSolution() };
            // Subscribing covers lists created later, such as by createlist, and the loop covers
            // the lists that already exist, so every document library gets a view page.
            SPList.ListAdded += AddListPages;
            foreach (var list in Site.RootWeb.Lists)
                AddListPages(list);
        }

        /// <summary>A document library's view page, at its folder's Forms/AllItems.aspx.</summary>
        void AddListPages(SPList list)
        {
            // Only document libraries get a page, and other lists are left alone.
            if (!(list is SPDocumentLibrary))
                return;
            string folder = Path.Combine(Settings.WebRoot, list.RootFolder.Url, "Forms");
            Directory.CreateDirectory(folder);
            // The shared list view page is copied over any existing page, so every library's
            // AllItems.aspx is the same file.
            File.Copy(Path.Combine(Settings.ProgramFolder, "site/_layouts/listview.aspx"), Path.Combine(folder, "AllItems.aspx"), true);
        }

        public HostSettings Settings { get; private set; }

        public SPWebApplication WebApplication { get; private set; }

        public SPWebApplication AdminWebApplication { get; private set; }

        public SPSite Site { get; private set; }

        public SPDocumentLibrary Library { get; private set; }

        public List<SolutionInfo> Solutions { get; private set; }

        /// <summary>
        /// The id string is parsed into the definition's Guid, and a null receiver means the
        /// feature has no event receiver.
        /// </summary>
        static FeatureInfo Feature(string name, string id, SPFeatureScope scope, Type receiver)
        {
            return new FeatureInfo { Name = name, Definition = new SPFeatureDefinition(new Guid(id), name, scope, receiver) };
        }

        /// <summary>
        /// The document preview solution: its site collection feature also registers the list
        /// event receiver on the webs (the receiver element of its definition), and the package
        /// declares the column's field type.
        /// </summary>
        static SolutionInfo PreviewSolution()
        {
            var solution = new SolutionInfo { Name = "CyriRel.wsp", Id = My.Consts.mApplicationSolutionId };
            var site = Feature("InstallerWeb", "3c0b0d55-8f43-4d5e-9a3f-1a0e6f4b7c21", SPFeatureScope.Site, typeof(CyriRel.Features.InstallerWeb.InstallerWebEventReceiver));
            var receiver = typeof(CyriRel.EventReceiver.EventReceiver);
            // On activation, the list-added receiver is registered on every web of the site
            // collection, not only the root web.
            site.Definition.ProvisionElements = feature =>
            {
                foreach (var web in ((SPSite)feature.Parent).AllWebs)
                    web.EventReceivers.Add(SPEventReceiverType.ListAdded, receiver.Assembly.FullName, receiver.FullName);
            };
            site.Definition.UnprovisionElements = feature =>
            {
                // Removes only the registrations whose class is this receiver, and leaves other
                // receivers on the web in place.
                foreach (var web in ((SPSite)feature.Parent).AllWebs)
                    foreach (var definition in web.EventReceivers.Where(r => r.Class == receiver.FullName))
                        web.EventReceivers.Remove(definition);
            };
            solution.Features.Add(site);
            solution.Features.Add(Feature("InstallerWebApp", "7d2e4a61-0b3c-4f8e-8c1d-5e6f7a8b9c02", SPFeatureScope.WebApplication, typeof(CyriRel.Features.InstallerWebApp.InstallerWebAppEventReceiver)));
            solution.Features.Add(Feature("InstallerWebApplication", "8e3f5b72-1c4d-4a9f-9d2e-6f7a8b9c0d13", SPFeatureScope.WebApplication, typeof(CyriRel.Features.InstallerWebApplication.InstallerWebApplicationEventReceiver)));
            // Installing the package registers the column's field type under this name, and
            // uninstalling removes it.
            solution.FieldTypes[My.Consts.mFieldType] = typeof(CyriRel.FieldType);
            return solution;
        }

        static SolutionInfo ThumbnailSolution()
        {
            var solution = new SolutionInfo { Name = "ThumbnailService.wsp", Id = new Guid("7ef2ba4c-6530-4340-b19b-6f4f35cf5dd4") };
            solution.Features.Add(Feature("ThumbnailServiceInstaller", "9a5b0e8e-7a43-4f0c-a0c3-5a8f6b1f0d11", SPFeatureScope.Farm,
                typeof(ThumbnailServiceApplication.Features.ThumbnailServiceInstaller.ThumbnailServiceInstallerEventReceiver)));
            solution.Features.Add(Feature("CreateThumbnailsJob", "1c7e4d2a-3b6f-4e8d-9a0b-2f5c6d7e8f90", SPFeatureScope.WebApplication,
                typeof(ThumbnailServiceApplication.Features.CreateThumbnailsJob.CreateThumbnailsJobEventReceiver)));
            // A site-scoped feature with no receiver, so activating it only records it as active.
            solution.Features.Add(Feature("EnableThumbnails", "69279e14-7205-43f0-8b2a-398d308eee94", SPFeatureScope.Site, null));
            // Install copies these files from the program folder into the hive's
            // bin/ThumbnailService folder.
            solution.BinFiles["bin/ThumbnailService"] = new[] { "ThumbnailWorker.exe", "ThumbnailWorker.exe.config", "ThumbnailServiceCommon.dll", "MAPILab.ExchangeUtils.MailPrintingLib.dll", "Microsoft.SharePoint.dll" };
            return solution;
        }

        public SolutionInfo FindSolution(string name)
        {
            // Matches by case-insensitive prefix in list order, so the preview package wins any
            // prefix both names share. "thumb" finds ThumbnailService.wsp.
            return Solutions.FirstOrDefault(s => s.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        public FeatureInfo FindFeature(string name)
        {
            // Needs the exact name, ignoring case. The first match across all solutions wins.
            return Solutions.SelectMany(s => s.Features).FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds and deploys a solution: its files go to the hive, its features are installed and its
        /// farm features activated.
        /// </summary>
        public void Install(SolutionInfo solution)
        {
            // Installing twice is refused, because the solution's id already sits in the farm's
            // solution store.
            if (SPFarm.Local.Solutions[solution.Id] != null)
                throw new InvalidOperationException(solution.Name + " is already installed.");
            var spSolution = new SPSolution(solution.Name, solution.Id, SPFarm.Local);
            spSolution.Update();
            spSolution.DeployedServers.Add(SPServer.Local);

            // The program's deploy folder is copied into the hive for every solution installed,
            // and existing files are overwritten.
            CopyFolder(Path.Combine(Settings.ProgramFolder, "deploy"), Settings.Hive);
            foreach (var bin in solution.BinFiles)
            {
                string target = SPUtility.GetGenericSetupPath(bin.Key);
                Directory.CreateDirectory(target);
                foreach (var file in bin.Value)
                    File.Copy(Path.Combine(Settings.ProgramFolder, file), Path.Combine(target, file), true);
            }

            foreach (var fieldType in solution.FieldTypes)
                SPFarm.Local.FieldTypes[fieldType.Key] = fieldType.Value;
            foreach (var feature in solution.Features)
                SPFarm.Local.FeatureDefinitions.Add(feature.Definition);
            // Only farm-scoped features are activated here. Features of any other scope must be
            // activated with the activate command.
            foreach (var feature in solution.Features.Where(f => f.Definition.Scope == SPFeatureScope.Farm))
                SPFarm.Local.Features.Add(feature.Definition.Id);
        }

        /// <summary>Deactivates the solution's features everywhere, uninstalls them and retracts the solution.</summary>
        public void Uninstall(SolutionInfo solution)
        {
            var spSolution = SPFarm.Local.Solutions[solution.Id];
            if (spSolution == null)
                throw new InvalidOperationException(solution.Name + " is not installed.");
            foreach (var feature in solution.Features)
            {
                // Deactivates the feature everywhere its scope allows before removing its
                // definition, so no collection keeps an active feature without a definition.
                foreach (var features in FeatureScopes(feature.Definition.Scope))
                    if (features[feature.Definition.Id] != null)
                        features.Remove(feature.Definition.Id);
                SPFarm.Local.FeatureDefinitions.Remove(feature.Definition.Id);
            }
            foreach (var fieldType in solution.FieldTypes)
                SPFarm.Local.FieldTypes.Remove(fieldType.Key);
            // Clearing the deployment record and then deleting the solution removes its id from
            // the store, so it can be installed again.
            spSolution.DeployedServers.Clear();
            spSolution.Delete();
        }

        /// <summary>
        /// Upgrades a solution as its installer does: with the installer's Upgrade action written in
        /// the root webs' properties, the active features are reactivated and upgraded.
        /// </summary>
        public void Upgrade(SolutionInfo solution)
        {
            if (SPFarm.Local.Solutions[solution.Id] == null)
                throw new InvalidOperationException(solution.Name + " is not installed.");
            // Only the root webs of the content web application's site collections get the action
            // key, so feature receivers there can tell an upgrade from a fresh activation.
            var rootWebs = WebApplication.Sites.Select(s => s.RootWeb).ToList();
            foreach (var web in rootWebs)
                web.Properties[My.Consts.mInstallerActionKeyName] = My.InstallerActionKeyValue.Upgrade.ToString();
            try
            {
                foreach (var feature in solution.Features.Where(f => f.Definition.Scope != SPFeatureScope.Farm))
                    foreach (var features in FeatureScopes(feature.Definition.Scope).Where(f => f[feature.Definition.Id] != null).ToList())
                    {
                        features.Remove(feature.Definition.Id);
                        features.Add(feature.Definition.Id);
                        // Each active feature is deactivated, reactivated and then upgraded. Farm
                        // features are left untouched.
                        features.Upgrade(feature.Definition.Id, "Upgrade", null);
                    }
            }
            finally
            {
                // The finally block removes the action key even if a receiver throws, so a later
                // activation is not taken for an upgrade.
                foreach (var web in rootWebs)
                    web.Properties.Remove(My.Consts.mInstallerActionKeyName);
            }
        }

        /// <summary>Every place a feature of the scope can be active.</summary>
        public IEnumerable<SPFeatureCollection> FeatureScopes(SPFeatureScope scope)
        {
            // Farm scope means the single farm collection, and web application scope covers both
            // web applications. Site scope covers each site collection of the content web
            // application. Any other scope covers every web in those site collections.
            switch (scope)
            {
                case SPFeatureScope.Farm:
                    return new[] { SPFarm.Local.Features };
                case SPFeatureScope.WebApplication:
                    return new[] { WebApplication.Features, AdminWebApplication.Features };
                case SPFeatureScope.Site:
                    return WebApplication.Sites.Select(s => s.Features);
                default:
                    return WebApplication.Sites.SelectMany(s => s.AllWebs).Select(w => w.Features);
            }
        }

        /// <summary>The features of the scope at the URL (a web application's or a site's address).</summary>
        public SPFeatureCollection FeaturesAt(SPFeatureScope scope, string url)
        {
            switch (scope)
            {
                case SPFeatureScope.Farm:
                    return SPFarm.Local.Features;
                case SPFeatureScope.WebApplication:
                    // A URL that does not resolve to a web application falls back to the content
                    // web application, just as a missing URL does.
                    return ((url == null ? null : SPWebApplication.Lookup(new Uri(url))) ?? WebApplication).Features;
                case SPFeatureScope.Site:
                    return new SPSite(url ?? Site.Url).Features;
                default:
                    var site = new SPSite(url ?? Site.Url);
                    // Picks the web whose URL is the longest prefix of the given one. If webs at A
                    // and A/sub both prefix A/sub/lists, A/sub is chosen. First throws when no web
                    // matches.
                    return site.AllWebs.Where(w => (url ?? site.Url).TrimEnd('/').StartsWith(w.Url, StringComparison.OrdinalIgnoreCase)).OrderByDescending(w => w.Url.Length).First().Features;
            }
        }

        /// <summary>Runs every timer job of the farm now, as the timer service does when they are due.</summary>
        public IList<SPJobDefinition> RunTimerJobs()
        {
            // For web services, the jobs come from their web applications and not from the service
            // itself. The list is built in full before any job runs.
            var jobs = SPFarm.Local.Services.SelectMany(s => s is SPWebService ? ((SPWebService)s).WebApplications.SelectMany(w => w.JobDefinitions) : s.JobDefinitions).ToList();
            foreach (var job in jobs)
                job.RunNow();
            return jobs;
        }

        static void CopyFolder(string source, string target)
        {
            // A missing source folder is not an error, and nothing is copied.
            if (!Directory.Exists(source))
                return;
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut after the source path and its separator, so the source
                // must not end in a separator. The folder tree is rebuilt under the target.
                string path = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(file, path, true);
            }
        }
    }
}
