<%@ Page Language="C#" Inherits="WebDKS.DocEodLoad" AutoEventWireup="true" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Загрузка отчета из файла</title></head>
<body>
<form id="Save" runat="server" enctype="multipart/form-data">
Файл: <input type="file" id="UploadedFile" runat="server" />
<asp:Button id="btnAnalyze" runat="server" Text="Анализ" />
<asp:Button id="btnHihAnalyze" runat="server" Text="Анализ" OnClick="btnHihAnalyze_Click" /><br />
<asp:Label id="lblCodePage" runat="server" Text="Кодировка: " Visible="false" />
<asp:DropDownList id="ddlCodePage" runat="server" AutoPostBack="true" Visible="false" OnSelectedIndexChanged="ddlCodePage_SelectedIndexChanged" />
<asp:CheckBox id="exTotal" runat="server" Text="Рассчитать итоги" />
<asp:Button id="btnSave" runat="server" Text="Загрузить" />
<asp:Button id="btnHihSave" runat="server" Text="Загрузить" OnClick="btnHihSave_Click" /><br />
<asp:Label id="lbInfo" runat="server" />
<igtbl:UltraWebGrid id="uwgTables" runat="server" OnClick="uwgTables_Click" />
<igtbl:UltraWebGrid id="uwgColumns" runat="server" />
</form>
<script type="text/javascript">
function DocEodLoad_DoAnalyze() { document.getElementById('btnHihAnalyze').click(); }
function DocEodLoad_DoDownLoad() { document.getElementById('btnHihSave').click(); }
// Колонки активной строки uwgTables (AfterRowActivateHandler): строки uwgColumns той же LINK_TABLE
function ShowTableColumns(gridName, rowId) {
    var link = document.getElementById(rowId).getAttribute('data-link_table'), rows = document.querySelectorAll('#uwgColumns_main tr[data-link_table]');
    for (var i = 0; i < rows.length; i++) rows[i].style.display = rows[i].getAttribute('data-link_table') == link ? '' : 'none';
}
var tables = document.getElementById('uwgTables_main');
if (tables) tables.onclick = function (e) {
    var tr = e.target.closest('tr[data-link_table]');
    if (tr && e.target.tagName != 'INPUT') ShowTableColumns('uwgTables', tr.id);
};
</script>
</body>
</html>
