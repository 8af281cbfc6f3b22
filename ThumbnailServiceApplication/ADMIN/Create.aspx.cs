/*
 * Handles the dialog page that creates a new ThumbnailServiceApplication. OnInit attaches
 * OkButtonClick to the dialog master's OK button. After a valid postback, OkButtonClick logs and
 * calls SetupThumbnailServiceApp, which runs inside an SPLongOperation. That method looks up the
 * farm's ThumbnailService, creates the application under the trimmed name from m_serviceAppName
 * with a pool from GetOrCreateApplicationPool, provisions it and then creates its proxy.
 * ValidateUniqueName reads the same trimmed text, so the name it checks is the name that gets
 * created.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace ThumbnailServiceApplication.ADMIN
{
    /// <summary>
    /// Application page for creating a new service application
    /// </summary>
    public class Create : LayoutsPageBase
    {
        /// <summary>
        /// These protected fields are filled by ASP.NET from the page markup's controls with
        /// matching IDs.
        /// </summary>
        protected IisWebServiceApplicationPoolSection m_applicationPoolSelection;
        protected EncodedLiteral m_elPageTitle;
        protected EncodedLiteral m_elPageDescription;
        protected System.Web.UI.UserControl m_ifsService;
        protected System.Web.UI.UserControl m_serviceControl;
        protected InputFormTextBox m_serviceAppName;
        protected InputFormCustomValidator m_nameValidator;
        protected InputFormRequiredFieldValidator m_asAppNameValidator;

        protected System.Web.UI.UserControl m_ifsDefaultProxy;
        protected System.Web.UI.UserControl m_proxyControl;

        protected InputFormCheckBox m_cbDefaultServiceApp;

        protected Microsoft.SharePoint.WebControls.FormDigest FormDigest1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        #region Implementation
        /// <summary>
        /// Set up event handlers
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // The cast assumes the page runs under a DialogMaster master page; any other master
            // makes it throw InvalidCastException.
            base.OnInit(e);
            ((DialogMaster)Page.Master).OkButton.Click += OkButtonClick;
        }

        /// <summary>
        /// Save everything and close the dialog
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void OkButtonClick(object sender, EventArgs e)
        {
            // Stops when any page validator, such as the unique-name check, has failed, so nothing
            // is created and the dialog is not closed.
            if (!IsValid)
            {
                return;
            }

            ULS.Information(ULS.LogCategory.General, string.Format(CultureInfo.InvariantCulture, "Creating new {0} application.", Consts.ServiceTypeName));
            
            SetupThumbnailServiceApp();

            // Reached only when setup did not throw.
            SendResponseForPopUI();
        }


        private void SetupThumbnailServiceApp()
        {
            using (var longOperation = new SPLongOperation(Page))
            {
                // Begin shows the long-operation progress page while the application is created
                // and provisioned.
                longOperation.Begin();
                try
                {
                    var service = SPFarm.Local.Services.GetValue<ThumbnailService>();
                    var application = ThumbnailServiceApplication.Create(
                        m_serviceAppName.Text.Trim(),
                        service,
                        ThumbnailServiceApplication.GetOrCreateApplicationPool(),
                        false);
                    // Provisioning comes after Create and before the proxy, which is built from
                    // the provisioned application.
                    application.Provision();
                    ThumbnailServiceApplicationProxy.Create(application,
                        m_cbDefaultServiceApp.Checked);
                }
                catch (Exception ex)
                {
                    ULS.Error(ULS.LogCategory.General, ex);
                    // The error is logged first, then rethrown as an SPException that keeps the
                    // original as its inner exception.
                    throw new SPException(string.Format(CultureInfo.InvariantCulture, "Error while creating {0} application.", Consts.ServiceTypeName), ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Check that the service application name is unique
        /// </summary>
        protected void ValidateUniqueName(object sender, ServerValidateEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (SPFarm.Local == null)
            {
                throw new InvalidOperationException("Current farm is null.");
            }

            // Trimming matches SetupThumbnailServiceApp, so "Thumbs" and " Thumbs " count as the
            // same name.
            var name = m_serviceAppName.Text.Trim();
            var ownerApplication = ThumbnailServiceApplication.GetApplicationByName(name);
            e.IsValid = ownerApplication == null;
            // The message is set on every call but is shown only when IsValid is false, for
            // example "Thumbs" when that application already exists.
            m_nameValidator.ErrorMessage = string.Format(CultureInfo.CurrentCulture, EmbeddedResources.HarepointThumbnailServiceResources.Create_NameNotUnique, name);
        }
    }
}
