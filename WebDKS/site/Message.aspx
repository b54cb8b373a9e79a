<%@ Page Language="C#" Inherits="WebDKS.Message" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Свод-WEB: протокол</title></head>
<body>
<form id="Form1" runat="server">
<asp:Button id="btToExcel" runat="server" Text="В Excel" />
<asp:Button id="btClose" runat="server" Text="Закрыть" />
<igtbl:UltraWebGrid id="uwg" runat="server" />
<asp:Literal id="Literal1" runat="server" />
</form>
<script type="text/javascript">
function OpenExcelFormat() {
    var url = document.getElementById('urlProtocol');
    if (url) window.open(url.value);
}
</script>
</body>
</html>
