<%@ Page Language="C#" Inherits="WebDKS.Navigator" %>
<%@ Register TagPrefix="ignav" Namespace="Infragistics.WebUI.UltraWebNavigator" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Свод-WEB: навигатор</title></head>
<body>
<form id="Form1" runat="server">
<asp:ImageButton id="btReturn" runat="server" AlternateText="Новости" />
<asp:ImageButton id="btSet" runat="server" AlternateText="Настройки" />
<asp:ImageButton id="btHome" runat="server" AlternateText="Выход" />
<asp:Label id="lbDate" runat="server" />
<ignav:UltraWebTree id="uwTree" runat="server" />
<pre id="message"></pre>
</form>
<script type="text/javascript">
function OpenNode(link) {
    var res = WebDKS.Navigator.GetNodeClass(link);
    if (res.error) { document.getElementById('message').innerText = res.error.Message; return; }
    if (res.value == 'WEB_RRO_DICT_EXPORT') {
        var url = WebDKS.Navigator.RroDictExport().value;
        if (url && url != 'ERR') window.location = url;
        else document.getElementById('message').innerText = 'Ошибка выгрузки справочника РРО';
        return;
    }
    if (res.value == '') return;
    window.open('DocTypeChooser.aspx?rn=' + Math.floor(Math.random() * 1000000) + '&link=' + link);
}
function Logout() {
    WebDKS.Navigator.Logout();
    window.location = 'login.aspx';
}
function MakeSettings(what) {
    window.open('SettingsWorkPeriod.aspx');
}
</script>
</body>
</html>
