/*
 * SharePoint timer job that builds document thumbnails for one web application. Execute walks
 * every site collection, and where the feature identified by
 * Consts.EnableThumbnailsSiteFeatureGuid is activated it walks each site and document library.
 * ProcessDocumentLibrary asks the thumbnail service for each document's images, writes them to
 * disk through a ThumbnailDocumentDescriptor and stores the URL list file's address in the item's
 * CyriRel field. A hash of the service's default settings, computed once per run, is stamped into
 * every descriptor so a change of settings forces a rebuild.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceApplication.EmbeddedResources;

namespace ThumbnailServiceApplication.TimerJob {
    public class CreateThumbnailsJob : SPJobDefinition {
        public const string JobName = "CreateThumbnailsJob";

        public CreateThumbnailsJob() {}

        /// <summary>
        /// Ties the job to its web application, which Execute reads back from Parent; any other
        /// parent makes Execute throw.
        /// </summary>
        public CreateThumbnailsJob(string jobName, SPWebApplication webApplication) : base(jobName, webApplication, null, SPJobLockType.None) {
            Title = HarepointThumbnailServiceResources.CreateThumbnailsJob_Title;
        }

        public override void Execute(Guid targetInstanceId) {
            var webApplication = Parent as SPWebApplication;
            if (webApplication == null) {
                throw new InvalidOperationException("Parent is not valid WebApplication");
            }

            ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Start processing web application: {0}", webApplication.GetResponseUri(SPUrlZone.Default).Return(x => x.AbsoluteUri, string.Empty)));
            // Stays empty until the first site collection with the feature; from then on the same
            // hash is reused, so the default settings are fetched once per run.
            var hash = string.Empty;

            // The count is read once; each site collection is fetched by index and disposed after
            // use, whether or not the feature is active.
            int siteCount = webApplication.Sites.Count;

            for (int i = 0; i < siteCount; i++) {
                var site = webApplication.Sites[i];
                var createThumbnails = site.Features[Consts.EnableThumbnailsSiteFeatureGuid] != null;
                ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Start processing site collection {0} of {1}. Url:  {2}. Create Thumbnails For Documents feature is {3}.", i + 1, siteCount, site.Url, createThumbnails ? "activated" : "not activated"));

                if (createThumbnails) {
                    var serviceContext = SPServiceContext.GetContext(webApplication.ServiceApplicationProxyGroup, new SPSiteSubscriptionIdentifier(Guid.Empty));
                    var client = new ThumbnailServiceClient(serviceContext);

                    // Runs before any thumbnail request; its errors are only logged, so processing
                    // goes on even when the call fails.
                    UpdateOOConnectionStatus(client);

                    if (string.IsNullOrEmpty(hash)) {
                        hash = client.GetDefaultSettings().ToString().MD5Hash();
                    }

                    var webCount = site.AllWebs.Count;
                    for (var j = 0; j < site.AllWebs.Count; j++) {
                        var web = site.AllWebs[j];
                        ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Start processing site {0} of {1}. Url: {2}", j + 1, webCount, web.Url));
                        var docLibraries = web.Lists.OfType<SPDocumentLibrary>().ToArray();
                        for (var k = 0; k < docLibraries.Length; k++) {
                            var docLibrary = docLibraries[k];
                            ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Start processing library {0} of {1}. Title: {2}", k + 1, docLibraries.Length, docLibrary.Title));
                            ProcessDocumentLibrary(site, docLibrary, client, hash);
                        }
                        web.Dispose();
                    }
                }
                site.Dispose();
            }
        }

        /// <summary>
        /// Checks each item, records it in the library descriptor and rebuilds it when its stored
        /// version or settings hash differs, then removes stale folders. The argument checks throw
        /// before any file is touched.
        /// </summary>
        private void ProcessDocumentLibrary(SPSite site, SPDocumentLibrary lib, ThumbnailServiceClient client, string settingsHash) {
            if (site == null) {
                throw new ArgumentNullException("site");
            }

            if (lib == null) {
                throw new ArgumentNullException("lib");
            }

            if (client == null) {
                throw new ArgumentNullException("client");
            }

            if (string.IsNullOrEmpty(settingsHash)) {
                throw new ArgumentNullException("settingsHash");
            }

            // Collects a descriptor for every item that is processed or fails; DeleteOld keeps
            // only the folders whose document ID is in that list.
            var library = new ThumbnailLibraryDescriptor(lib.ID);

            // Build new thumbnails
            foreach (SPListItem item in lib.Items) {
                try {
                    // Get document url
                    var url = (string)item[SPBuiltInFieldId.EncodedAbsUrl];
                    // Items skipped here are never added to the library descriptor, so their
                    // existing image folders are deleted by DeleteOld; an item that fails is
                    // recorded in the catch below and keeps its folder.
                    if (string.IsNullOrEmpty(url) || !client.IsThumbnailAvailable(url)) {
                        continue;
                    }

                    // An item without the CyriRel field is skipped before it is recorded, so, like
                    // the other skipped items, its folder is not kept.
                    if (!item.Fields.ContainsField("CyriRel")) {
                        ULS.Warning(ULS.LogCategory.TimerJob, "CyriRel column not found. Check your HarePoint Document Preview installation.");
                        continue;
                    }
                    // Create desription files and structure
                    var doc = library.AddItem(item, settingsHash);
                    // The item is recorded before the version check, so an up-to-date document
                    // skipped here still keeps its folder.
                    if (!doc.NeedToUpdate()) {
                        ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Thumbnail for {0} already created and has last version. Skipping.", item.DisplayName));
                        continue;
                    }

                    // Fetch thumbnails
                    ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Creating thumbnails for: {0}", item.DisplayName));
                    // Images are fetched before ResetData, so a failing service call leaves the
                    // existing folder untouched.
                    var thumbnails = client.GetThumbnails(url);
                    ULS.Medium(ULS.LogCategory.TimerJob, "Resetting thumbnails directory.");
                    doc.ResetData();
                    // A failed image save is logged as a warning, and the descriptor is then not
                    // written, so the next run builds the document again.
                    thumbnails.ForEachAction(doc.AddAndSaveThumbnail).TryCatch(e => ULS.Warning(ULS.LogCategory.TimerJob, string.Format("Unable to save thumbnail. Error: {0}", e.Message))).Invoke();
                    // AddAndSaveThumbnail adds a URL only after a successful write, so a shorter
                    // list means a failed save; throwing here skips Save and the field update.
                    if (doc.ThumbnailUrls.Count() != thumbnails.Length) {
                        throw new InvalidOperationException(string.Format("Not every thumbnail of {0} was saved.", item.DisplayName));
                    }
                    ULS.Medium(ULS.LogCategory.TimerJob, "Saving descriptions.");
                    // The descriptor goes to disk before the item is touched, so CyriRel only
                    // points at a complete URL list. SystemUpdate(false) then writes the field
                    // without creating a new version, so the version label stored here still
                    // matches on the next run.
                    doc.Save();
                    // Update thumbnail url field
                    item["CyriRel"] = doc.UrlsFileUrl;
                    // Save item without update some fields
                    item.SystemUpdate(false);
                } catch (Exception ex) {
                    ULS.Error(ULS.LogCategory.TimerJob, ex);
                    // A second descriptor for an item already recorded is harmless, since
                    // DeleteOld compares only document IDs.
                    library.AddItem(item, settingsHash);
                }
            }

            ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Deleting old files for library: {0}", lib.Title));

            // When no item was recorded at all, DeleteOld returns early and no folder of this
            // library is removed.
            library.DeleteOld();
            ULS.Medium(ULS.LogCategory.TimerJob, string.Format("End of processing library: {0}", lib.Title));
        }

        /// <summary>
        /// A null client throws; errors from the service call are logged and swallowed.
        /// </summary>
        private void UpdateOOConnectionStatus(ThumbnailServiceClient client) {
            if (client == null) {
                throw new ArgumentNullException("client");
            }

            try {
                client.UpdateOOConnectionStatus();
            } catch (Exception ex) {
                ULS.Error(ULS.LogCategory.TimerJob, ex);
            }
        }
    }
}
