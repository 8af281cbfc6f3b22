<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- The host's view page of a document library (its Forms/AllItems.aspx): the first view's columns. --%>
<script runat="server">
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var web = SPContext.Current.Web;
        string folder = Uri.UnescapeDataString(Request.Url.AbsolutePath).Substring(web.ServerRelativeUrl.TrimEnd('/').Length + 1).Split('/')[0];
        var list = web.Lists.First(l => l.RootFolder.Name == folder);
        var view = list.Views[0];
        heading.InnerText = list.Title;
        var html = new System.Text.StringBuilder("<tr>");
        foreach (string field in view.ViewFields)
            html.AppendFormat("<th>{0}</th>", HttpUtility.HtmlEncode(field));
        html.Append("</tr>");
        foreach (SPListItem item in list.Items)
        {
            html.Append("<tr>");
            foreach (string field in view.ViewFields)
                html.AppendFormat("<td>{0}</td>", HttpUtility.HtmlEncode(Convert.ToString(field == "LinkFilename" ? item.Name : item[field])));
            html.Append("</tr>");
        }
        rows.Text = html.ToString();
    }
</script>
<html>
<head runat="server"><title>All Documents</title></head>
<body>
  <form runat="server">
    <h1 id="heading" runat="server"></h1>
    <table class="ms-listviewtable"><asp:Literal ID="rows" runat="server" /></table>
  </form>
</body>
</html>
