<%@ Page Language="C#" Inherits="WebDKS.FormExcelClient" %>
