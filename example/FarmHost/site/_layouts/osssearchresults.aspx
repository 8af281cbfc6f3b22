<%@ Page Language="C#" %>
<%@ Register TagPrefix="cyr" Namespace="CyriRel.WebParts.ZENTETRASearch" Assembly="CyriRel" %>
<%-- The host's search results page: its results web part is the solution's ZENTETRASearch. --%>
<html>
<head runat="server"><title>Search results</title></head>
<body>
  <form runat="server">
    <h1>Search results</h1>
    <cyr:ZENTETRASearch ID="results" runat="server" />
  </form>
</body>
</html>
