<%@ Page Language="C#" Inherits="WebDKS.FormAdminLogin" %>
<html>
<head><title>Свод-WEB: вход администратора</title></head>
<body>
<form id="Form2" runat="server">
Пользователь: <asp:TextBox id="tbUser" runat="server" /><br />
Пароль: <asp:TextBox id="tbPassword" runat="server" TextMode="Password" /><br />
SQL сервер: <asp:TextBox id="tbServer" runat="server" /><br />
База данных: <asp:TextBox id="tbDataBase" runat="server" /><br />
<asp:Button id="btOK" runat="server" Text="Войти" />
<asp:Button id="btVersion" runat="server" Text="О программе" />
<pre id="message"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function LoginAdmin() {
    var res = WebDKS.FormAdminLogin.Authorize(byId('tbUser').value, byId('tbPassword').value,
        byId('tbDataBase').value, byId('tbServer').value, window.location.host, 'Свод-WEB');
    if (res.error) { byId('message').innerText = res.error.Message; return; }
    if (res.value == '') { window.location = 'FormNews.aspx'; return; }
    byId('message').innerText = res.value;
}
function ShowVersion() {
    var res = WebDKS.FormAdminLogin.Version(byId('tbUser').value, byId('tbPassword').value);
    byId('message').innerText = res.error ? res.error.Message : res.value;
}
</script>
</body>
</html>
