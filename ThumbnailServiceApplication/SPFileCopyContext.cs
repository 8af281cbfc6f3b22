/*
 * Copies the content of a SharePoint file to a uniquely named local file so other code can read it
 * by path, and removes those copies when disposed. Each instance owns one GUID-named folder under
 * the system temp path; GetTempFilesPath creates it on first use and caches it. Every
 * GetPathToContent call writes a new copy into that folder. Dispose deletes the folder with
 * everything in it, so paths already handed out stop working after disposal.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Web.Administration;
using Microsoft.SharePoint;


namespace ThumbnailServiceApplication
{
    internal class SPFileCopyContext : IDisposable
    {
        string m_tempFilesPath;

        public SPFile Source { get; private set; }

        public SPFileCopyContext(SPFile file)
        {
            if ((Source = file) == null)
                throw new ArgumentNullException("file");
        }

        public string GetPathToContent()
        {
            // The new name keeps only the source extension, so report.pdf becomes a GUID followed
            // by .pdf and each call yields a separate copy.
            string filename = Guid.NewGuid() + Path.GetExtension(Source.Name);
            string fullname = Path.Combine(GetTempFilesPath(), filename);
            SaveSPFile(fullname, Source);
            return fullname;
        }

        void SaveSPFile(string path, SPFile file)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path is null or empty");
            if (file == null)
                throw new ArgumentNullException();

            using (Stream s = file.OpenBinaryStream())
            using (var outputStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                                     FileShare.ReadWrite))
            {
                var buffer = new byte[65536];
                // Copies 64 KB at a time until Read returns 0, so the whole file is never held in
                // memory at once.
                for (; ; )
                {
                    int cbRead = s.Read(buffer, 0, buffer.Length);
                    if (cbRead == 0)
                        break;
                    outputStream.Write(buffer, 0, cbRead);
                }
            }
        }

        string GetTempFilesPath()
        {
            if (m_tempFilesPath != null)
                return m_tempFilesPath;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            m_tempFilesPath = path;
            return path;
        }

        void RemoveTempFiles()
        {
            Directory.Delete(GetTempFilesPath(), true);
        }

        /// <summary>
        /// This is an explicit implementation, so callers must go through IDisposable or a using
        /// block. If GetPathToContent was never called, GetTempFilesPath first creates the folder
        /// and it is then deleted.
        /// </summary>
        void IDisposable.Dispose()
        {
            RemoveTempFiles();
        }
    }
}
