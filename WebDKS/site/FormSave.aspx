<%@ Page Language="C#" Inherits="WebDKS.FormSave" AutoEventWireup="true" %>
<html>
<head><meta charset="utf-8" /><title>Свод-WEB: сохранение</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbStatus" runat="server" /><br />
<asp:PlaceHolder id="PlaceHolder1" runat="server" />
<asp:DataGrid id="uwgSaveOutput" runat="server" />
<asp:DataGrid id="uwgCheckOutput" runat="server" Visible="false" />
<asp:Button id="btOk" runat="server" Text="OK" Enabled="false" />
<asp:Button id="btBack" runat="server" Text="Назад" Visible="false" />
<asp:Button id="btClose" runat="server" Text="Закрыть" />
</form>
<script type="text/javascript">
// сохранение для расчета итогов (fi=1): документ сохранен - итоги по нему (EditTree.ComputeTotal)
function byId(id) { return document.getElementById(id); }
if (byId('isModeForItog') && byId('iExcess').value == '0') {
    var r = WebDKS.EditTree.ComputeTotal('', byId('linkForItog').value);
    byId('lbStatus').innerText = r.error ? r.error.Message : r.value == 'OK' ? 'Документ сохранен, итоги рассчитаны.' : 'Ошибка расчета итогов: ' + r.value;
}
</script>
</body>
</html>
