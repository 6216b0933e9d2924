<%@ Application Codebehind="Global.asax.cs" Inherits="Mailias.UI.Web.MvcApplication" Language="C#" %>
