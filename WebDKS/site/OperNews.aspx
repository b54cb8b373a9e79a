<%@ Page Language="C#" Inherits="OperNews" %>
<html>
<head><title>Свод-WEB: оперативная новость</title></head>
<body>
<form id="form1" runat="server">
<asp:Label id="lbAuthor" runat="server" />
<asp:Label id="lbDate" runat="server" />
<asp:Literal id="lBody" runat="server" />
</form>
</body>
</html>
