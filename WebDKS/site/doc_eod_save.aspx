<%@ Page Language="C#" Inherits="WebDKS.doc_eod_save" %>
<html>
<head><title>Свод-WEB: электронные документы</title></head>
<body onload="Execute()">
<form id="Form1" name="Form1" runat="server">
<asp:Label id="lbObj" runat="server" />
<asp:Label id="lbInfo" runat="server" /><br />
<asp:HyperLink id="hlDownLoad" runat="server" />
<div id="progressBarx" style="visibility: hidden"><div id="progressBar"></div></div>
</form>
</body>
</html>
