/*
 * Serves the admin page for one thumbnail service application, which it finds from the "Id" value
 * in the query string. On load it checks administration read access, binds each setting user
 * control to the entry of the same name in the application's settings, and adds status banners for
 * the license and connection state. On update it checks the form digest and postback, has every
 * bound control write its value into the in-memory settings, and persists the application once. It
 * then updates site feature states from the tree control and redirects to the service applications
 * list. Static helpers resolve the application and build URLs that carry its id.
 */
namespace ThumbnailServiceApplication.ADMIN
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security;
    using System.Threading;
    using System.Web;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.WebControls;

    using CONTROLTEMPLATES.ThumbnailService;

    using Licensing;

    using Settings;

    public partial class Manage : LayoutsPageBase
    {
        #region Private data
        /// <summary>
        /// Filled by RegisterApplicationSettings during load; UpdateButtonClick walks it in the
        /// same order to push each control's value.
        /// </summary>
        private readonly List<ApplicationSettingControl> m_registeredControls = new List<ApplicationSettingControl>();
        /// <summary>
        /// Cache for LocalApplication, so the query-string lookup runs at most once per successful
        /// page instance.
        /// </summary>
        private ThumbnailServiceApplication m_application;
        #endregion

        #region SP pages methods

        protected override void OnLoad(EventArgs e)
        {
            // Runs before anything reads the application's settings, so the access check comes
            // ahead of binding and status display.
            ThumbnailServiceApplication.DemandAdministrationReadAccess();

            // Binding happens before base.OnLoad, so each control already has its Setting when the
            // Load event is raised.
            RegisterApplicationSettings();
            InitPageStatus();

            base.OnLoad(e);
        }

        private void InitPageStatus()
        {
            ThumbnailServiceApplication application = LocalApplication;
            // LocalApplication yields null only after it has logged a lookup failure and
            // transferred to the error page; in that case no banner is added.
            if (application == null)
            {
                return;
            }

            LicenseInfo licenseInfo = application.Settings.LicenseInfo;
            // Only Trial and Violation add a banner, and any other summary shows none; for
            // example, a trial with 12 days left formats the localized trial text with 12.
            switch (licenseInfo.LicenseSummary)
            {
                case LicenseSummary.Trial:
                    m_pageStatus.AddStatus(
                        Consts.GetLocalizedString("Manage_LicenseStatusTitle"),
                        string.Format(Consts.GetLocalizedString("Manage_LicenseStatusTrial"), licenseInfo.TrialDaysLeft),
                        SPPageStatusColor.Yellow);
                    break;
                case LicenseSummary.Violation:
                    m_pageStatus.AddStatus(
                        Consts.GetLocalizedString("Manage_LicenseStatusTitle"),
                        Consts.GetLocalizedString("Manage_LicenseStatusViolation"),
                        SPPageStatusColor.Red);
                    break;
            }
            // Checked independently of the license switch, so a license banner and a connection
            // banner can appear together.
            if (application.OOConnectionStatus == ThumbnailServiceApplication.OpenOfficeConnetionStatus.NotAvailable)
            {
                m_pageStatus.AddStatus(
                    Consts.GetLocalizedString("Manage_OOStatusTitle"),
                    Consts.GetLocalizedString("Manage_OOStatusNotAvailable"),
                    SPPageStatusColor.Yellow);
            }
        }

        /// <summary>
        /// Register all controls for settings handling.
        /// </summary>
        private void RegisterApplicationSettings()
        {
            RegisterApplicationSetting((ApplicationSettingControl)m_thumbnailFormat, SettingNames.ThumbnailFormat);
            RegisterApplicationSetting((ApplicationSettingControl)m_thumbWidth, SettingNames.ThumbWidth);
            RegisterApplicationSetting((ApplicationSettingControl)m_thumbHeight, SettingNames.ThumbHeight);
            RegisterApplicationSetting((ApplicationSettingControl)m_keepAspectRatio, SettingNames.KeepAspectRatio);
            RegisterApplicationSetting((ApplicationSettingControl)m_pagesString, SettingNames.PagesString);

            RegisterApplicationSetting((ApplicationSettingControl)m_pdfExtensionsString, SettingNames.PDFExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_ooTextExtensionsString, SettingNames.OOTextExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_ooSpreadsheetExtensionsString, SettingNames.OOSpreadsheetExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_imageExtensionsString, SettingNames.ImageExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_htmlExtensionsString, SettingNames.HtmlExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_rfc822ExtensionsString, SettingNames.Rfc822ExtensionsString);
            RegisterApplicationSetting((ApplicationSettingControl)m_simpleTextExtensionsString, SettingNames.SimpleTextExtensionsString);

            RegisterApplicationSetting((ApplicationSettingControl)m_licenseInfo, SettingNames.LicenseInfo);
        }

        /// <summary>
        /// A designer field that is null casts to null and is rejected here. Otherwise the control
        /// gets the setting looked up by name and joins the list that the update pass uses.
        /// </summary>
        private void RegisterApplicationSetting(ApplicationSettingControl control, string settingName)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }
            if (String.IsNullOrEmpty(settingName))
            {
                throw new ArgumentException("settingName is null or empty");
            }

            control.Setting = LocalApplication.Settings[settingName];
            m_registeredControls.Add(control);
        }

        /// <summary>
        /// Order matters: security check, page validation, in-memory writes, a single persist,
        /// feature states, then redirect; a failure at any step stops the later ones.
        /// </summary>
        protected void UpdateButtonClick(object sender, EventArgs e)
        {
            try
            {
                // Throws SecurityException before any value is touched, so a request without a
                // valid digest or postback writes nothing; the catch below logs it as unexpected
                // and rethrows.
                ValidateCanary();
                // When any page validator fails, nothing is written and the page renders again
                // with the validation summary.
                if (!IsValid)
                {
                    ULS.Medium(ULS.LogCategory.General, "Settings failed to pass validation");
                    return;
                }

                // Each control only copies its input into its bound setting object; nothing
                // reaches the database until Update below.
                foreach (ApplicationSettingControl settingControl in m_registeredControls)
                {
                    settingControl.Update();
                }
                ULS.Medium(ULS.LogCategory.General, "All settings were updated successfully in memory");

                // A single commit persists all the settings changed above together.
                Update();
                ULS.Medium(ULS.LogCategory.General, "Settings changes were successfully commited to DB");

                // Update site features states.
                ULS.Medium(ULS.LogCategory.General, "Updating site features states.");
                ((SiteFeatureTreeControl)m_enabledOnSitesTree).UpdateFeaturesValues();

                Microsoft.SharePoint.Utilities.SPUtility.Redirect(
                    "/_admin/ServiceApplications.aspx",
                    Microsoft.SharePoint.Utilities.SPRedirectFlags.Static | Microsoft.SharePoint.Utilities.SPRedirectFlags.RelativeToLocalizedLayoutsPage,
                    Context);
            }
            catch (Exception ex)
            {
                // The exception type only decides how it is logged: concurrency at medium,
                // database at high, ThreadAbortException (raised when the redirect ends the
                // response) not at all, anything else as an error. Every exception is rethrown
                // unchanged.
                if (ex is SPUpdatedConcurrencyException)
                {
                    ULS.Medium(ULS.LogCategory.General, string.Format("Failed to update settings due to a concurrency exception. Exception: {0}", ex));
                }
                else if (ex is SPDatabaseException)
                {
                    ULS.High(ULS.LogCategory.General, string.Format("Failed to update settings due to a database exception. Exception: {0}", ex));
                }
                else if (!(ex is ThreadAbortException))
                {
                    ULS.Error(ULS.LogCategory.General, string.Format("Unexpected exception was caught while processing update request. Exception: {0}.", ex));
                }
                throw;
            }
        }

        /// <summary>
        /// Needs both a valid form digest and a postback, so a GET request fails even when it
        /// carries a valid digest.
        /// </summary>
        internal void ValidateCanary()
        {
            if (!Microsoft.SharePoint.Utilities.SPUtility.ValidateFormDigest() || !IsPostBack)
            {
                throw new SecurityException();
            }
        }

        private void Update()
        {
            LocalApplication.Update();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Lazily caches the static lookup. On failure it logs, transfers to the error page with
        /// the exception message and returns null, which callers must allow for.
        /// </summary>
        private ThumbnailServiceApplication LocalApplication
        {
            get
            {
                try
                {
                    return m_application ?? (m_application = ThumbnailServiceApplication);
                }
                catch (Exception e)
                {
                    ULS.Medium(ULS.LogCategory.General, "Failed to obtain application.");
                    Microsoft.SharePoint.Utilities.SPUtility.TransferToErrorPage(e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Not cached: each access parses the query string again and looks the application up
        /// again. An unknown id is logged and turned into InvalidOperationException.
        /// </summary>
        internal static ThumbnailServiceApplication ThumbnailServiceApplication
        {
            get
            {
                ThumbnailServiceApplication application = global::ThumbnailServiceApplication.ThumbnailServiceApplication.GetApplicationById(QueryStringApplicationId);
                if (application == null)
                {
                    ULS.Medium(ULS.LogCategory.General, string.Format("Invalid application id, the application wasn't found. id={0}", QueryStringApplicationId));
                    throw new InvalidOperationException(string.Format("Thumbnail application with ID:{0} was not found.", QueryStringApplicationId));
                }
                return application;
            }
        }

        /// <summary>
        /// The Guid constructor throws ArgumentNullException, an ArgumentException, when "Id" is
        /// absent, and FormatException when it is malformed, as with "Id=abc". Both become
        /// InvalidOperationException, and any other exception passes through.
        /// </summary>
        internal static Guid QueryStringApplicationId
        {
            get
            {
                Guid guid;
                string id = HttpContext.Current.Request.QueryString.Get("Id");
                try
                {
                    guid = new Guid(id);
                }
                catch (Exception e)
                {
                    if (!(e is ArgumentException) && !(e is FormatException))
                    {
                        throw;
                    }
                    ULS.Medium(ULS.LogCategory.General, string.Format("Invalid or missing application id. id={0}", id));
                    throw new InvalidOperationException(string.Format("Invalid or missing application id. id={0}", id));
                }
                return guid;
            }
        }

        public override string PageToRedirectOnCancel
        {
            // Cancel returns to the same list page that a successful update redirects to.
            get { return "/_admin/ServiceApplications.aspx"; }
        }

        internal static string UserName
        {
            get { return SPControl.GetContextWeb(HttpContext.Current).CurrentUser.LoginName; }
        }

        /// <summary>
        /// Takes the id from the current request, so it works only while a page request with a
        /// valid "Id" is being handled.
        /// </summary>
        internal static string UrlWithApplicationId(string page)
        {
            return UrlWithApplicationId(page, ThumbnailServiceApplication.Id);
        }

        internal static string UrlWithApplicationId(string page, Guid applicationId)
        {
            return UrlWithApplicationId(page, applicationId, false);
        }

        internal static string UrlWithApplicationId(string page, Guid applicationId, bool appendAdminSitePrefix)
        {
            // The "N" format writes 32 hex digits with no hyphens, which the Guid constructor in
            // QueryStringApplicationId accepts again. For example, "Manage.aspx" with the prefix
            // flag becomes "/_admin/Manage.aspx?Id=" followed by those digits.
            string url = string.Format(CultureInfo.InvariantCulture, "{0}?{1}={2}", page, "Id", applicationId.ToString("N"));
            if (appendAdminSitePrefix)
            {
                url = string.Format(CultureInfo.InvariantCulture, "/_admin/{0}", url);
            }
            return url;
        }
        #endregion
    }
}
