<%@ Page Language="C#" %>
<html><head><title>Team Site</title></head>
<body><h1><%= Microsoft.SharePoint.SPContext.Current != null ? Microsoft.SharePoint.SPContext.Current.Web.Title : "Central Administration" %></h1></body></html>
