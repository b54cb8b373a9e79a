<%@ Page Language="C#" Inherits="WebDKS.Error" %>
<html>
<head><title>Свод-WEB: ошибка</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbError" runat="server" Text="Произошла ошибка" /><br />
<asp:DataGrid id="dg" runat="server" AutoGenerateColumns="true" /><br />
<asp:Button id="btBack" runat="server" Text="Назад" />
<asp:Button id="btClose" runat="server" Text="Закрыть" />
</form>
</body>
</html>
