<%@ Application ClassName="DKSApplication" Inherits="ASP.global_asax" Language="C#" %>
