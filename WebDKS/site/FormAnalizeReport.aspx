<%@ Page Language="C#" Inherits="PelvaVo.FormAnalizeReport" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Анализ строки сводного отчета</title></head>
<body>
<form id="Form1" runat="server">
Таблица: <asp:DropDownList id="dlTables" runat="server" />
Строка: <asp:DropDownList id="dlRows" runat="server" />
<asp:Label id="lbKbk" runat="server" Text="КБК:" Visible="false" /> <asp:DropDownList id="dlKbk" runat="server" Visible="false" />
<asp:ImageButton id="btToExcel" runat="server" AlternateText="В Excel" /> <asp:ImageButton id="btClose" runat="server" AlternateText="Закрыть" />
<igtbl:UltraWebGrid id="uwg" runat="server" />
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
// Строки таблицы из hrd: блоки "<таблица>#<код1>|<код2>|...|" через "@"
function RA_Rows(table) {
    var blocks = byId('hrd').value.split('@');
    for (var i = 0; i < blocks.length; i++)
        if (blocks[i].split('#')[0] == table) return blocks[i].split('#')[1].split('|').slice(0, -1);
    return [];
}
function RA_Go(table, row) {
    var kbk = byId('dlKbk') ? '&kbk=' + encodeURIComponent(byId('dlKbk').value) : '';
    window.location = 'FormAnalizeReport.aspx?link=' + encodeURIComponent(byId('hlink').value) + '&rn=' + encodeURIComponent(byId('hrn').value)
        + '&tb=' + encodeURIComponent(table) + '&rw=' + encodeURIComponent(row) + kbk + '&redirect=1';
}
function RA_TableChange() { var t = byId('dlTables').value, rows = RA_Rows(t); RA_Go(t, rows.length ? rows[0] : ''); }
function RA_RowChange() { RA_Go(byId('dlTables').value, byId('dlRows').value); }
function RA_KbkChange() { RA_RowChange(); }
function OpenExcelFormat() { window.open(byId('urlProtocol').value); }
</script>
</body>
</html>
