/*
 * A per-session WCF service that turns one document file into thumbnail images using the mail
 * printing library. GetThumbnails checks its inputs, maps the service document type and settings
 * to library types, and builds a library document. It then passes this object to
 * ThumbnailProvider.Create as settings container and logger, and converts each returned thumbnail
 * to a format tag plus a byte array. During a call, two fields hold the current task settings and
 * thumbnail settings, exposed through properties the provider can read. Log messages go through
 * m_logEvent, which reaches the client only after SubscribeEvents, and Exit tells Program to shut
 * the host down.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.ThumbnailWorker;
using MAPILab.ExchangeUtils.MailPrintingLib;
using MAPILab.ExchangeUtils.MailPrintingLib.Office.OpenOffice;
using MAPILab.ExchangeUtils.MailPrintingLib.Html;
using MAPILab.ExchangeUtils.MailPrintingLib.PDF;
using MAPILab.ExchangeUtils.MailPrintingLib.Images;
using Thumbnail = ThumbnailServiceCommon.Thumbnail;
using ThumbnailFormat = ThumbnailServiceCommon.ThumbnailFormat;
using ThumbnailSettings = MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailSettings;
using DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType;
using LogType = ThumbnailServiceCommon.ThumbnailWorker.LogType;

namespace ThumbnailWorker
{
    /// <summary>
    /// Service implementation
    /// <remarks>
    /// http://msdn.microsoft.com/en-us/library/vstudio/system.servicemodel.operationcontractattribute(v=vs.100).aspx
    /// </remarks>
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.PerSession, AutomaticSessionShutdown = true)]
    internal class ThumbnailWorkerServer : IThumbnailWorkerContract, IThumbnailProviderContainer, ICommonSettingsProvider, ILogger
    {
        /// <summary>
        /// Assigned on each GetThumbnails call and never cleared, so between calls it keeps the
        /// last call's settings.
        /// </summary>
        ThumbnailSettings m_defaultSettings;
        /// <summary>
        /// Non-null only while GetThumbnails runs; the finally block resets it to null.
        /// </summary>
        CommonTaskSettings m_commonTaskSettings;


        #region IThumbnailWorkerContract

        /// <summary>
        /// The argument checks throw before the try, so those failures are not logged; only
        /// failures inside the try go to m_logEvent.
        /// </summary>
        public Thumbnail[] GetThumbnails(
            string fileName,
            string tempFilesDirectoryPath,
            DocumentType documentType,
            ThumbnailServiceCommon.ThumbnailSettings settings)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName is null or empty");
            }

            if (string.IsNullOrEmpty(tempFilesDirectoryPath))
            {
                throw new ArgumentException("tempFilesDirectoryPath is null or empty");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            try
            {
                if (File.Exists(fileName) == false)
                {
                    throw new FileNotFoundException("Document file not found.", fileName);
                }


                if (Directory.Exists(tempFilesDirectoryPath) == false)
                {
                    Directory.CreateDirectory(tempFilesDirectoryPath);
                }

                // Assigned before ThumbnailProvider.Create receives this, so CommonTaskSettings
                // already points at the temp directory when the provider is built.
                m_commonTaskSettings = new CommonTaskSettings()
                {
                    TempFilesPath = tempFilesDirectoryPath
                };


                var docType = ServiceToMPLDocumentType(documentType);
                var document = CreateMPLDocument(docType, fileName);

                var mplSettings = ServiceToMPLSettings(settings);
                m_defaultSettings = mplSettings;

                // Passes this as the provider's container, settings provider and logger, which is
                // why the fields above must be set first.
                var provider = ThumbnailProvider.Create(docType, this);

                var mplThumbnails = provider.GetThumbnails(document, mplSettings);

                // Each library thumbnail is saved to bytes in the order the provider returned
                // them.
                return mplThumbnails.Select(MPLToServiceThumbnail).ToArray();
            }
            catch (Exception ex)
            {
                // With no subscriber, m_logEvent is the empty delegate, so the error is dropped
                // before it is rethrown to the caller.
                m_logEvent(ex.Message, LogType.Error);
                throw;
            }
            finally
            {
                m_commonTaskSettings = null;

                // Runs after success and failure alike, so each call ends by killing every
                // OpenOffice instance.
                OpenOfficeHost.KillAllOOInstances();
            }

        }

        /// <summary>
        /// Needs a duplex session with a callback channel. Each call adds the callback again, so
        /// subscribing twice delivers every message twice.
        /// </summary>
        public void SubscribeEvents()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IThumbnailWorkerEvents>();
            m_logEvent += callback.Log;
        }

        /// <summary>
        /// Returns true if the host was already connected or Connect succeeds; any exception is
        /// logged and yields false.
        /// </summary>
        public bool CheckOOConnectionStatus()
        {
            //Check and/or establish connection with the OpenOffice process.            

            try
            {
                var host = OpenOfficeHost.Current;
                if (host.IsConnected == false)
                {
                    //Establish a connection with the OpenOffice process.
                    host.Connect();
                }
                return true;
            }
            catch (Exception ex)
            {
                m_logEvent(string.Format("Unable to connect to OpenOffice: {0}", ex.Message), LogType.Error);
                return false;
            }
            finally
            {
                // Runs even after a successful connect, so the check leaves no OpenOffice instance
                // running.
                OpenOfficeHost.KillAllOOInstances();
            }
        }



        /// <summary>
        /// Releases Main's WaitOne; Main then closes the host, which ends this and every other
        /// session.
        /// </summary>
        public void Exit()
        {
            Program.Exited.Set();
        }
        #endregion

        #region IThumbnailProvider container
        public ThumbnailSettings DefaultThumbnailSettings
        {
            get
            {
                return m_defaultSettings;
            }
        }

        #endregion

        #region ICommonSettingsProvider
        public CommonTaskSettings CommonTaskSettings
        {
            get
            {
                return m_commonTaskSettings;
            }
        }

        #endregion

        #region ILogger
        /// <summary>
        /// The library's log level is discarded; only the type is mapped, and an unmapped type
        /// throws inside the library's logging call.
        /// </summary>
        void ILogger.Log(string message, MAPILab.ExchangeUtils.MailPrintingLib.LogType logType, LogLevel logLevel)
        {
            m_logEvent(message, MPLToServiceLogType(logType));
        }
        #endregion

        #region Helpers

        LogType MPLToServiceLogType(MAPILab.ExchangeUtils.MailPrintingLib.LogType logType)
        {
            switch (logType)
            {
                case MAPILab.ExchangeUtils.MailPrintingLib.LogType.Info:
                    return LogType.Information;
                case MAPILab.ExchangeUtils.MailPrintingLib.LogType.Warning:
                    return LogType.Warning;
                case MAPILab.ExchangeUtils.MailPrintingLib.LogType.Error:
                    return LogType.Error;
                default:
                    throw new ArgumentOutOfRangeException("logType");
            }
        }

        /// <summary>
        /// Saves the thumbnail in the library's own encoding into memory; Content is the whole
        /// buffer, so one thumbnail becomes one byte array.
        /// </summary>
        Thumbnail MPLToServiceThumbnail(MAPILab.ExchangeUtils.MailPrintingLib.Thumbnail thumbnail)
        {
            if (thumbnail == null)
            {
                throw new ArgumentNullException("thumbnail");
            }
            using (var stream = new MemoryStream())
            {
                thumbnail.Save(stream);
                return new Thumbnail()
                {
                    Format = MPLToServiceThumbnailFormat(thumbnail.Format),
                    Content = stream.ToArray()
                };
            }
        }

        /// <summary>
        /// The library's Bitmap is reported to clients as PNG.
        /// </summary>
        ThumbnailFormat MPLToServiceThumbnailFormat(MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailFormat format)
        {
            switch (format)
            {
                case MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailFormat.Bitmap:
                    return ThumbnailFormat.PNG;
                case MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailFormat.Jpeg:
                    return ThumbnailFormat.JPEG;
                default:
                    throw new ArgumentOutOfRangeException("format");
            }
        }

        /// <summary>
        /// Image, PDF and OpenOffice types are opened by path. Html, RFC822 and SimpleText read the
        /// whole file as text first, and Html uses the default print template. This repeats
        /// GetThumbnails' existence check but throws ArgumentException instead of
        /// FileNotFoundException.
        /// </summary>
        IDocument CreateMPLDocument(MAPILab.ExchangeUtils.MailPrintingLib.DocumentType type, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("path is null or empty");
            }

            if (File.Exists(path) == false)
            {
                throw new ArgumentException("Document file not exists.");
            }
            switch (type)
            {
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.Image:
                    return new FreeImageDocument(path);
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.Html:
                    return new HtmlDocument(File.ReadAllText(path), default(PrintTemplateType));
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.RFC822:
                    return new RFC822Document(File.ReadAllText(path));
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.PDF:
                    return new PDFDocument(path);
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.OOText:
                    return new OpenOfficeTextDocument(path);
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.OOSpreadsheet:
                    return new OpenOfficeSpreadsheetDocument(path);
                case MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.SimpleText:
                    return new SimpleTextDocument(File.ReadAllText(path));
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// One-to-one mapping by name; a value with no case throws, and GetThumbnails logs it.
        /// </summary>
        MAPILab.ExchangeUtils.MailPrintingLib.DocumentType ServiceToMPLDocumentType(DocumentType serviceDocType)
        {
            switch (serviceDocType)
            {
                case DocumentType.Image:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.Image;
                case DocumentType.Html:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.Html;
                case DocumentType.RFC822:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.RFC822;
                case DocumentType.PDF:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.PDF;
                case DocumentType.OOText:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.OOText;
                case DocumentType.OOSpreadsheet:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.OOSpreadsheet;
                case DocumentType.SimpleText:
                    return MAPILab.ExchangeUtils.MailPrintingLib.DocumentType.SimpleText;
                default:
                    throw new ArgumentOutOfRangeException("serviceDocType");
            }
        }

        /// <summary>
        /// Any format other than JPEG becomes Bitmap; for example, PNG maps to Bitmap and comes
        /// back as PNG through MPLToServiceThumbnailFormat.
        /// </summary>
        ThumbnailSettings ServiceToMPLSettings(ThumbnailServiceCommon.ThumbnailSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            return new ThumbnailSettings()
            {
                Format = settings.Format == ThumbnailFormat.JPEG ? MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailFormat.Jpeg : MAPILab.ExchangeUtils.MailPrintingLib.ThumbnailFormat.Bitmap,
                KeepAspectRatio = settings.KeepAspectRatio,
                Pages = PrintingSettings.PagesCollection.Parse(settings.Pages.ToString()),
                ThumbHeight = settings.ThumbHeight,
                ThumbWidth = settings.ThumbWidth
            };


        }


        #endregion
        /// <summary>
        /// Starts as an empty delegate so it can be invoked before any subscriber without a null
        /// check.
        /// </summary>
        Action<string, LogType> m_logEvent = delegate { };
    }

}
