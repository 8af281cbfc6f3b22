<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- The host's home page of a site: its title and lists. --%>
<script runat="server">
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var context = SPContext.Current;
        heading.InnerText = context != null ? context.Web.Title : "Central Administration";
        if (context != null)
            foreach (SPList list in context.Web.Lists)
                lists.Controls.Add(new LiteralControl(string.Format("<div class=\"list\">{0} ({1} items)</div>", HttpUtility.HtmlEncode(list.Title), list.ItemCount)));
    }
</script>
<html>
<head runat="server"><title>Home</title></head>
<body>
  <form runat="server">
    <h1 id="heading" runat="server"></h1>
    <asp:PlaceHolder ID="lists" runat="server" />
  </form>
</body>
</html>
