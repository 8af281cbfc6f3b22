<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- The host's display form of a list item (PageType=4): a row a field, each with the field's rendering control. --%>
<script runat="server">
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        var list = SPContext.Current.Web.Lists[new Guid(Request.QueryString["ListId"])];
        var item = list.Items.GetItemById(int.Parse(Request.QueryString["ID"]));
        Title = item.Name;
        foreach (SPField field in list.Fields)
        {
            var control = field.FieldRenderingControl;
            control.ListItem = item;
            var holder = new PlaceHolder();
            holder.Controls.Add(control);
            var panel = new Panel { CssClass = "ms-formbody-value" };
            panel.Controls.Add(holder);
            var value = new HtmlTableCell { };
            value.Controls.Add(panel);
            var row = new HtmlTableRow { ID = "row_" + field.InternalName };
            row.Cells.Add(new HtmlTableCell { InnerText = field.Title });
            row.Cells.Add(value);
            fields.Rows.Add(row);
        }
    }
</script>
<html>
<head runat="server"><title>Display</title></head>
<body>
  <form runat="server">
    <table id="fields" runat="server" class="ms-formtable"></table>
  </form>
</body>
</html>
