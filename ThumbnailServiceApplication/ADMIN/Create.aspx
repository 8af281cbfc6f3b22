<%@ Page Language="C#" Inherits="ThumbnailServiceApplication.ADMIN.Create" MasterPageFile="~/_layouts/15/dialog.master" %>
<%@ Register TagPrefix="wssawc" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormSection" Src="~/_controltemplates/InputFormSection.ascx" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
  <wssawc:EncodedLiteral ID="m_elPageTitle" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Create_PageTitle%>" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
  <asp:Literal runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Create_PageTitle%>" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <p><wssawc:EncodedLiteral ID="m_elPageDescription" runat="server" Text="<%$Resources:HarepointThumbnailServiceResources, Create_PageDescription%>" /></p>
  <wssuc:InputFormSection ID="m_ifsService" runat="server" Title="<%$Resources:HarepointThumbnailServiceResources, Create_Name%>" Description="<%$Resources:HarepointThumbnailServiceResources, Create_NameDesc%>" />
  <wssuc:InputFormControl ID="m_serviceControl" runat="server" LabelText="<%$Resources:HarepointThumbnailServiceResources, Create_Name%>" />
  <wssawc:InputFormTextBox ID="m_serviceAppName" runat="server" CssClass="ms-input" Columns="35" MaxLength="256" />
  <wssawc:InputFormRequiredFieldValidator ID="m_asAppNameValidator" runat="server" ControlToValidate="m_serviceAppName" Display="Dynamic" ErrorMessage="<%$Resources:HarepointThumbnailServiceResources, Create_NameIsEmpty%>" />
  <wssawc:InputFormCustomValidator ID="m_nameValidator" runat="server" ControlToValidate="m_serviceAppName" Display="Dynamic" OnServerValidate="ValidateUniqueName" />
  <wssawc:IisWebServiceApplicationPoolSection ID="m_applicationPoolSelection" runat="server" />
  <wssuc:InputFormSection ID="m_ifsDefaultProxy" runat="server" Title="<%$Resources:HarepointThumbnailServiceResources, Create_DefaultProxy%>" Description="<%$Resources:HarepointThumbnailServiceResources, Create_DefaultProxyDesc%>" />
  <wssuc:InputFormControl ID="m_proxyControl" runat="server" />
  <wssawc:InputFormCheckBox ID="m_cbDefaultServiceApp" runat="server" Checked="true" LabelText="<%$Resources:HarepointThumbnailServiceResources, Create_DefaultProxyCb%>" />
  <wssawc:FormDigest ID="FormDigest1" runat="server" />
</asp:Content>
