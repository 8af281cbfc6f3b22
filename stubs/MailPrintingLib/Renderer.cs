// Stand-in for MAPILab.ExchangeUtils.MailPrintingLib, the document renderer the worker calls.
// Only the members the worker uses. Images are really scaled with System.Drawing; every other
// document type gives one plain page image per selected page at the requested size.
// OpenOfficeHost stands in for the office process: no office program is started.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MAPILab.ExchangeUtils.MailPrintingLib
{
    public enum DocumentType { Image, Html, RFC822, PDF, OOText, OOSpreadsheet, SimpleText }

    public enum ThumbnailFormat { Bitmap, Jpeg }

    public enum LogType { Info, Warning, Error }

    public enum LogLevel { Low, Medium, High }

    public enum PrintTemplateType { Default }

    public interface ILogger
    {
        void Log(string message, LogType logType, LogLevel logLevel);
    }

    public class CommonTaskSettings
    {
        public string TempFilesPath { get; set; }
    }

    public interface ICommonSettingsProvider
    {
        CommonTaskSettings CommonTaskSettings { get; }
    }

    public interface IThumbnailProviderContainer
    {
        ThumbnailSettings DefaultThumbnailSettings { get; }
    }

    public class PrintingSettings
    {
        /// <summary>Page numbers, 1-based; empty means every page.</summary>
        public class PagesCollection : List<uint>
        {
            public static PagesCollection Parse(string text)
            {
                var pages = new PagesCollection();
                if (string.IsNullOrWhiteSpace(text) || text.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
                    return pages;
                pages.AddRange(text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse));
                return pages;
            }
        }
    }

    public class ThumbnailSettings
    {
        public ThumbnailFormat Format { get; set; }
        public bool KeepAspectRatio { get; set; }
        public PrintingSettings.PagesCollection Pages { get; set; }
        public int ThumbHeight { get; set; }
        public int ThumbWidth { get; set; }

        /// <summary>Size of a thumbnail of a source of the given size.</summary>
        internal Size Fit(Size source)
        {
            if (!KeepAspectRatio)
                return new Size(ThumbWidth, ThumbHeight);
            double bound = Math.Max(ThumbWidth, ThumbHeight);
            double scale = bound / Math.Max(source.Width, source.Height);
            return new Size(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        }
    }

    public interface IDocument
    {
        /// <summary>Number of pages the document has.</summary>
        int PageCount { get; }

        /// <summary>Draws one page (1-based) at the given size.</summary>
        Bitmap Render(int page, Size size);

        /// <summary>Natural size of a page.</summary>
        Size PageSize { get; }
    }

    public class Thumbnail
    {
        readonly Bitmap m_image;

        public Thumbnail(Bitmap image, ThumbnailFormat format)
        {
            m_image = image;
            Format = format;
        }

        public ThumbnailFormat Format { get; private set; }

        public void Save(Stream stream)
        {
            m_image.Save(stream, Format == ThumbnailFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        }
    }

    public class ThumbnailProvider
    {
        readonly IThumbnailProviderContainer m_container;

        ThumbnailProvider(IThumbnailProviderContainer container)
        {
            m_container = container;
        }

        public static ThumbnailProvider Create(DocumentType type, IThumbnailProviderContainer container)
        {
            if (container == null)
                throw new ArgumentNullException("container");
            return new ThumbnailProvider(container);
        }

        public IEnumerable<Thumbnail> GetThumbnails(IDocument document, ThumbnailSettings settings)
        {
            settings = settings ?? m_container.DefaultThumbnailSettings;
            var logger = m_container as ILogger;
            var pages = settings.Pages == null || settings.Pages.Count == 0
                ? Enumerable.Range(1, document.PageCount).ToList()
                : settings.Pages.Select(p => (int)p).Where(p => p >= 1 && p <= document.PageCount).ToList();
            var size = settings.Fit(document.PageSize);
            var result = new List<Thumbnail>();
            foreach (int page in pages)
            {
                if (logger != null)
                    logger.Log(string.Format("Rendering page {0} at {1}x{2}", page, size.Width, size.Height), LogType.Info, LogLevel.Low);
                result.Add(new Thumbnail(document.Render(page, size), settings.Format));
            }
            return result;
        }
    }

    /// <summary>A document drawn as plain white pages; only the page count comes from its content.</summary>
    public abstract class PlainPagesDocument : IDocument
    {
        public abstract int PageCount { get; }

        public Size PageSize { get { return new Size(210, 297); } }

        public Bitmap Render(int page, Size size)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                g.DrawRectangle(Pens.Gray, 0, 0, size.Width - 1, size.Height - 1);
            }
            return bitmap;
        }
    }

    public class SimpleTextDocument : PlainPagesDocument
    {
        const int LinesPerPage = 60;
        readonly string m_text;

        public SimpleTextDocument(string text)
        {
            m_text = text ?? "";
        }

        public override int PageCount
        {
            get { return Math.Max(1, (m_text.Split('\n').Length + LinesPerPage - 1) / LinesPerPage); }
        }
    }

    public class RFC822Document : SimpleTextDocument
    {
        public RFC822Document(string text) : base(text)
        {
        }
    }
}

namespace MAPILab.ExchangeUtils.MailPrintingLib.Html
{
    public class HtmlDocument : SimpleTextDocument
    {
        public HtmlDocument(string html, PrintTemplateType template) : base(html)
        {
        }
    }
}

namespace MAPILab.ExchangeUtils.MailPrintingLib.PDF
{
    public class PDFDocument : PlainPagesDocument
    {
        readonly int m_pages;

        public PDFDocument(string path)
        {
            // Counts the page objects ("/Type /Page", not "/Pages") of the file.
            string text = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
            m_pages = Math.Max(1, Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])").Count);
        }

        public override int PageCount { get { return m_pages; } }
    }
}

namespace MAPILab.ExchangeUtils.MailPrintingLib.Images
{
    public class FreeImageDocument : IDocument
    {
        readonly Bitmap m_image;

        public FreeImageDocument(string path)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                m_image = new Bitmap(stream);
        }

        public int PageCount { get { return 1; } }

        public Size PageSize { get { return m_image.Size; } }

        public Bitmap Render(int page, Size size)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(m_image, new Rectangle(Point.Empty, size));
            }
            return bitmap;
        }
    }
}

namespace MAPILab.ExchangeUtils.MailPrintingLib.Office.OpenOffice
{
    public class OpenOfficeTextDocument : PlainPagesDocument
    {
        public OpenOfficeTextDocument(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Document file not found.", path);
        }

        public override int PageCount { get { return 1; } }
    }

    public class OpenOfficeSpreadsheetDocument : OpenOfficeTextDocument
    {
        public OpenOfficeSpreadsheetDocument(string path) : base(path)
        {
        }
    }

    /// <summary>Stands in for the office process; no office program is started.</summary>
    public class OpenOfficeHost
    {
        static OpenOfficeHost s_current;

        public static OpenOfficeHost Current
        {
            get { return s_current ?? (s_current = new OpenOfficeHost()); }
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }

        public static void KillAllOOInstances()
        {
            s_current = null;
        }
    }
}
