<%@ Page Language="C#" AutoEventWireup="true" Inherits="WebDKS.ProcessDocumentList" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title><asp:Literal id="pageTitle" runat="server" Text="Список документов" /></title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbDocumentName" runat="server" /> <asp:Label id="lbDate" runat="server" /> <asp:Label id="cptFilter" runat="server" /><br />
<asp:PlaceHolder id="PlaceHolder1" runat="server" /><br />
<asp:ImageButton id="btGoBegin" runat="server" ImageUrl="ks_images/begin.png" />
<asp:ImageButton id="btGoBack" runat="server" ImageUrl="ks_images/prev.png" />
<asp:TextBox id="goPage" runat="server" Columns="3" />
<asp:ImageButton id="btGoNext" runat="server" ImageUrl="ks_images/next.png" />
<asp:ImageButton id="btGoEnd" runat="server" ImageUrl="ks_images/end.png" />
<asp:Label id="pagesInfo" runat="server" />
<igtbl:UltraWebGrid id="uwg" runat="server" Browser="Xml" />
<pre id="message"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function val(id) { var e = byId(id); return e ? e.value : ''; }
function show(res) { byId('message').innerText = res.error ? res.error.Message : res.value == null ? '' : JSON.stringify(res.value); return !res.error; }
var DocList = WebDKS.ProcessDocumentList;
// Ссылки отмеченных строк (колонка hiddenCloseCode)
function DocList_Checked() {
    var links = [], rows = byId('uwg_main').rows;
    for (var i = 1; i < rows.length; i++) {
        var cb = rows[i].querySelector('input[type=checkbox]');
        if (cb && cb.checked) links.push(rows[i].getAttribute('data-' + val('hiddenCloseCode')));
    }
    return links.join(',');
}
// Страница грида с сервера (запрос грида Browser=Xml): Page:p, грид заменяется полученным
function DocList_LoadPage(p) {
    var data = new FormData(byId('Form1'));
    data.set('__EVENTTARGET', 'uwg');
    data.set('__EVENTARGUMENT', 'Page:' + p);
    var x = new XMLHttpRequest();
    x.open('POST', byId('Form1').action, false);
    x.send(data);
    var d = document.createElement('div');
    d.innerHTML = x.responseText;
    byId('uwg').innerHTML = d.querySelector('#uwg').innerHTML;
    byId('currentPage').value = p;
    DocList_AfterXmlHttpResponseProcessed();
}
function DocList_AfterXmlHttpResponseProcessed() {
    byId('goPage').value = val('currentPage');
    byId('pagesInfo').innerText = val('currentPage') + ' из ' + val('countPages');
}
function Grid_XmlHTTPResponseHandler() { }
// 1 - следующая, 2 - предыдущая, 3 - первая, 4 - последняя, иначе - введенная
function DocList_GoPage(n) {
    var cur = parseInt(val('currentPage')), cnt = parseInt(val('countPages'));
    var p = n == 1 ? cur + 1 : n == 2 ? cur - 1 : n == 3 ? 1 : n == 4 ? cnt : parseInt(val('goPage'));
    if (p >= 1 && p <= cnt) DocList_LoadPage(p);
}
function DocList_PageKeyPressed() {
    if (event.keyCode != 13) return true;
    DocList_GoPage(0);
    return false;
}
function EditDocument() { }
// Действия кнопок тулбара (WEB_SCRIPT)
function DocList_Delete() {
    var links = DocList_Checked();
    if (links == '') byId('message').innerText = 'Не отмечены документы';
    else if (show(DocList.DeleteRecords(links, val('hrn')))) DocList_LoadPage(val('currentPage'));
}
function DocList_Refresh() {
    if (show(DocList.RefreshDocumentList(val('hrn')))) DocList_LoadPage(val('currentPage'));
}
function DocList_SaveFilter(filter) {
    if (show(DocList.SaveFilter(filter, val('hrn')))) location.reload();
}
function DocList_SaveGridSettings(layout) { show(DocList.SaveGridSettings(layout, val('hrn'))); }
// Кнопка с процедурой (WEB_EXEC_SQL): ссылки в сессию, протокол - Message.aspx
function DocList_RunButton(bt) {
    var res = DocList.SaveLinksInSession(DocList_Checked());
    if (show(res)) window.open('Message.aspx?tipdoc=doclist&bt=' + bt + '&random=' + res.value + '&callerrn=' + val('hrn'));
}
function DocList_Download() {
    var res = DocList.SaveLinksInSession(DocList_Checked());
    if (show(res)) window.open('DownloadDocs.aspx?random=' + res.value);
}
function DocList_ComputeTotal() {
    var links = DocList_Checked().split(',');
    for (var i = 0; i < links.length; i++) if (!show(DocList.ComputeTotal(links[i]))) return;
}
// Итоги по маскам: таблицы формы (GetTablesList "link_name"), маски - по запросу
function DocList_ComputeTotalMask() {
    var lsf = parseInt(DocList_Checked().split(',')[0]), tables = DocList.GetTablesList(lsf).value, lt = [], masks = [];
    for (var i = 0; i < tables.length; i++) {
        lt.push(parseInt(tables[i]));
        masks.push(prompt('Маска строк: ' + tables[i], '') || '');
    }
    show(DocList.ComputeTotalMask(lsf, lt, masks));
}
function DocList_KsTypes() { show(DocList.GetKsTypes(DocList_Checked().split(',')[0])); }
function DocList_PrintOptions() {
    var res = DocList.GetPrintOptions(DocList_Checked().split(',')[0]);
    if (show(res)) byId('hPrintOptions').value = JSON.stringify(res.value);
}
function DocList_SaveToSession(name, value) { show(DocList.SaveToSession(name, value)); }
</script>
</body>
</html>
