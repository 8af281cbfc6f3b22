<%@ Control Language="C#" %>
<%-- The host's button row separator. --%>
<hr />
