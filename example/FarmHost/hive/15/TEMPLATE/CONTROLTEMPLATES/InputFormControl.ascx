<%@ Control Language="C#" %>
<%-- The host's form control row label. --%>
<script runat="server">
    public string LabelText { get; set; }
</script>
<div class="ms-authoringcontrols"><%= HttpUtility.HtmlEncode(LabelText) %></div>
