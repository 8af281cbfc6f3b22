/*
 * Maps a file name to a DocumentType by its extension. It uses the extension-list settings found
 * among the application settings. Each ExtensionsStringSetting holds a delimited list of
 * extensions and a document type. The lookup parses these lists in order and returns the type of
 * the first list that holds the file's extension. The constants are default lists in that same
 * format.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using ThumbnailServiceApplication.Settings;
using System.IO;
using ThumbnailServiceCommon.ThumbnailWorker;

namespace ThumbnailServiceApplication
{
    public class DocumentTypeHelper
    {
        public DocumentTypeHelper(ApplicationSettings settings)
        {
            if ((Settings = settings) == null)
            {
                throw new ArgumentNullException("settings");
            }
        }

        public const string HTMLDefaultExtensions = "html; htm;";
        public const string RFC822DefaultExtensions = "eml; mht";
        public const string PDFDefaultExtensions = "pdf;";
        public const string ImageDefaultExtensions = "bmp; dib; jpg; jpe; jpeg; jfif; jif; jiff; png; gif; tif; tiff; pic; img; rgb; rgba; pcd; pcx; rle; wmf; emf; ";
        public const string OOTextDefaultExtensions = "odt; doc; docx; docm; sxw; sdw; rtf; ";
        public const string OOSpreadsheetDefaultExtensions = "ods; sxc; xls; xlc; xlm; xlw; sdc; csv; xlsb; xlsx; xlsm; ";
        public const string SimpleTextDefaultExtensions = "txt; xml;";

        public ApplicationSettings Settings { get; private set; }

        /// <summary>
        /// Settings are parsed lazily in AllSettings order until one matches. If two settings list
        /// the same extension, the earlier one wins. A setting reached before the match with an
        /// empty or unparsable value throws. For example, "Report.PDF" gives ".PDF", which matches
        /// a list parsed from "pdf;", because both sides are lowercased and the dot is trimmed.
        /// </summary>
        public bool TryGetDocumentTypeByFileName(string fileName, out DocumentType type)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName is null or empty");
            }

            var extensionsSettings = Settings.AllSettings.OfType<ExtensionsStringSetting>();
            var extensionsParsers = extensionsSettings.Select(extSetting => new { extSetting, parser = new ExtensionsParser(extSetting.Value) });
            // A name with no extension matches no setting.
            var extension = Path.GetExtension(fileName);
            var documentExtSettings = extensionsParsers.Where(a => extension.Length > 0 && a.parser.Contains(extension));

            foreach (var ext in documentExtSettings.Select(a => a.extSetting))
            {
                type = ext.DocumentType;
                return true;
            }

            // No setting matched, so the out value is Unsupported.
            type = DocumentType.Unsupported;
            return false;
        }

        /// <summary>
        /// Same lookup as TryGetDocumentTypeByFileName, but a missing match throws instead of
        /// returning false.
        /// </summary>
        public DocumentType GetDocumentTypeByFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName is null or empty");
            }

            DocumentType type;
            if (TryGetDocumentTypeByFileName(fileName, out type))
            {
                return type;
            }

            throw new ArgumentException(string.Format("Document type for file: {0} not found", fileName));
        }

        /// <summary>
        /// Parses an extension list once and then answers case-insensitive membership checks
        /// against it.
        /// </summary>
        private class ExtensionsParser
        {
            /// <summary>
            /// Each repetition of the group captures one extension: optional leading asterisks or
            /// dots, then a run with no dots, commas, semicolons or whitespace, then any
            /// separators. For "*.jpg; .png,gif" the captures are jpg, png and gif.
            /// </summary>
            private static readonly Regex s_extensionsReg = new Regex(@"([*.]*(?<extension>[^.,;\s]+)[,;\s]*)+", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);
            private readonly List<string> m_extensionsList;

            public ExtensionsParser(string extensionsString)
            {
                if (string.IsNullOrEmpty(extensionsString))
                {
                    throw new ArgumentException("extensionsString is null or empty");
                }

                m_extensionsList = new List<string>();
                var match = s_extensionsReg.Match(extensionsString);
                // Fails when the string has no character that can be part of an extension, for
                // example one made only of separators.
                if (!match.Success)
                {
                    throw new FormatException("Invalid extensions string format");
                }
                foreach (Capture c in match.Groups["extension"].Captures)
                {
                    // Stored lowercased so Contains can compare without regard to case.
                    m_extensionsList.Add(c.Value.ToLowerInvariant());
                }
            }

            public bool Contains(string extension)
            {
                if(string.IsNullOrEmpty(extension))
                {
                    throw new ArgumentException("extension is null or empty");    
                }

                // The argument is lowercased and stripped of leading and trailing dots, so ".PDF",
                // "pdf" and "PDF." all match a stored "pdf".
                return m_extensionsList.Any(ex => ex.Equals(extension.ToLowerInvariant().Trim(new char[] { '.' })));
            }
        }
    }
}
