<%@ Page Language="C#" Inherits="WebDKS.Report1" %>
