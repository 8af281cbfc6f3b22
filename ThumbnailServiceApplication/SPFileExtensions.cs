/*
 * Copies an SPFile's content to a local path, streaming it in 64 KB blocks and overwriting any
 * existing file.
 */
using System;
using System.IO;
using Microsoft.SharePoint;

namespace ThumbnailServiceApplication
{
    internal static class SPFileExtensions
    {
        public static void SaveToFile(this SPFile file, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("path is null or empty");
            }

            // The path is checked first, so a null file with an empty path reports the path.
            if (file == null)
            {
                throw new ArgumentNullException();
            }

            using (Stream s = file.OpenBinaryStream())
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var buffer = new byte[0x10000];
                int count;
                while ((count = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, count);
                }
            }
        }
    }
}
