/*
 * Drives the service's Create and Manage admin pages over HTTP against a host process, then checks
 * the result through the host's console commands "farm", "defaults" and "features". Each test
 * starts its own host on its own port, and disposing it stops the process. The Create test checks
 * the two refusal messages and then that a new application and its proxy appear in the default
 * group. The Manage test reads the current values and finds that invalid input is refused without
 * saving. It then saves a valid set, expects a redirect, and sees the saved state.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace ThumbnailServices.Tests
{
    /// <summary>The Create and Manage pages in the host example's web server, used as a browser would.</summary>
    public class AdminPagesTests
    {
        /// <summary>
        /// The application id the Manage page is opened for. The test expects the installed
        /// solution to already have it, while an unknown id makes the page answer 500.
        /// </summary>
        const string DefaultApplicationId = "38951c85-8d9c-4675-bbf6-3c1cf1199763";
        /// <summary>
        /// Post drops submit inputs from the form it gathers, so each post names the pressed button
        /// here to make the page run that button's handler.
        /// </summary>
        const string OkButton = "ctl00$OkButton";
        const string UpdateButton = "ctl00$PlaceHolderMain$m_updateButton";
        /// <summary>
        /// Template for a setting's input name. For example, string.Format(Setting, "m_thumbWidth")
        /// gives "ctl00$PlaceHolderMain$m_thumbWidth$ctl00".
        /// </summary>
        const string Setting = "ctl00$PlaceHolderMain${0}$ctl00";

        /// <summary>
        /// The admin pages are served on port + 1, so Start(18100) uses 18100 and 18101. Distinct
        /// ports keep tests from sharing a host.
        /// </summary>
        static HostProcess Start(int port)
        {
            var host = new HostProcess(port, Path.Combine(Path.GetTempPath(), "no-content"));
            Assert.Contains("Installed", host.Command("install ThumbnailService"));
            return host;
        }

        [Fact]
        public void CreatePageRefusesEmptyAndTakenNamesAndCreatesANewApplication()
        {
            using (var host = Start(18100))
            {
                string url = host.AdminUrl + "/_admin/ThumbnailService/Create2013.aspx";
                HttpStatusCode status;
                string location;
                var name = "ctl00$PlaceHolderMain$m_serviceAppName";
                // Empty name, a name the test expects to be taken already, then a fresh name. Only
                // the last response should carry the popup-closing script that signals success.
                Assert.Contains("Name should not be empty", HostProcess.Post(url, new Dictionary<string, string> { { name, "" }, { OkButton, "OK" } }, out status, out location));
                Assert.Contains("is not unique", HostProcess.Post(url, new Dictionary<string, string> { { name, "Word_Excel_Thumbnail_" }, { OkButton, "OK" } }, out status, out location));
                Assert.Contains("commitPopup", HostProcess.Post(url, new Dictionary<string, string> { { name, "Second" }, { OkButton, "OK" } }, out status, out location));

                string farm = host.Command("farm");
                Assert.Contains("Application: ThumbnailServiceApplication 'Second'", farm);
                // Cuts the proxy's line out of the farm listing so "(default group)" must appear
                // on that same line. If the proxy line is absent, IndexOf returns -1 and Substring
                // throws.
                string proxyLine = farm.Substring(farm.IndexOf("Application proxy: ThumbnailServiceApplicationProxy 'Second' (")).Split('\n')[0];
                Assert.Contains("(default group)", proxyLine);
            }
        }

        [Fact]
        public void ManagePageShowsValidatesSavesAndActivatesSiteFeatures()
        {
            using (var host = Start(18110))
            {
                string url = host.AdminUrl + "/_admin/ThumbnailService/Manage2013.aspx?Id=" + DefaultApplicationId;
                HttpStatusCode status;
                string location;
                string page = HostProcess.Get(url, out status);
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Contains("value=\"300\"", page);
                Assert.Contains("value=\"PNG\" checked=\"checked\"", page);
                Assert.Contains("Trial license will expired in 30 days", page);
                Assert.Contains("(Team Site)", page);

                // Each invalid value is posted alone, with every other field carried over from the
                // page. A refusal re-renders with 200 and a list item after the validation summary
                // instead of redirecting.
                foreach (var invalid in new[] { new[] { "m_thumbWidth", "5" }, new[] { "m_thumbHeight", "abc" }, new[] { "m_pagesString", "1-2-3" }, new[] { "m_pdfExtensionsString", "" } })
                {
                    page = HostProcess.Post(url, new Dictionary<string, string> { { string.Format(Setting, invalid[0]), invalid[1] }, { UpdateButton, "OK" } }, out status, out location);
                    Assert.Equal(HttpStatusCode.OK, status);
                    Assert.Contains("<li>", page.Substring(page.IndexOf("ValSummary")));
                }
                // Width still 300 shows that none of the refused posts saved anything.
                Assert.Contains("Width: 300", host.Command("defaults"));

                // A null value removes the aspect-ratio checkbox from the form, as an unticked box
                // would be left out. The tree checkbox ticks the site for feature activation.
                HostProcess.Post(url, new Dictionary<string, string>
                {
                    { string.Format(Setting, "m_thumbWidth"), "120" },
                    { string.Format(Setting, "m_keepAspectRatio"), null },
                    { "ctl00$PlaceHolderMain$m_thumbnailFormat$00000000-0000-0000-0000-000000000000", "JPEG" },
                    { "ctl00_PlaceHolderMain_m_enabledOnSitesTree_m_treeView_cs_0_0_0", "on" },
                    { UpdateButton, "OK" }
                }, out status, out location);
                // Post does not follow redirects, so the successful save is seen as a 302 with its
                // Location.
                Assert.Equal(HttpStatusCode.Found, status);
                Assert.Equal("/_admin/ServiceApplications.aspx", location);
                // Height 400 is unchanged because Post resent the page's existing value for it.
                Assert.Contains("Format: JPEG, Width: 120, Height: 400, KeepApectRatio: False", host.Command("defaults"));
                Assert.Contains("EnableThumbnails (Site, installed): active on http://127.0.0.1:18110", host.Command("features"));
                Assert.Contains("value=\"120\"", HostProcess.Get(url, out status));

                HostProcess.Get(host.AdminUrl + "/_admin/ThumbnailService/Manage2013.aspx?Id=11111111-1111-1111-1111-111111111111", out status);
                Assert.Equal(HttpStatusCode.InternalServerError, status);
            }
        }
    }
}
