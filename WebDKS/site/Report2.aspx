<%@ Page Language="C#" Inherits="WebDKS.Report2" %>
<html><body><form id="Form1" runat="server"></form></body></html>
