<%@ Page Language="C#" Inherits="WebDKS.DocTypeChooser" AutoEventWireup="false" %>
<html>
<head><title>Свод-WEB</title></head>
<body><form id="Form1" runat="server"></form></body>
</html>
