<%@ Page Language="C#" AutoEventWireup="true" Inherits="WebDKS.EditTree" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Дерево отчета</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="pageTitle" runat="server" /> <asp:Label id="lbDate" runat="server" /><br />
<asp:PlaceHolder id="PlaceHolder1" runat="server" /><br />
<ignav:UltraWebTree id="uwTree" runat="server" />
<pre id="message"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function val(id) { var e = byId(id); return e ? e.value : ''; }
function show(res) { byId('message').innerText = res.error ? res.error.Message : res.value == null ? '' : JSON.stringify(res.value); return !res.error; }
var Tree = WebDKS.EditTree;
// Ссылки (DataPath) отмеченных узлов
function Tree_Checked() {
    var links = [], items = byId('uwTree').getElementsByTagName('li');
    for (var i = 0; i < items.length; i++) {
        var cb = items[i].querySelector('input[type=checkbox]');
        if (cb && cb.parentNode == items[i] && cb.checked) links.push(items[i].getAttribute('data-path'));
    }
    return links.join(',');
}
function OpenTableForTest() { byId('message').innerText = val('hihDocCode') + ': ' + val('hiddenCloseCode'); }
// Действия кнопок тулбара (WEB_SCRIPT)
function Tree_ServiceModule(proc) { show(Tree.ExecuteServiceModules(proc, Tree_Checked(), parseInt(val('hiddenLinkSF')))); }
function Tree_ComputeTotal() { show(Tree.ComputeTotal(Tree_Checked(), val('hiddenLinkSF'))); }
function Tree_KsTypes() { show(Tree.GetKsTypes(val('hiddenLinkSF'))); }
function Tree_RunButton(bt) {
    var res = Tree.SaveLinksInSession(Tree_Checked());
    if (show(res)) window.open('Message.aspx?tipdoc=edittree&bt=' + bt + '&random=' + res.value + '&callerrn=' + val('hrn') + '&linksIN=' + val('hiddenLinkSF'));
}
function Tree_Hint(showAlways) {
    var res = Tree.GetHint(val('hiddenLinkSF'), showAlways);
    if (show(res) && res.value != 'EMPTY' && res.value != 'ERR') window.open('hint.aspx?lsf=' + res.value + '&show=' + showAlways);
}
function Tree_Logout() {
    if (show(Tree.Logout())) window.location = 'login.aspx';
}
</script>
</body>
</html>
