/*
 * Tracks the documents of one library that are handled in a run and deletes the thumbnail folders
 * that belong to none of them. AddItem creates and records a ThumbnailDocumentDescriptor for each
 * item. DeleteOld, called after all items, removes the remaining folders under the images path for
 * this library ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ThumbnailServiceApplication.TimerJob {
    internal class ThumbnailLibraryDescriptor {
        private readonly string m_relativePath;
        private readonly string m_libPath;
        /// <summary>
        /// Every descriptor added during the run, duplicates included; DeleteOld uses only their
        /// document IDs.
        /// </summary>
        private readonly List<ThumbnailDocumentDescriptor> m_docDescriptors = new List<ThumbnailDocumentDescriptor>();

        public ThumbnailLibraryDescriptor(Guid libraryId) {
            LibraryID = libraryId;
            // ThumbnailDocumentDescriptor builds its item folders under this same prefix.
            m_relativePath = string.Format("{0}/", LibraryID);
            m_libPath = Path.Combine(Consts.GetImagesPath(), m_relativePath);
        }

        public Guid LibraryID { get; private set; }

        public ThumbnailDocumentDescriptor AddItem(Microsoft.SharePoint.SPListItem item, string settingsHash) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            if (string.IsNullOrEmpty(settingsHash)) {
                throw new ArgumentException("settingsHash is null or empty");
            }

            var res = new ThumbnailDocumentDescriptor(this, item, settingsHash);
            m_docDescriptors.Add(res);
            return res;
        }

        public void DeleteOld() {
            if (!Directory.Exists(m_libPath)) {
                return;
            }

            // With nothing recorded, the method keeps every folder instead of deleting them all.
            if (m_docDescriptors.Count == 0) {
                return;
            }

            // Each subfolder name is parsed as an item ID, with -1 for names that are not numbers,
            // and any folder that matches no recorded ID is deleted recursively. For example, with
            // items 3 and 7 recorded, of the folders 3, 5, 7 and tmp, folders 5 and tmp are
            // deleted.
            Directory.GetDirectories(m_libPath).Select(s => {
                                                           int id;
                                                           var name = Path.GetFileName(s);
                                                           return new {
                                                               Id = int.TryParse(name, out id) ? id : -1,
                                                               Name = name,
                                                               Path = s
                                                           };
                                                       }).Where(o => m_docDescriptors.All(d => d.DocumentID != o.Id)).ForEach(dir => {
                                                                                                                                  ULS.Medium(ULS.LogCategory.TimerJob, string.Format("Deleting: {0} from {1}", dir.Name, LibraryID));
                                                                                                                                  Directory.Delete(dir.Path, true);
                                                                                                                              });
        }
    }
}
