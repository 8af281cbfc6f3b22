<%@ Control Language="C#" Inherits="ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService.SiteFeatureTreeControl" %>
<%@ Register TagPrefix="wssuc" TagName="InputFormControl" Src="~/_controltemplates/InputFormControl.ascx" %>
<%@ Register TagPrefix="hts" Namespace="ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService" Assembly="ThumbnailServiceApplication" %>
<div class="ms-settingrow">
  <wssuc:InputFormControl ID="m_ifcPlaceHolder" runat="server" />
  <label id="m_label" runat="server"><%= HttpUtility.HtmlEncode(LabelText) %></label>
  <div class="ms-descriptiontext"><%= HttpUtility.HtmlEncode(Description) %></div>
  <hts:UrlTreeView ID="m_treeView" runat="server" ShowCheckBoxes="All" ShowExpandCollapse="false" ExpandDepth="-1" />
</div>
