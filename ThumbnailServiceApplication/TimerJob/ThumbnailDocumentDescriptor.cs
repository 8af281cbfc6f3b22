/*
 * Tracks the on-disk thumbnails of one list item. The constructor derives a folder under the
 * images path, keyed by library ID and item ID, together with the paths of two text files in it: a
 * comma-separated list of image URLs and a two-line descriptor holding the item's version label
 * and the settings hash. NeedToUpdate compares that descriptor with the current values. The job
 * then calls ResetData, AddAndSaveThumbnail for each image, and Save, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using ThumbnailServiceCommon;

namespace ThumbnailServiceApplication.TimerJob {
    internal class ThumbnailDocumentDescriptor {
        private const string ThumbnailUrlsFileName = "turls.txt";
        private const string ThumbnailDescriptorFileName = "tdesc.txt";

        private readonly string m_relativePath;
        private readonly string m_thumbnailsPath;
        private readonly List<string> m_thumbnailsUrls = new List<string>();
        /// <summary>
        /// Holds the current version and settings hash; Save writes it and NeedToUpdate compares it
        /// with the stored copy.
        /// </summary>
        private readonly DescriptorFile m_descriptorFile;

        public ThumbnailDocumentDescriptor(ThumbnailLibraryDescriptor lib, SPListItem item, string settingsHash) {
            if (lib == null) {
                throw new ArgumentNullException("lib");
            }

            if (item == null) {
                throw new ArgumentNullException("item");
            }

            if (string.IsNullOrEmpty(settingsHash)) {
                throw new ArgumentException("settingsHash is null or empty");
            }

            m_descriptorFile = new DescriptorFile {
                ItemVersion = GetSPListItemVersion(item),
                SettingsHash = settingsHash
            };

            DocumentID = item.ID;
            // For item 42 this gives the library ID followed by /42/. The trailing slash lets file
            // names be appended directly, and DeleteOld parses the numeric folder name.
            m_relativePath = string.Format("{0}/{1}/", lib.LibraryID, DocumentID);
            m_thumbnailsPath = Path.Combine(Consts.GetImagesPath(), m_relativePath);
            UrlsFilePath = Path.Combine(m_thumbnailsPath, ThumbnailUrlsFileName);
            // The URL mirrors the disk layout under the images URL; the job stores this value in
            // CyriRel.
            UrlsFileUrl = string.Format("{0}{1}{2}", Consts.ImagesRelativeUrl, m_relativePath, ThumbnailUrlsFileName);
            DescFilePath = Path.Combine(m_thumbnailsPath, ThumbnailDescriptorFileName);
        }

        /// <summary>
        /// Returns the label of the first published version in the item's version collection, else
        /// that of its current draft, or "Unknown" when it has no version.
        /// </summary>
        private string GetSPListItemVersion(SPListItem item) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            var itemVersions = item.Versions;
            int versionsCount = itemVersions.Count;
            for (int i = 0; i < versionsCount; i++) {
                var version = itemVersions[i];
                if (version.Level == SPFileLevel.Published) {
                    return version.VersionLabel;
                }
            }

            // An item with only drafts is labelled by its current draft, so editing it triggers a
            // rebuild.
            return versionsCount > 0 ? itemVersions[0].VersionLabel : "Unknown";
        }

        public int DocumentID { get; private set; }

        public string UrlsFileUrl { get; private set; }

        public string UrlsFilePath { get; private set; }

        public string DescFilePath { get; private set; }

        /// <summary>
        /// Returns true when either file is missing or when the stored version or hash differs,
        /// ignoring case; e.g. a stored 2.0 against a current 3.0 forces a rebuild.
        /// </summary>
        public bool NeedToUpdate() {
            // If no descriptor files found - create
            if (!File.Exists(UrlsFilePath) || !File.Exists(DescFilePath)) {
                return true;
            }

            var descriptor = DescriptorFile.Read(DescFilePath);
            return !descriptor.Equals(m_descriptorFile);
        }

        /// <summary>
        /// Removing the whole folder first means numbering restarts at 00000000 and no image from
        /// an older build remains.
        /// </summary>
        public void ResetData() {
            DeleteData();
            Directory.CreateDirectory(m_thumbnailsPath);
        }

        public void DeleteData() {
            if (Directory.Exists(m_thumbnailsPath)) {
                Directory.Delete(m_thumbnailsPath, true);
            }
        }

        /// <summary>
        /// Returns a live view of the list; the job compares its count with the number of images it
        /// received.
        /// </summary>
        public IEnumerable<string> ThumbnailUrls {
            get { return m_thumbnailsUrls; }
        }

        public void AddAndSaveThumbnail(Thumbnail thumbnail) {
            if (thumbnail == null) {
                throw new ArgumentNullException("thumbnail");
            }

            // The name is the count of images saved so far, padded to eight digits, plus the
            // format's extension. For example, the third image becomes 00000002 with that
            // extension, so names sort in save order.
            var fileName = string.Format("{0:D8}.{1}", m_thumbnailsUrls.Count, thumbnail.Format.GetExtensionString());
            var path = Path.Combine(m_thumbnailsPath, fileName);
            if (File.Exists(path)) {
                File.Delete(path);
            }

            File.WriteAllBytes(path, thumbnail.Content);
            // The URL is added only after the write succeeds, which keeps the count equal to the
            // number of saved files.
            m_thumbnailsUrls.Add(string.Format("{0}{1}{2}", Consts.ImagesRelativeUrl, m_relativePath, fileName));
        }

        /// <summary>
        /// Joins the URLs with commas and no trailing separator: two URLs a and b give a,b, and an
        /// empty list gives an empty string.
        /// </summary>
        private string GetUrlsString() {
            var res = string.Empty;
            var sep = string.Empty;
            foreach (var url in m_thumbnailsUrls) {
                res += string.Format("{0}{1}", sep, url);
                sep = ",";
            }

            return res;
        }

        /// <summary>
        /// The descriptor is written last, so if anything fails before it, NeedToUpdate finds it
        /// missing and the next run rebuilds.
        /// </summary>
        public void Save() {
            if (File.Exists(UrlsFilePath)) {
                File.Delete(UrlsFilePath);
            }

            File.WriteAllText(UrlsFilePath, GetUrlsString());
            m_descriptorFile.Save(DescFilePath);
        }

        /// <summary>
        /// Holds the version label and settings hash; both getters are private, so the values are
        /// only compared through Equals.
        /// </summary>
        private class DescriptorFile {
            public string ItemVersion { private get; set; }

            public string SettingsHash { private get; set; }

            public void Save(string path) {
                if (string.IsNullOrEmpty(path)) {
                    throw new ArgumentException("path is null or empty");
                }

                if (File.Exists(path)) {
                    File.Delete(path);
                }

                // Line one is the version and line two the hash; Read expects this order.
                File.WriteAllLines(path, new[] {
                    ItemVersion,
                    SettingsHash
                });
            }

            public static DescriptorFile Read(string path) {
                if (string.IsNullOrEmpty(path)) {
                    throw new ArgumentException("path is null or empty");
                }

                if (!File.Exists(path)) {
                    throw new FileNotFoundException("Descriptor file not found", path);
                }

                var res = new DescriptorFile();
                var lines = File.ReadAllLines(path);
                // Lines that are missing leave the matching field null.
                if (lines.Length > 0) {
                    res.ItemVersion = lines[0];
                }

                if (lines.Length > 1) {
                    res.SettingsHash = lines[1];
                }

                return res;
            }

            public override bool Equals(object obj) {
                var other = obj as DescriptorFile;
                if (other == null) {
                    return false;
                }

                // Compared case-insensitively. A descriptor read with a missing line has a null
                // field here, which differs from any value.
                return string.Equals(ItemVersion, other.ItemVersion, StringComparison.OrdinalIgnoreCase) && string.Equals(SettingsHash, other.SettingsHash, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Empty or null fields add nothing; e.g. with only a hash set, the result is 31 times
            /// that hash.
            /// </summary>
            public override int GetHashCode() {
                int res = 0;
                if (!string.IsNullOrEmpty(ItemVersion)) {
                    res = ItemVersion.GetHashCode();
                }

                if (!string.IsNullOrEmpty(SettingsHash)) {
                    res += 31 * SettingsHash.GetHashCode();
                }

                return res;
            }
        }
    }
}
