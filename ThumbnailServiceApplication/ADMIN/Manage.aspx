<%@ Page Language="C#" Inherits="ThumbnailServiceApplication.ADMIN.Manage" MasterPageFile="~/_admin/admin.master" %>
<%@ Register TagPrefix="wssawc" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="ButtonSection" Src="~/_controltemplates/ButtonSection.ascx" %>
<%@ Register TagPrefix="hts" TagName="ApplicationSettingControl" Src="~/_controltemplates/ThumbnailService/ApplicationSettingControl.ascx" %>
<%@ Register TagPrefix="hts" TagName="SiteFeatureTreeControl" Src="~/_controltemplates/ThumbnailService/SiteFeatureTreeControl.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_PageTitle%>" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_PageTitle%>" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><asp:Literal runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_PageDescription%>" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <wssawc:SPPageStatusSetter ID="m_pageStatus" runat="server" />
  <asp:Label ID="LabelMessage" runat="server" EnableViewState="false" />
  <asp:Label ID="LabelErrorMessage" runat="server" EnableViewState="false" ForeColor="Red" />
  <asp:ValidationSummary ID="ValSummary" runat="server" ShowSummary="true" DisplayMode="BulletList" />
  <fieldset>
    <wssuc:InputFormSection ID="InputFormSection1" runat="server" Title="<%$Resources:HarepointThumbnailServiceResources, Manage_ThumbSettings%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_ThumbSettingsDesc%>" />
    <p><wssawc:EncodedLiteral ID="EncodedLiteral1" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_ThumbSettings%>" />: <wssawc:EncodedLiteral ID="EncodedLiteral2" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_ThumbSettingsDesc%>" /></p>
    <hts:ApplicationSettingControl ID="m_thumbnailFormat" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_Format%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_FormatDesc%>" />
    <hts:ApplicationSettingControl ID="m_thumbWidth" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_Width%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_WidthDesc%>" />
    <hts:ApplicationSettingControl ID="m_thumbHeight" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_Height%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_HeightDesc%>" />
    <hts:ApplicationSettingControl ID="m_keepAspectRatio" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_KeepAspectRatio%>"  />
    <hts:ApplicationSettingControl ID="m_pagesString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_Pages%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_PagesDesc%>" ExampleText="<%$Resources:HarepointThumbnailServiceResources, Manage_PagesExample%>" />
  </fieldset>
  <fieldset>
    <wssuc:InputFormSection ID="InputFormSection5" runat="server" Title="<%$Resources:HarepointThumbnailServiceResources, Manage_DocumentExtensions%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_DocumentExtensionsDesc%>" />
    <p><wssawc:EncodedLiteral ID="EncodedLiteral5" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_DocumentExtensions%>" />: <wssawc:EncodedLiteral ID="EncodedLiteral6" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_DocumentExtensionsDesc%>" /></p>
    <hts:ApplicationSettingControl ID="m_pdfExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_PdfFiles%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_ooTextExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_OOTextDocuments%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_ooSpreadsheetExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_OOSpreadsheets%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_imageExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_ImageFiles%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_htmlExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_HtmlFiles%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_rfc822ExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_RFC822Files%>" Required="true" />
    <hts:ApplicationSettingControl ID="m_simpleTextExtensionsString" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_TextFiles%>" Required="true" />
  </fieldset>
  <fieldset>
    <wssuc:InputFormSection ID="InputFormSection2" runat="server" Title="<%$Resources:HarepointThumbnailServiceResources, Manage_ServiceSettings%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_ServiceSettingsDesc%>" />
    <p><wssawc:EncodedLiteral ID="EncodedLiteral3" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_ServiceSettings%>" />: <wssawc:EncodedLiteral ID="EncodedLiteral4" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Manage_ServiceSettingsDesc%>" /></p>
    <hts:ApplicationSettingControl ID="m_licenseInfo" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_LicenseKeys%>" TextMode="MultiLine" Rows="5" />
    <hts:SiteFeatureTreeControl ID="m_enabledOnSitesTree" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Manage_EnableThumbsCreation%>" Description="<%$Resources:HarepointThumbnailServiceResources, Manage_EnableThumbsCreationDesc%>" />
  </fieldset>
  <wssuc:ButtonSection ID="ButtonSection2" runat="server" />
  <asp:Button ID="m_updateButton" runat="server" Text="OK" OnClick="UpdateButtonClick" />
  <wssawc:FormDigest ID="FormDigest1" runat="server" />
</asp:Content>
