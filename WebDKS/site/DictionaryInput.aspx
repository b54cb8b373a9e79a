<%@ Page Language="C#" Inherits="WebDKS.ActXDict" %>
<html>
<head><title>Справочник</title></head>
<body>
<form id="ActXDictForm" runat="server">
<asp:ImageButton id="btFilter" runat="server" AlternateText="Фильтр" />
<asp:ImageButton id="btRefresh" runat="server" AlternateText="Обновить" />
<asp:Label id="cptFilter" runat="server" />
</form>
<!-- Справочник показывает ActiveX-компонент браузера (Windows) по архиву CSV: здесь - ссылка на архив -->
<a id="zip" href="#">Справочник (zip)</a>
<pre id="message"></pre>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function field(name) { return document.forms[0].elements[name].value; }
byId('zip').href = 'TEMP/' + field('FileName') + '.zip';
function answer(res) { byId('message').innerText = res.error ? res.error.Message : res.value; return !res.error && res.value == 'OK'; }
// фильтр: колонка#значение;
function SetFilter() {
    var f = prompt('Фильтр (колонка#значение;)', field('UserFilter'));
    if (f != null && answer(WebDKS.ActXDict.SaveFilter(f))) window.location.reload();
}
function RefreshDictionary() { answer(WebDKS.ActXDict.RefreshDictionary()); }
</script>
</body>
</html>
