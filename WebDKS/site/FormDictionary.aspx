<%@ Page Language="C#" Inherits="WebDKS.FormDictionary" %>
<%@ Import Namespace="System.Linq" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtxt" Namespace="Infragistics.WebUI.WebDataInput" Assembly="Infragistics.WebUI.WebDataInput.v11.1" %>
<html>
<head><title>Справочник</title></head>
<body>
<form id="dictForm" runat="server">
<asp:ImageButton id="btGoBegin" runat="server" AlternateText="|&lt;" />
<asp:ImageButton id="btGoBack" runat="server" AlternateText="&lt;" />
<asp:TextBox id="goPage" runat="server" Columns="3" />
<asp:ImageButton id="btGoNext" runat="server" AlternateText="&gt;" />
<asp:ImageButton id="btGoEnd" runat="server" AlternateText="&gt;|" />
<asp:Label id="pagesInfo" runat="server" />
<asp:Label id="currentPage" runat="server" /><asp:Label id="countPages" runat="server" />
<asp:ImageButton id="btFilter" runat="server" AlternateText="Фильтр" />
<asp:Label id="cptFilter" runat="server" />
<asp:ImageButton id="btSave" runat="server" AlternateText="Сохранить" />
<asp:ImageButton id="btGalka" runat="server" AlternateText="Инверсия" />
<asp:ImageButton id="btUnMark" runat="server" AlternateText="Снять" />
<ignav:UltraWebMenu id="mGalka" runat="server"><Items><ignav:Item Text="Отметить" /></Items></ignav:UltraWebMenu>
<igtbl:UltraWebGrid id="uwg" runat="server" />
<igtxt:WebImageButton id="ibReturn" runat="server" Text="Выбрать" />
</form>
<pre id="message"></pre>
<script type="text/javascript">
// колонки грида (для настроек)
var columnKeys = [<%= string.Join(",", uwg.Columns.Cast<Infragistics.WebUI.UltraWebGrid.UltraGridColumn>().Where(c => !c.Hidden).Select(c => "'" + c.Key + "'")) %>];
var pageSize = <%= WebDKS.UserID.DocsInDictionary() %>, current = -1;
function byId(id) { return document.getElementById(id); }
function field(name) { return document.forms[0].elements[name].value; }
function show(res) { byId('message').innerText = res.error ? res.error.Message : JSON.stringify(res.value); return !res.error; }
function Dictionary_GotoPage(mode) {
    var page = Math.floor(parseInt(field('uwg').split('-')[0]) / pageSize) + 1, count = parseInt(byId('countPages').innerText);
    page = mode == 1 ? page + 1 : mode == 2 ? page - 1 : mode == 3 ? 1 : mode == 4 ? count : parseInt(byId('goPage').value);
    if (page >= 1 && page <= count) __doPostBack('uwg', 'Page:' + page);
}
function Dictionary_PageKeyPressed() { if (event.keyCode == 13) { Dictionary_GotoPage(0); return false; } return true; }
function Dictionary_SaveGridSettings() {
    var s = '', th = byId('uwg_main').rows[0].cells;
    for (var i = 0; i < columnKeys.length; i++) s += columnKeys[i] + '#' + th[i].offsetWidth + ';';
    show(WebDKS.FormDictionary.SaveGridSettings(s, field('rn')));
}
// фильтр: колонка#значение;колонка#значение;
function Dictionary_SetFilter() {
    var f = prompt('Фильтр (колонка#значение;)', field('hihFilter'));
    if (f != null && show(WebDKS.FormDictionary.SaveFilter(f, field('rn')))) window.location.reload();
}
function boxes() {
    var r = [], i = 0, tr;
    while ((tr = byId('uwg_r_' + i)) != null) { var b = tr.getElementsByTagName('input'); if (b.length) r[i] = b[0]; i++; }
    return r;
}
function mark(from, to, value) { var b = boxes(); for (var i = from; i <= to && i < b.length; i++) if (b[i]) b[i].checked = value; }
function GridMarkerInverse(grid) { var b = boxes(); for (var i = 0; i < b.length; i++) if (b[i]) b[i].checked = !b[i].checked; }
function GridMarkerCheckAll(grid, value) { mark(0, 1e9, value == 'true'); }
function GridMarkerCheckBeginToCurrent(grid) { mark(0, current, true); }
function GridMarkerCheckCurrentToEnd(grid) { if (current >= 0) mark(current, 1e9, true); }
function GridMarkerCheckNearCurrent(grid) {
    var b = boxes(), a = current, z = current;
    while (a > 0 && !b[a - 1].checked) a--;
    while (z >= 0 && z < b.length - 1 && !b[z + 1].checked) z++;
    if (current >= 0) mark(a, z, true);
}
document.onclick = function(e) { var t = e.target; if (t.type == 'checkbox') { var b = boxes(); current = b.indexOf(t); } };
// выбранные строки: в вызвавшее окно (колонки hihDFL в элементы hihElemInto)
function DoneCheckedRows() {
    var links = ',', b = boxes();
    for (var i = 0; i < b.length; i++) if (b[i] && b[i].checked) links += byId('uwg_r_' + i).getAttribute('data-uniqueid') + ',';
    var res = WebDKS.FormDictionary.GetCheckedRows(links, field('rn'));
    if (!show(res)) return;
    window.returnValue = res.value;
    if (window.opener && window.opener.SetDictionaryValues) { window.opener.SetDictionaryValues(res.value, field('hihDFL'), field('hihElemInto')); window.close(); }
}
</script>
</body>
</html>
