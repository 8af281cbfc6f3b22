<%@ Control Language="C#" Inherits="ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService.ApplicationSettingControl" %>
<%@ Register TagPrefix="wssawc" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<div class="ms-settingrow">
  <wssuc:InputFormControl ID="m_inputFormControl" runat="server" />
  <label id="m_label" runat="server"><%= HttpUtility.HtmlEncode(LabelText) %></label>
  <div class="ms-descriptiontext"><%= HttpUtility.HtmlEncode(string.Format(Description ?? string.Empty, ExampleText)) %></div>
  <asp:PlaceHolder ID="m_placeholderControl" runat="server" />
  <wssawc:InputFormCustomValidator ID="m_customValidator" runat="server" />
  <asp:PlaceHolder ID="m_placeholderValidator" runat="server" />
  <asp:PlaceHolder ID="m_placeholderAdditionalControls" runat="server" />
</div>
