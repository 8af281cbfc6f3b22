using System;
using System.IO;
using FarmHost;
using Microsoft.SharePoint;

namespace ThumbnailServices.Tests
{
    /// <summary>
    /// A new farm of the host example, as its program builds it, over content files the test
    /// writes; one hive folder serves the whole test run.
    /// </summary>
    public static class FarmFixture
    {
        public static readonly string Hive = Path.Combine(Path.GetTempPath(), "farmhost-tests-" + Guid.NewGuid().ToString("N"));

        public static Farm Build(params string[] files)
        {
            string content = Path.Combine(Hive, "content-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(content);
            foreach (var file in files)
                File.WriteAllBytes(Path.Combine(content, file), Content(file));
            return new Farm(new HostSettings
            {
                Port = 18080,
                Hive = Hive,
                ContentFolder = content,
                ProgramFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')
            });
        }

        /// <summary>A 400x200 PNG, a three-page PDF, or a few lines of text, by the name's extension.</summary>
        public static byte[] Content(string name)
        {
            switch (Path.GetExtension(name))
            {
                case ".png":
                    using (var image = new System.Drawing.Bitmap(400, 200))
                    using (var stream = new MemoryStream())
                    {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        return stream.ToArray();
                    }
                case ".pdf":
                    return System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj << /Type /Pages /Count 3 >> endobj\n2 0 obj << /Type /Page >> endobj\n3 0 obj << /Type /Page >> endobj\n4 0 obj << /Type /Page >> endobj\n%%EOF");
                default:
                    return System.Text.Encoding.UTF8.GetBytes("Some text of " + name);
            }
        }

        public static string Url(Farm farm, string file)
        {
            return farm.Site.Url + "/Shared%20Documents/" + file;
        }

        public static SPListItem Item(Farm farm, string file)
        {
            return farm.Site.RootWeb.GetFile(Url(farm, file)).Item;
        }
    }
}
