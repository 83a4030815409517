<%@ Application Language="C#" Inherits="LANDETRO.Directory.UI.MvcApplication" %>
