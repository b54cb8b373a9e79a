<%@ Page Language="C#" Inherits="WebDKS.success" AutoEventWireup="false" %>
<html>
<head><title>Свод-WEB</title></head>
<body>
<form id="form1" runat="server">
Операция выполнена успешно.
<asp:Button id="btClose" runat="server" Text="Закрыть" />
</form>
</body>
</html>
