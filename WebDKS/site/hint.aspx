<%@ Page Language="C#" Inherits="WebDKS.Hint" %>
<html>
<head><title>Свод-WEB: подсказка к форме</title></head>
<body onunload="CloseHint()">
<form id="hintForm" runat="server">
<iframe id="hintFrame" width="100%" height="400" src="TEMP/HINTS/<%= HttpUtility.UrlEncode(Request["lsf"]) %>.mht"></iframe><br />
<asp:CheckBox id="cbxShow" runat="server" Text="Больше не показывать" />
<asp:Button id="btClose" runat="server" Text="Закрыть" />
</form>
<script type="text/javascript">
// Закрытие подсказки (EditTree.CloseHint): файл подсказки удаляется, отметка "больше не показывать" сохраняется
function CloseHint() {
    var x = new XMLHttpRequest();
    x.open('POST', 'ajaxpro/WebDKS.EditTree,WebDKS.ashx', false);
    x.setRequestHeader('X-AjaxPro-Method', 'CloseHint');
    x.send(JSON.stringify({ linkSF: document.getElementsByName('lsf')[0].value, showChecked: document.getElementById('cbxShow').checked }));
}
</script>
</body>
</html>
