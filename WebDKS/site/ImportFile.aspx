<%@ Page Language="C#" Inherits="WebDKS.ImportFile" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Импорт отчета</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbStatus" runat="server" />
<asp:DataGrid id="uwgImport" runat="server" />
<asp:PlaceHolder id="PlaceHolder1" runat="server" /><br />
<asp:Label id="lbOrgTree" runat="server" />
<ignav:UltraWebTree id="uwTree" runat="server" LoadOnDemand="ManualSmartCallbacks" />
</form>
<script type="text/javascript">
// Поля страницы (ext, et, ec, rr) первого показа: после раскрытия узлов дерева их берем из sessionStorage
function field(n) { var f = document.getElementsByName(n)[0]; if (f) sessionStorage[n] = f.value; return sessionStorage[n] || ''; }
var rr = field('rr'), ext = field('ext'), et = field('et'), ec = field('ec');
// Щелчок по организации/бюджету дерева: импорт посылки rr заново, для выбранного узла (treeLink)
document.getElementById('uwTree').onclick = function (e) {
    var li = e.target.closest('li');
    if (!li || e.target.tagName == 'A') return;
    location = 'ImportFile.aspx?treeLink=' + li.getAttribute('data-path') + '&rr=' + rr + '&exT=' + ext + '&et=' + et + '&ec=' + ec;
};
</script>
</body>
</html>
