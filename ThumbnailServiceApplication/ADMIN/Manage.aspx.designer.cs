namespace ThumbnailServiceApplication.ADMIN
{
    public partial class Manage
    {
        protected global::Microsoft.SharePoint.WebControls.SPPageStatusSetter m_pageStatus;

        protected global::System.Web.UI.WebControls.Label LabelMessage;

        protected global::System.Web.UI.WebControls.Label LabelErrorMessage;

        protected global::System.Web.UI.WebControls.ValidationSummary ValSummary;

        protected global::System.Web.UI.UserControl InputFormSection1;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral1;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral2;

        protected global::System.Web.UI.UserControl m_thumbnailFormat;

        protected global::System.Web.UI.UserControl m_thumbWidth;

        protected global::System.Web.UI.UserControl m_thumbHeight;

        protected global::System.Web.UI.UserControl m_keepAspectRatio;

        protected global::System.Web.UI.UserControl m_pagesString;

        protected global::System.Web.UI.UserControl InputFormSection5;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral5;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral6;

        protected global::System.Web.UI.UserControl m_pdfExtensionsString;

        protected global::System.Web.UI.UserControl m_ooTextExtensionsString;

        protected global::System.Web.UI.UserControl m_ooSpreadsheetExtensionsString;

        protected global::System.Web.UI.UserControl m_imageExtensionsString;

        protected global::System.Web.UI.UserControl m_htmlExtensionsString;

        protected global::System.Web.UI.UserControl m_rfc822ExtensionsString;

        protected global::System.Web.UI.UserControl m_simpleTextExtensionsString;

        protected global::System.Web.UI.UserControl InputFormSection2;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral3;

        protected global::Microsoft.SharePoint.WebControls.EncodedLiteral EncodedLiteral4;

        protected global::System.Web.UI.UserControl m_licenseInfo;

        protected global::System.Web.UI.UserControl m_enabledOnSitesTree;

        protected global::System.Web.UI.UserControl ButtonSection2;

        protected global::System.Web.UI.WebControls.Button m_updateButton;

        protected global::Microsoft.SharePoint.WebControls.FormDigest FormDigest1;
    }
}
