<%@ Application Codebehind="Global.asax.cs" Inherits="D9App.MvcApplication" Language="C#" %>
