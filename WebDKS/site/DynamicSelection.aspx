<%@ Page Language="C#" Inherits="WebDKS.DynamicSelection" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtbar" Namespace="Infragistics.WebUI.UltraWebToolbar" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igmisc" Namespace="Infragistics.WebUI.Misc" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtxt" Namespace="Infragistics.WebUI.WebDataInput" Assembly="Infragistics.WebUI.WebDataInput.v11.1" %>
<html>
<head><title>Динамическая выборка</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="Label3" runat="server" Text="Наименование" /> <igtxt:WebTextEdit id="tbName" runat="server" />
<asp:Label id="Label4" runat="server" Text="Комментарий" /> <igtxt:WebTextEdit id="tbComment" runat="server" /><br />
<asp:Label id="Label5" runat="server" Text="Период" /> <asp:DropDownList id="ddlPeriodType" runat="server" AutoPostBack="true" />
<asp:Label id="Label6" runat="server" Text="с" /> <igtxt:WebNumericEdit id="wneBeginYear" runat="server" /> <asp:DropDownList id="ddlBeginMonth" runat="server" />
<asp:Label id="Label7" runat="server" Text="по" /> <igtxt:WebNumericEdit id="wneEndYear" runat="server" /> <asp:DropDownList id="ddlEndMonth" runat="server" />
<igtbar:UltraWebToolbar id="UltraWebToolbar1" runat="server"><Items>
<igtbar:TBarButton Key="button0" Text="Ввод" /><igtbar:TBarButton Key="button1" Text="Введены" /><igtbar:TBarButton Key="button2" Text="Выверены" />
<igtbar:TBarButton Key="button3" Text="Сверены" /><igtbar:TBarButton Key="button4" Text="Утверждены" /><igtbar:TBarButton Key="button5" Text="Корректируются" />
<igtbar:TBarButton Key="button6" Text="Корр. сложно" /><igtbar:TBarButton Key="button7" Text="Ожидает выверки" />
</Items></igtbar:UltraWebToolbar>
<igtxt:WebImageButton id="btAdvanced" runat="server" Text="Настройки" />
<igtxt:WebImageButton id="btRefreshTree" runat="server" Text="Обновить" OnClick="btRefreshTree_Click" />
<asp:Panel id="Panel1" runat="server"><ignav:UltraWebTree id="uwTree" runat="server" /></asp:Panel>
<asp:Button id="btToRows" runat="server" Text="В строки" /><asp:Button id="btToCols" runat="server" Text="В столбцы" />
<asp:Label id="Label8" runat="server" Text="Признаки" />
<igmisc:WebAsyncRefreshPanel id="warpAP" runat="server"><igtbl:UltraWebGrid id="uwgAP" runat="server" /></igmisc:WebAsyncRefreshPanel>
<igmisc:WebAsyncRefreshPanel id="warpAPRows" runat="server">
<asp:Label id="Label1" runat="server" Text="Строки" />
<asp:Button id="btRowsToCols" runat="server" Text="В столбцы" /><asp:ImageButton id="btRowsDelete" runat="server" AlternateText="Убрать" />
<asp:ImageButton id="btRowsFilter" runat="server" AlternateText="Фильтр" /><asp:ImageButton id="btRowsFilterOff" runat="server" AlternateText="Снять фильтр" />
<asp:ImageButton id="btRowUp" runat="server" AlternateText="Вверх" /><asp:ImageButton id="btRowDown" runat="server" AlternateText="Вниз" />
<igtbl:UltraWebGrid id="uwgAPRows" runat="server" />
<asp:CheckBox id="cbRowSum" runat="server" Text="Итог" /><asp:CheckBox id="cbRowAdd" runat="server" Text="Доп" />
<asp:Label id="Label2" runat="server" Text="Столбцы" />
<asp:Button id="btColsToRows" runat="server" Text="В строки" /><asp:ImageButton id="btColsDelete" runat="server" AlternateText="Убрать" />
<asp:ImageButton id="btColsFilter" runat="server" AlternateText="Фильтр" /><asp:ImageButton id="btColsFilterOff" runat="server" AlternateText="Снять фильтр" />
<asp:ImageButton id="btColUp" runat="server" AlternateText="Вверх" /><asp:ImageButton id="btColDown" runat="server" AlternateText="Вниз" />
<igtbl:UltraWebGrid id="uwgAPCols" runat="server" />
<asp:CheckBox id="cbColSum" runat="server" Text="Итог" /><asp:CheckBox id="cbColAdd" runat="server" Text="Доп" />
</igmisc:WebAsyncRefreshPanel>
<asp:Button id="btExec" runat="server" Text="Выполнить" /><asp:Button id="btSave" runat="server" Text="Сохранить" /><asp:Button id="btExit" runat="server" Text="Выход" />
</form>
<pre id="message"></pre>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
var Sel = WebDKS.DynamicSelection, periodTypes = [1, 2, 4, 8];
function show(res) { byId('message').innerText = res.error ? res.error.Message : res.value; return res.error ? null : res.value; }
function rows(grid) { var t = byId(grid + '_main'); return t ? Array.prototype.slice.call(t.rows, 1) : []; }
function date(year) { return '01.01.' + byId(year).value + ' 0:00:00'; }
// отмеченные колонки дерева: "форма,таблица,колонка,тип|..."
function Links() {
    var s = '', b = byId('uwTree').getElementsByTagName('input');
    for (var i = 0; i < b.length; i++) if (b[i].checked) {
        var li = b[i].parentNode, p = li.getAttribute('data-path').split(',');
        if (p[3] != '') s += p[1] + ',' + p[2] + ',' + p[3] + ',' + li.getAttribute('data-tag').split('|')[0] + '|';
    }
    return s;
}
// признаки строк (0) и столбцов (1): "'код',тип,строка/столбец,порядок,итог,доп,видимость:условие@"
function Ap() {
    var s = '', grids = ['uwgAPRows', 'uwgAPCols'];
    for (var g = 0; g < 2; g++) { var r = rows(grids[g]); for (var i = 0; i < r.length; i++) {
        var b = r[i].getElementsByTagName('input');
        s += "'" + r[i].getAttribute('data-code') + "'," + r[i].getAttribute('data-type') + ',' + g + ',' + i + ',' + (b[1] && b[1].checked ? 1 : 0)
            + ',0,' + (b[0] && b[0].checked ? 1 : 0) + ':' + r[i].cells[r[i].cells.length - 1].innerText + '@';
    } }
    return s;
}
function Args() {
    var pt = periodTypes[byId('ddlPeriodType').selectedIndex], mask = 0, bt = byId('UltraWebToolbar1').getElementsByTagName('input');
    for (var i = 0; i < bt.length; i++) if (bt[i].checked) mask += 1 << i;
    return [byId('tbName').value, byId('tbComment').value, pt, byId('ddlBeginMonth').selectedIndex + 1, date('wneBeginYear'),
        byId('ddlEndMonth').selectedIndex + 1, date('wneEndYear'), pt, pt, mask || 255, Links()];
}
function DoUpdate() { var a = Args(); show(Sel.UpdateSelection(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10])); }
function DoSave() { var a = Args(); show(Sel.SaveSelection(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], Ap())); }
function DoPrint() {
    var a = Args(), url = show(Sel.PrintSelection(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], Ap()));
    if (url && url != 'ERR' && url != 'NODATA') window.open(url);
}
function btAdvanced_Click() {
    var s = prompt('Настройки (флаги|значение)', show(Sel.LoadAdvancedSettings()));
    if (s != null) show(Sel.SaveAdvancedSettings(s));
}
function moveRow(from, to) { var r = rows(from), t = byId(to + '_main'); if (r.length && t) t.tBodies[0].appendChild(r[0]); }
function ExchangeRowsInGrid(grid, dir) { var r = rows(grid); if (r.length > 1) r[0].parentNode.insertBefore(r[dir == 'up' ? 1 : 0], r[dir == 'up' ? 0 : 1]); }
// фильтр признака: окно FilterList (отправкой формы), снятие - ClearFilter
function filter(grid) {
    var r = rows(grid); if (!r.length) return;
    var a = Args(), f = document.createElement('form'), v = { code: r[0].getAttribute('data-code'), type: r[0].getAttribute('data-type'), links: a[10],
        period_type: a[2], start_period_date: a[4], start_period_number: a[3], end_period_date: a[6], end_period_number: a[5], status: a[9] };
    f.method = 'post'; f.action = 'FilterList.aspx'; f.target = '_blank';
    for (var k in v) { var h = document.createElement('input'); h.type = 'hidden'; h.name = k; h.value = v[k]; f.appendChild(h); }
    document.body.appendChild(f); f.submit();
}
function clearFilterById(grid) { var r = rows(grid); if (r.length) show(Sel.ClearFilter(r[0].getAttribute('data-code'))); }
function ShowAllConditions() { }
</script>
</body>
</html>
