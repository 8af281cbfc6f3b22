<%@ Control Language="C#" %>
<%-- The host's form section header: its title and description. --%>
<script runat="server">
    public string Title { get; set; }
    public string Description { get; set; }
</script>
<h3 class="ms-standardheader"><%= HttpUtility.HtmlEncode(Title) %></h3>
<div class="ms-descriptiontext"><%= HttpUtility.HtmlEncode(Description) %></div>
