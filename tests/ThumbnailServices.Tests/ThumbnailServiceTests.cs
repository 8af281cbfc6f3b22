/*
 * Runs the thumbnail service solution in an in-process Farm built by FarmFixture, with each test
 * installing it into a new farm holding the files it names. The tests cover install, feature
 * activation and uninstall, and calls through a client bound to the web application's proxy group.
 * They also cover trial licensing, the timer job's daily schedule and the files the job writes
 * under the hive. The last test also installs the preview solution, and the job's output is read
 * back through that solution's column.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using FarmHost;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceApplication;
using ThumbnailServiceApplication.Licensing;
using ThumbnailServiceApplication.TimerJob;
using ThumbnailServiceCommon;
using Xunit;

namespace ThumbnailServices.Tests
{
    /// <summary>The thumbnail service's farm jobs, run in the host example's farm.</summary>
    public class ThumbnailServiceTests
    {
        /// <summary>
        /// Ids of the farm, web-application and site features, used to activate and deactivate them
        /// directly.
        /// </summary>
        static readonly Guid InstallerFeature = new Guid("9a5b0e8e-7a43-4f0c-a0c3-5a8f6b1f0d11");
        static readonly Guid JobFeature = new Guid("1c7e4d2a-3b6f-4e8d-9a0b-2f5c6d7e8f90");
        static readonly Guid SiteFeature = new Guid("69279e14-7205-43f0-8b2a-398d308eee94");

        static Farm Installed(params string[] files)
        {
            var farm = FarmFixture.Build(files);
            farm.Install(farm.FindSolution("ThumbnailService"));
            return farm;
        }

        static ThumbnailServiceClient Client(Farm farm)
        {
            // Binds a client to the web application's proxy group under the empty subscription id,
            // so calls go through the installed application proxy.
            return new ThumbnailServiceClient(SPServiceContext.GetContext(farm.WebApplication.ServiceApplicationProxyGroup, new SPSiteSubscriptionIdentifier(Guid.Empty)));
        }

        static ThumbnailServiceApplication.ThumbnailServiceApplication DefaultApplication()
        {
            return ThumbnailService.Local.Applications.GetValue<ThumbnailServiceApplication.ThumbnailServiceApplication>(Consts.DefaultApplicationId);
        }

        static Size SizeOf(Thumbnail thumbnail)
        {
            // Decodes the returned bytes as an image to measure its pixel size.
            using (var image = Image.FromStream(new MemoryStream(thumbnail.Content)))
                return image.Size;
        }

        [Fact]
        public void InstallActivateDeactivateUninstall()
        {
            var farm = Installed();
            var application = DefaultApplication();
            Assert.Equal(Consts.DefaultApplicationName, application.Name);
            Assert.Single(ThumbnailService.Local.Instances);
            var serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ThumbnailServiceProxy>();
            var applicationProxy = serviceProxy.ApplicationProxies.OfType<ThumbnailServiceApplicationProxy>().Single();
            Assert.Contains(applicationProxy, SPServiceApplicationProxyGroup.Default.Proxies);
            // Creating a proxy through the administration interface must give it the requested
            // name.
            Assert.Equal("Extra", ((IServiceAdministration)ThumbnailService.Local).CreateProxy("Extra", application, null).Name);
            Assert.True(File.Exists(Path.Combine(farm.Settings.WebRoot, "App_GlobalResources", "HarepointThumbnailServiceResources.resx")));
            Assert.Equal(SPObjectStatus.Online, application.Status);

            // Deactivating the farm feature must disable the application, its proxy and the
            // service instance, and reactivating must bring the application back online.
            SPFarm.Local.Features.Remove(InstallerFeature);
            Assert.Equal(SPObjectStatus.Disabled, application.Status);
            Assert.Equal(SPObjectStatus.Disabled, applicationProxy.Status);
            Assert.Equal(SPObjectStatus.Disabled, ThumbnailService.Local.Instances.Single().Status);
            SPFarm.Local.Features.Add(InstallerFeature);
            Assert.Equal(SPObjectStatus.Online, application.Status);

            // Uninstalling must remove the service, its proxy, its application pool and the
            // default group's proxies.
            farm.Uninstall(farm.FindSolution("ThumbnailService"));
            Assert.Null(SPFarm.Local.Services.GetValue<ThumbnailService>());
            Assert.Null(SPFarm.Local.ServiceProxies.GetValue<ThumbnailServiceProxy>());
            Assert.Empty(SPFarm.Local.Objects.OfType<SPIisWebServiceApplicationPool>());
            Assert.Empty(SPServiceApplicationProxyGroup.Default.Proxies);
        }

        [Fact]
        public void ServiceCallsThroughTheClient()
        {
            var farm = Installed("photo.png", "three.pdf", "notes.txt", "data.xyz", "README");
            var client = Client(farm);

            var photo = client.GetThumbnails(FarmFixture.Url(farm, "photo.png"));
            Assert.Equal(ThumbnailFormat.PNG, photo.Single().Format);
            // The test expects the PNG thumbnail at the source's own 400x200 size under the
            // default settings.
            Assert.Equal(new Size(400, 200), SizeOf(photo[0]));

            // Pages "1,3" of the three-page PDF give two thumbnails. With the aspect ratio not
            // kept, the second is exactly 50x60.
            var pages = client.GetThumbnails(FarmFixture.Url(farm, "three.pdf"), new ThumbnailSettings
            {
                Format = ThumbnailFormat.JPEG, ThumbWidth = 50, ThumbHeight = 60, KeepAspectRatio = false, Pages = PagesCollection.Parse("1,3")
            });
            Assert.Equal(2, pages.Length);
            Assert.All(pages, p => Assert.Equal(ThumbnailFormat.JPEG, p.Format));
            Assert.Equal(new Size(50, 60), SizeOf(pages[1]));
            Assert.Single(client.GetThumbnails(FarmFixture.Url(farm, "notes.txt")));

            // Availability is expected for the PDF, and not for an unknown extension or a file
            // with no extension. Asking for an unsupported file throws an ArgumentException or a
            // subclass.
            Assert.True(client.IsThumbnailAvailable(FarmFixture.Url(farm, "three.pdf")));
            Assert.False(client.IsThumbnailAvailable(FarmFixture.Url(farm, "data.xyz")));
            Assert.False(client.IsThumbnailAvailable(FarmFixture.Url(farm, "README")));
            Assert.ThrowsAny<ArgumentException>(() => client.GetThumbnails(FarmFixture.Url(farm, "data.xyz")));
            Assert.True(client.UpdateOOConnectionStatus());
            Assert.Equal("Format: PNG, Width: 300, Height: 400, KeepApectRatio: True, Pages: 1", client.GetDefaultSettings().ToString());
        }

        [Fact]
        public void TrialRunsFromInstallationAndItsEndStopsThumbnails()
        {
            var farm = Installed("photo.png");
            var application = DefaultApplication();
            // A new install is on a 30-day trial, and an unreadable key yields no keys.
            var info = application.Settings.LicenseInfo;
            Assert.Equal(LicenseSummary.Trial, info.LicenseSummary);
            Assert.Equal(30, info.TrialDaysLeft);
            Assert.Empty(new LicenseInfo(new[] { "NOT-A-KEY" }, DateTime.Now).Keys);

            // Moving the install date 31 days back puts the license in violation, and the client
            // call then throws.
            application.Settings.LicenseInfo = new LicenseInfo(new string[0], DateTime.Now.AddDays(-31));
            Assert.True(application.Settings.LicenseInfo.Violation);
            Assert.Throws<LicenseViolationException>(() => Client(farm).GetThumbnails(FarmFixture.Url(farm, "photo.png")));
        }

        [Fact]
        public void JobFeatureSchedulesTheJobOnceAndRemovesIt()
        {
            var farm = Installed();
            farm.WebApplication.Features.Add(JobFeature);
            var job = farm.WebApplication.JobDefinitions.OfType<CreateThumbnailsJob>().Single();
            var schedule = (SPDailySchedule)job.Schedule;
            // The job is expected to run daily in a window from 0:00 to 3:59.
            Assert.Equal(0, schedule.BeginHour);
            Assert.Equal(3, schedule.EndHour);
            Assert.Equal(59, schedule.EndMinute);

            farm.WebApplication.Features.Remove(JobFeature);
            Assert.Empty(farm.WebApplication.JobDefinitions);
        }

        [Fact]
        public void TimerJobWritesPageImagesForItemsWithThePreviewColumn()
        {
            var farm = Installed("photo.png", "three.pdf", "data.xyz");
            farm.Site.Features.Add(SiteFeature);
            farm.WebApplication.Features.Add(JobFeature);
            farm.Install(farm.FindSolution("CyriRel"));
            farm.Site.Features.Add(farm.FindFeature("InstallerWeb").Definition.Id);

            farm.RunTimerJobs();
            var photo = FarmFixture.Item(farm, "photo.png");
            // The disk folder under the hive and the layouts URL share the same list-id/item-id
            // tail.
            string folder = Path.Combine(FarmFixture.Hive, "15/TEMPLATE/images/ThumbnailService", farm.Library.ID.ToString(), photo.ID.ToString());
            string prefix = "/_layouts/15/images/ThumbnailService/" + farm.Library.ID + "/" + photo.ID + "/";
            // The column holds the URL of turls.txt, which lists the first page image. tdesc.txt
            // starts with the item's version, "1.0" here, and the unsupported file gets no value.
            Assert.Equal(prefix + "turls.txt", photo["CyriRel"]);
            Assert.Equal(prefix + "00000000.png", File.ReadAllText(Path.Combine(folder, "turls.txt")));
            Assert.Equal("1.0", File.ReadAllLines(Path.Combine(folder, "tdesc.txt"))[0]);
            Assert.Null(FarmFixture.Item(farm, "data.xyz")["CyriRel"]);
            Assert.NotNull(FarmFixture.Item(farm, "three.pdf")["CyriRel"]);

            // The 1.1 s sleep exceeds one-second timestamp resolution, so a rewrite by the second
            // run would change the time. The equal time shows an unchanged item is skipped.
            var written = File.GetLastWriteTimeUtc(Path.Combine(folder, "00000000.png"));
            System.Threading.Thread.Sleep(1100);
            farm.RunTimerJobs();
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(folder, "00000000.png")));

            // Re-adding the file raises the item to version 2.0, and the next run rewrites
            // tdesc.txt with it.
            farm.Library.AddFile("photo.png", FarmFixture.Content("photo.png"));
            farm.RunTimerJobs();
            Assert.Equal("2.0", File.ReadAllLines(Path.Combine(folder, "tdesc.txt"))[0]);

            // Deleting the item makes the next run remove its whole image folder.
            photo.Delete();
            farm.RunTimerJobs();
            Assert.False(Directory.Exists(folder));
        }
    }
}
