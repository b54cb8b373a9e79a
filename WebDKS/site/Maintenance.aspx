<%@ Page Language="C#" Inherits="WebDKS.Maintenance" %>
<html>
<head><title>Обслуживание</title></head>
<body>
<form id="Form1" runat="server">
С <input id="start" value="2024-01-01" /> по <input id="end" value="2024-12-31" />
<button type="button" onclick="Users()">Пользователи</button>
Пользователь <select id="user"><option>ВСЕ</option></select> Категория <select id="category"></select>
<button type="button" onclick="Counters()">Счетчики</button>
<button type="button" onclick="Show('ShowOnlineUsers', WebDKS.Maintenance.ShowOnlineUsers())">Сейчас работают</button><br />
Кому <input id="to" /> Сообщение <input id="msg" />
<button type="button" onclick="Show('SendOperMessage', WebDKS.Maintenance.SendOperMessage(val('to'), val('msg')))">Отправить</button><br />
<textarea id="query" rows="4" cols="80"></textarea>
<button type="button" onclick="Show('SendCustomSQLQuery', WebDKS.Maintenance.SendCustomSQLQuery(val('query'), val('uid'), null))">Выполнить</button>
<button type="button" onclick="TestGrid()">Тестовый грид</button>
<pre id="out"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function val(id) { return byId(id).value; }
function Fill(id, list) { var s = byId(id); s.innerHTML = ''; for (var i = 0; i < list.length; i++) s.options.add(new Option(list[i])); }
function Show(name, res) { byId('out').innerText += name + ': ' + JSON.stringify(res.error || res.value) + '\n'; return res.value; }
Fill('category', val('hfCategories').split(','));
function Users() { var v = Show('GetUsersList', WebDKS.Maintenance.GetUsersList(val('start'), val('end'))); if (v && v != 'ERR') Fill('user', v.split(',')); }
function Counters() { Show('GetCountersValues', WebDKS.Maintenance.GetCountersValues(val('user'), val('category'), val('start'), val('end'))); }
function TestGrid() {
    var x = new XMLHttpRequest();
    x.open('POST', 'Maintenance.aspx?action=getDataPage&idxtab=0', false);
    x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
    x.send('start=0&limit=10');
    byId('out').innerText += 'getDataPage: ' + x.responseText + '\n';
}
</script>
</body>
</html>
