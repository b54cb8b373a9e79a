<%@ Page Language="C#" Inherits="WebDKS.TreeDictionaryInput" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Справочник</title></head>
<body>
<form id="Form1" runat="server">
<ignav:UltraWebTree id="uwTree" runat="server" />
<asp:CheckBox id="cbCalcTotals" runat="server" Text="Рассчитать итоги" />
<asp:Button id="btnSelect" runat="server" Text="Выбрать" />
</form>
<pre id="message"></pre>
<script type="text/javascript">
function field(name) { return document.forms[0].elements[name]; }
// отмеченные узлы (их CloseCode - начало DataPath) - значения для вызвавшей формы
function ChooseCreateAction() {
    var tags = ',', boxes = document.getElementById('uwTree').getElementsByTagName('input');
    for (var i = 0; i < boxes.length; i++) if (boxes[i].type == 'checkbox' && boxes[i].checked) tags += boxes[i].parentNode.getAttribute('data-path').split(':')[0] + ',';
    field('hihCheckedTags').value = tags;
    field('hihWhatCreate').value = field('cbCalcTotals') && field('cbCalcTotals').checked ? 'totals' : '';
    var res = WebDKS.TreeDictionaryInput.GetRetArgs(tags, field('hrn').value);
    document.getElementById('message').innerText = res.error ? res.error.Message : JSON.stringify(res.value);
    if (res.error) return;
    window.returnValue = res.value;
    if (window.opener && window.opener.SetDictionaryValues) { window.opener.SetDictionaryValues(res.value); window.close(); }
}
</script>
</body>
</html>
