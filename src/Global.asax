<%@ Application Codebehind="Global.asax.cs" Inherits="QuanoVex.MvcApplication" Language="C#" %>
