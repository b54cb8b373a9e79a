<%@ Page Language="C#" Inherits="WebDKS.Maps2" %>
<html>
<head><title>Аналитика по карте</title></head>
<body>
<form id="Form1" runat="server">
<h3 id="title"></h3>
<div id="regions"></div>
С <input id="sd" value="2024-01-01" /> по <input id="ed" value="2024-12-31" />
<label><input id="fr" type="checkbox" /> пересчитать</label>
<button type="button" onclick="Forms()">Формы</button>
<button type="button" onclick="Analytics()">Данные</button>
<button type="button" onclick="Statuses()">Статусы</button>
<button type="button" onclick="Show('GetSavePoints', WebDKS.Maps2.GetSavePoints(val('sd'), val('ed')))">Точки сохранения</button><br />
Вид: <input id="name" />
<button type="button" onclick="Show('SaveSettings', WebDKS.Maps2.SaveSettings(val('name'), JSON.stringify({ sd: val('sd'), ed: val('ed') }), true))">Сохранить</button>
<button type="button" onclick="Show('GetSavedList', WebDKS.Maps2.GetSavedList())">Сохраненные</button>
№ <input id="num" size="3" />
<button type="button" onclick="Load()">Открыть</button>
<button type="button" onclick="Show('DeleteSettings', WebDKS.Maps2.DeleteSettings(val('num')))">Удалить</button>
<pre id="out"></pre>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function val(id) { return byId(id).value; }
var desc = JSON.parse(val('hfMapDesc') || '{"regions":[],"params":[]}');
byId('title').innerText = desc.title || '';
for (var i = 0; i < desc.regions.length; i++)
    byId('regions').innerHTML += '<label><input type="checkbox" checked="checked" value="' + i + '" /> ' + desc.regions[i].name + '</label> ';
function regions() {
    var r = [], boxes = byId('regions').getElementsByTagName('input');
    for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) r.push(desc.regions[boxes[i].value]);
    return r;
}
function Show(name, res) { byId('out').innerText += name + ': ' + JSON.stringify(res.error || res.value) + '\n'; }
function Forms() { Show('GetFormsList', WebDKS.Maps2.GetFormsList(val('sd'), val('ed'), byId('fr').checked)); }
function Analytics() {
    var o = '', p = '', r = regions();
    for (var i = 0; i < r.length; i++) o += r[i].code + '^' + r[i].name + '#';
    for (var i = 0; i < desc.params.length; i++) p += [desc.params[i].col, desc.params[i].path, desc.params[i].kbkName, desc.params[i].kbk].join('@') + '#';
    var res = WebDKS.Maps2.GetAnalyticsData(val('sd'), val('ed'), o, p, byId('fr').checked, 0);
    Show('GetAnalyticsData', res);
    if (res.value && res.value.length > 3) { byId('hfSelectedOrgs').value = res.value[3]; byId('hfSelectedKbks').value = res.value[4]; byId('hfSelectedCol').value = res.value[5]; }
}
function Statuses() {
    var o = [], r = regions();
    for (var i = 0; i < r.length; i++) o.push(r[i].code.split('_')[1]);
    Show('GetReportStatus', WebDKS.Maps2.GetReportStatus(o.join('^'), desc.form || '', desc.periodType || 1));
}
function Load() {
    var res = WebDKS.Maps2.LoadSettings(val('num'));
    Show('LoadSettings', res);
    if (res.value && res.value[0] != 'ERR') { var s = JSON.parse(res.value[0]); byId('sd').value = s.sd; byId('ed').value = s.ed; byId('name').value = res.value[1]; }
}
if (val('hfSavedFileName')) { byId('num').value = val('hfSavedFileName'); Load(); }
if (val('hfForceRecalc') == '1') byId('fr').checked = true;
</script>
</body>
</html>
