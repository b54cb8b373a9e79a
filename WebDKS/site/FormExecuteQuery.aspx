<%@ Page Language="C#" Inherits="WebDKS.FormExecuteQuery" %>
<html>
<head><title>Запрос</title></head>
<body>
<form id="form1" runat="server">
<asp:TextBox id="tbQuery" runat="server" TextMode="MultiLine" Rows="10" Columns="80" /><br />
Проверка: <asp:TextBox id="tbQuestion" runat="server" />
<asp:Button id="btExecute" runat="server" Text="Выполнить" OnClick="btExecute_Click" /><br />
</form>
</body>
</html>
