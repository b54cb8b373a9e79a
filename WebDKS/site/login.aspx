<%@ Page Language="C#" Inherits="WebDKS.LogIn" %>
<html>
<head><title>Свод-WEB: вход</title></head>
<body>
<form id="WebBudgetAuth" runat="server">
<asp:Label id="lbWarning" runat="server" /><br />
Пользователь: <asp:TextBox id="tbUser" runat="server" /><br />
Пароль: <asp:TextBox id="tbPassword" runat="server" TextMode="Password" /><br />
<asp:TextBox id="tbServer" runat="server" Visible="false" /><asp:TextBox id="tbBase" runat="server" Visible="false" />
<asp:Button id="btOk" runat="server" Text="Войти" />
<asp:Button id="btShow" runat="server" Text="О программе" />
<asp:Button id="btHide" runat="server" Text="Скрыть" Visible="false" />
<a id="aCheckReport" runat="server" href="FormCheckReportDemo.aspx">Проверка отчета</a>
<pre id="message"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function DoLogin() {
    var res = WebDKS.LogIn.Authorize(byId('tbUser').value, byId('tbPassword').value, 'Свод-WEB', window.location.host);
    if (res.error) { byId('message').innerText = res.error.Message; return; }
    if (res.value == '') { window.location = 'FormNews.aspx'; return; }
    byId('message').innerText = res.value;
}
function GetVersion() {
    var res = WebDKS.LogIn.Version(byId('tbUser').value, byId('tbPassword').value);
    byId('message').innerText = res.error ? res.error.Message : res.value;
}
</script>
</body>
</html>
