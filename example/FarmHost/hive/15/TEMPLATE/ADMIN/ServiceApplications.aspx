<%@ Page Language="C#" MasterPageFile="~/_admin/admin.master" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- The host's list of service applications, with their manage and create links. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Service Applications</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">Service Applications</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<ul>
<% foreach (SPService service in SPFarm.Local.Services) {
     var link = service.GetCreateApplicationLink(null);
     if (link != null) { %><li><a href="<%= link.Url %>">New <%= HttpUtility.HtmlEncode(service.GetType().Name) %> application</a></li><% }
     foreach (SPServiceApplication application in service.Applications) { %>
  <li class="serviceapplication"><%= HttpUtility.HtmlEncode(application.Name) %> (<%= application.Status %>)
    <% if (application.ManageLink != null) { %><a href="<%= application.ManageLink.Url %>">Manage</a><% } %></li>
<% } } %>
</ul>
</asp:Content>
