<%@ Application Codebehind="Global.asax.cs" Inherits="SafetokenEnrolmentAPI.WebApiApplication" Language="C#" %>
