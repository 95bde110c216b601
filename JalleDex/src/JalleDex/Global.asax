<%@ Application Codebehind="Global.asax.cs" Inherits="JalleDex.WebApiApplication" Language="C#" %>
