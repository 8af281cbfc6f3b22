/*
 * Exercises the document preview solution's features and list helpers in an in-process Farm built
 * by FarmFixture, where each test installs the solution into a new farm. The last two tests
 * instead start a HostProcess on their own port, set it up through console commands and read its
 * pages over HTTP. Feature ids are looked up by name rather than written out. The tests check what
 * activation adds, that repeating it adds no duplicates, and that deactivation removes it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FarmHost;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ThumbnailServices.Tests
{
    /// <summary>The document preview solution's jobs, in the host example's farm.</summary>
    public class DocumentPreviewTests
    {
        /// <summary>
        /// Builds a new farm whose library holds one text file, then installs the solution. Each
        /// call gets its own content folder under the shared hive.
        /// </summary>
        static Farm Installed()
        {
            var farm = FarmFixture.Build("a.txt");
            farm.Install(farm.FindSolution("CyriRel"));
            return farm;
        }

        static Guid FeatureId(Farm farm, string name)
        {
            return farm.FindFeature(name).Definition.Id;
        }

        /// <summary>
        /// Field names of the library's first view in display order, so index 0 is the leftmost
        /// column.
        /// </summary>
        static string[] FirstViewColumns(SPList list)
        {
            return list.Views[0].ViewFields.Cast<string>().ToArray();
        }

        [Fact]
        public void SiteFeatureAddsGroupColumnAndLinkOnceAndRemovesThem()
        {
            var farm = Installed();
            var web = farm.Site.RootWeb;
            var document = web.ContentTypes[new SPContentTypeId("0x0101")];
            // Activates twice with a deactivation between. The Single checks then show that
            // activating after removal leaves exactly one field, group, field link and view
            // column. The second pass leaves the feature active for the upgrade below.
            for (int i = 0; i < 2; i++)
            {
                farm.Site.Features.Add(FeatureId(farm, "InstallerWeb"));
                Assert.IsType<CyriRel.FieldType>(web.Fields.Single(f => f.InternalName == "CyriRel"));
                Assert.Single(web.SiteGroups, g => g.Name == "CyriRel");
                Assert.Single(document.FieldLinks, l => l.Name == "CyriRel");
                Assert.Equal("CyriRel", FirstViewColumns(farm.Library)[0]);
                Assert.Single(FirstViewColumns(farm.Library), c => c == "CyriRel");
                if (i == 0)
                    farm.Site.Features.Remove(FeatureId(farm, "InstallerWeb"));
            }

            // Upgrading the solution must keep the very same field object and leave the column
            // first in the view.
            var column = web.Fields.Single(f => f.InternalName == "CyriRel");
            farm.Upgrade(farm.FindSolution("CyriRel"));
            Assert.Same(column, web.Fields.Single(f => f.InternalName == "CyriRel"));
            Assert.Equal("CyriRel", FirstViewColumns(farm.Library)[0]);

            // Deactivation must undo every addition. The empty site groups also relies on a new
            // farm having no other groups.
            farm.Site.Features.Remove(FeatureId(farm, "InstallerWeb"));
            Assert.False(web.Fields.ContainsField("CyriRel"));
            Assert.Empty(web.SiteGroups);
            Assert.Empty(document.FieldLinks);
            Assert.False(farm.Library.Fields.ContainsField("CyriRel"));
            Assert.DoesNotContain("CyriRel", FirstViewColumns(farm.Library));
        }

        [Fact]
        public void NewDocumentLibraryGetsTheColumnFirstInItsViews()
        {
            var farm = Installed();
            farm.Site.Features.Add(FeatureId(farm, "InstallerWeb"));
            var lists = farm.Site.RootWeb.Lists;
            // Only the document library should receive the column, and it should come first in its
            // view; the generic list gets nothing.
            lists.Add("Contracts", "", SPListTemplateType.DocumentLibrary);
            lists.Add("Tasks", "", SPListTemplateType.GenericList);

            Assert.Equal("CyriRel", FirstViewColumns(lists["Contracts"])[0]);
            Assert.IsType<CyriRel.FieldType>(lists["Contracts"].Fields["CyriRel"]);
            Assert.False(lists["Tasks"].Fields.ContainsField("CyriRel"));
        }

        [Fact]
        public void BothWebApplicationFeaturesRegisterAndRemoveTheModule()
        {
            var farm = Installed();
            // Both web-application feature names are expected to add the same single modules
            // entry. Each is removed before the next is added, so Single holds on every pass.
            foreach (var name in new[] { "InstallerWebApp", "InstallerWebApplication" })
            {
                farm.WebApplication.Features.Add(FeatureId(farm, name));
                var module = farm.WebApplication.AppliedWebConfigModifications.Single();
                Assert.Equal("configuration/system.webServer/modules", module.Path);
                Assert.Contains("type=\"CyriRel.CyriRelHttpModule, CyriRel", module.Value);

                farm.WebApplication.Features.Remove(FeatureId(farm, name));
                Assert.Empty(farm.WebApplication.AppliedWebConfigModifications);
            }
        }

        [Fact]
        public void ListItemsAreAddedUpdatedAndDeletedThroughTheHelpers()
        {
            var farm = Installed();
            farm.Site.RootWeb.Lists.Add("Notes", "", SPListTemplateType.GenericList);
            var list = farm.Site.RootWeb.Lists["Notes"];

            // ToArray runs the lazy Select once here. Without it, every later enumeration of items
            // would add three more list items.
            var items = Enumerable.Range(1, 3).Select(i => My.Threading.List.ItemAdd(ref list, new[] { new My.ValuesGroup<string, object> { mVal1 = "Title", mVal2 = "note " + i } })).ToArray();
            Assert.Equal(new[] { "note 1", "note 2", "note 3" }, list.Items.Select(i => i.Title));

            var second = items[1];
            // One update through the helper. The test expects the title changed and the first
            // entry in Versions to be labelled 2.0.
            My.Threading.List.ItemUpdate(ref second, item => item["Title"] = "changed");
            Assert.Equal("changed", second.Title);
            Assert.Equal("2.0", second.Versions[0].VersionLabel);

            // Deletes the first and third items in one call, leaving only the updated one.
            My.Threading.List.ItemsDelete(new[] { items[0], items[2] });
            Assert.Equal(new[] { "changed" }, list.Items.Select(i => i.Title));
            My.SiteAndWebDispose.Dispose();
        }

        [Fact]
        public void LicenceRulesCountTrialDaysFromInstallation()
        {
            var farm = Installed();
            // Trial expectations: 30 days remain when installed now and 0 at 31 days back. An
            // unknown key has no type, and unlocking fails at 31 days with only that key but
            // succeeds at 29 days with none.
            Assert.Equal(30, My.Licensing.TrialPeriodRemain(DateTime.Now, new string[0]));
            Assert.Equal(0, My.Licensing.TrialPeriodRemain(DateTime.Now.AddDays(-31), new string[0]));
            Assert.Equal(My.LicenseType.None, My.Licensing.GetKeyType("NOT-A-KEY"));
            Assert.False(My.Licensing.LicensingApplicationUnlocked(SPFarm.Local, DateTime.Now.AddDays(-31), new[] { "NOT-A-KEY" }));
            Assert.True(My.Licensing.LicensingApplicationUnlocked(SPFarm.Local, DateTime.Now.AddDays(-29), new string[0]));
        }

        [Fact]
        public void PagesCarryThePreviewHelpersWhileTheModuleIsRegistered()
        {
            // The content folder is under the temp folder and is not created here. The commands
            // install the solution, activate the site feature, create a document library and
            // register the HTTP module.
            using (var host = new HostProcess(18120, System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no-content")))
            {
                host.Command("install CyriRel");
                host.Command("activate InstallerWeb");
                host.Command("createlist Contracts doc");
                host.Command("activate InstallerWebApp");
                string site = "http://127.0.0.1:18120";
                HttpStatusCode status;

                // The home page carries the preview script variable only while the module is
                // registered; after the deactivation below it must be gone.
                Assert.Contains("var CyriRelRows", HostProcess.Get(site + "/default.aspx", out status));

                string results = HostProcess.Get(site + "/_layouts/osssearchresults.aspx?k=Contracts", out status);
                Assert.Contains("var listsAndItems=[[", results);
                // The test expects this library URL to redirect, and to answer 200 once the extra
                // query flag is added.
                string newLibrary = site + "/Contracts/Forms/AllItems.aspx?InitialTabId=Ribbon.Document&VisibilityContext=WSSTabPersistence";
                HostProcess.Get(newLibrary, out status);
                Assert.Equal(HttpStatusCode.Found, status);
                HostProcess.Get(newLibrary + "&ZENTETRACustomAction=true", out status);
                Assert.Equal(HttpStatusCode.OK, status);

                host.Command("deactivate InstallerWebApp");
                Assert.DoesNotContain("var CyriRelRows", HostProcess.Get(site + "/default.aspx", out status));
            }
        }

        [Fact]
        public void SearchResultsGetPreviewRowsAndTheDisplayFormHidesTheColumn()
        {
            // One file in the content folder, so a search for "contract" yields exactly one
            // result, at index 0 with item id 1.
            string content = System.IO.Path.Combine(FarmFixture.Hive, "preview-content");
            System.IO.Directory.CreateDirectory(content);
            System.IO.File.WriteAllText(System.IO.Path.Combine(content, "contract.txt"), "terms");
            using (var host = new HostProcess(18130, content))
            {
                host.Command("install CyriRel");
                host.Command("activate InstallerWeb");
                string site = "http://127.0.0.1:18130";
                HttpStatusCode status;

                string results = HostProcess.Get(site + "/_layouts/osssearchresults.aspx?k=contract", out status);
                Assert.Contains("<div class=\"cyrirel-preview\" id=\"cyrirel-preview-0\"></div>", results);
                Assert.Contains("CyriRelSearchRows.push({ index: 0, preview: \"\", itemId: 1,", results);
                // A search with no match still renders with 200 and a "No results" text.
                Assert.Contains("No results", HostProcess.Get(site + "/_layouts/osssearchresults.aspx?k=nothing-matches", out status));
                Assert.Equal(HttpStatusCode.OK, status);

                // Takes the first href containing "listform" from the results and decodes HTML
                // entities such as &amp; before requesting it. The display form must show the
                // Title row but not the preview column's row.
                string form = System.Text.RegularExpressions.Regex.Match(results, "href=\"([^\"]*listform[^\"]*)\"").Groups[1].Value;
                string display = HostProcess.Get(System.Web.HttpUtility.HtmlDecode(form), out status);
                Assert.Contains("id=\"row_Title\"", display);
                Assert.DoesNotContain("row_CyriRel", display);
            }
        }
    }
}
