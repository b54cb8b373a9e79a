<%@ Page Language="C#" Inherits="WebDKS.FormSelection" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtxt" Namespace="Infragistics.WebUI.WebDataInput" Assembly="Infragistics.WebUI.WebDataInput.v11.1" %>
<html>
<head><title>Выборка</title></head>
<body>
<form id="Form1" runat="server">
<asp:ImageButton id="btSave" runat="server" AlternateText="Сохранить" />
<asp:ImageButton id="btPrint" runat="server" AlternateText="Печать" />
<asp:ImageButton id="btMark" runat="server" AlternateText="Отметить все" />
<asp:ImageButton id="btUnMark" runat="server" AlternateText="Снять все" />
<asp:ImageButton id="btRefresh" runat="server" AlternateText="Обновить" />
<asp:ImageButton id="btExit" runat="server" AlternateText="Выход" /><br />
<asp:Label id="l1" runat="server" Text="Наименование" /> <asp:TextBox id="tbName" runat="server" />
<asp:Label id="l2" runat="server" Text="Год" /> <igtxt:WebNumericEdit id="wneYear" runat="server" />
<asp:DropDownList id="ddlPeriod" runat="server" /><br />
<asp:CheckBox id="chb0" runat="server" Text="Утверждены" /><asp:CheckBox id="chb1" runat="server" Text="Корректируются" />
<asp:CheckBox id="chb2" runat="server" Text="Ввод" /><asp:CheckBox id="chb3" runat="server" Text="Введены" />
<asp:CheckBox id="chb4" runat="server" Text="Выверены" /><asp:CheckBox id="chb5" runat="server" Text="Сверены" />
<ignav:UltraWebTree id="uwTree" runat="server" />
</form>
<pre id="message"></pre>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function boxes() { return byId('uwTree').getElementsByTagName('input'); }
function SetChecksNodes(value) { var b = boxes(); for (var i = 0; i < b.length; i++) if (b[i].type == 'checkbox') b[i].checked = value; }
function NodeChecked() { }
// параметры выборки: отмеченные колонки "форма,таблица,колонка|...", затем @таблицы@формы@раскрытые таблицы@формы
function Args() {
    var cols = '', tabs = ',', forms = ',', b = boxes();
    for (var i = 0; i < b.length; i++) {
        if (b[i].type != 'checkbox' || !b[i].checked) continue;
        var p = b[i].parentNode.getAttribute('data-path').split(',');
        if (p[3] != '') cols += p[1] + ',' + p[2] + ',' + p[3] + '|';
        if (p[2] != '' && tabs.indexOf(',' + p[2] + ',') < 0) tabs += p[2] + ',';
        if (forms.indexOf(',' + p[1] + ',') < 0) forms += p[1] + ',';
    }
    var k = byId('ddlPeriod').selectedIndex, mask = 0, bits = [16, 32, 1, 2, 4, 8];
    for (var j = 0; j < 6; j++) if (byId('chb' + j).checked) mask += bits[j];
    return [byId('tbName').value, k > 4 ? 4 : k > 0 ? 2 : 1, parseInt(byId('wneYear').value), k > 4 ? k - 4 : k > 0 ? k : 1, 0, mask,
        cols + '@' + tabs + '@' + forms + '@' + tabs + '@' + forms];
}
function DoSave() { var a = Args(), res = WebDKS.FormSelection.SaveSelection(a[0], a[1], a[2], a[3], a[4], a[5], a[6]); byId('message').innerText = res.error ? res.error.Message : res.value; }
function DoPrint() {
    var a = Args(), res = WebDKS.FormSelection.PrintSelection(a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
    if (!res.error && res.value.indexOf('ERR') != 0) window.open(res.value); else byId('message').innerText = res.error ? res.error.Message : res.value;
}
</script>
</body>
</html>
