<%@ Page Language="C#" Inherits="WebDKS.FormExcelClientRecive" %>
