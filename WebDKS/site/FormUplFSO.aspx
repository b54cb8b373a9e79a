<%@ Page Language="C#" Inherits="WebDKS.FormUplFSO" AutoEventWireup="true" %>
<html>
<head id="Head1" runat="server"><title>Отправка отчета</title></head>
<body>
<form id="form1" runat="server">
Файл: <input type="file" id="fsoFile" /> <input type="checkbox" id="fsoCalc" />Рассчитать итоги
<asp:Button id="btSend" runat="server" Text="Отправить" />
<asp:Label id="lbInfo" runat="server" />
<div id="fsoResult"></div>
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
// Файл порциями base64 (ReciveFile), с последней порцией - импорт
function FSO_Send_Begin() {
    var f = byId('fsoFile').files[0];
    if (!f) { byId('fsoResult').innerHTML = 'Выберите файл'; return; }
    var r = new FileReader();
    r.onload = function () { FSO_Send(f.name, r.result.substring(r.result.indexOf(',') + 1), 0); };
    r.readAsDataURL(f);
}
function FSO_Send(name, data, pos) {
    var eof = pos + 65536 >= data.length;
    var res = WebDKS.FormUplFSO.ReciveFile(name, data.substr(pos, 65536), byId('wsFolderName').value, eof, byId('fsoCalc').checked);
    if (res.error) byId('fsoResult').innerHTML = res.error.Message;
    else if (!eof) FSO_Send(name, data, pos + 65536);
    else FSO_Result(res.value, name);
}
// ["PROTOKOL", bExcess, [колонки, кнопки...], строки] или ["NO PROTOKOL", bExcess]
function FSO_Result(v, name) {
    var h = 'Протокол пуст';
    if (v[0] == 'PROTOKOL') {
        h = '<table border="1"><tr><th>' + v[2][0].split('&').join('</th><th>') + '</th></tr>';
        for (var i = 0; i < v[3].length; i++) {
            h += '<tr>';
            for (var c in v[3][i]) h += '<td>' + v[3][i][c] + '</td>';
            h += '</tr>';
        }
        h += '</table>';
        for (var i = 1; v[1] == 2 && i < v[2].length; i++) {
            var b = v[2][i].split('#');
            h += '<button type="button" onclick="FSO_Repeat(\'' + name + '\', \'' + b[0] + '\')">' + b[1] + '</button> ';
        }
    }
    byId('fsoResult').innerHTML = h;
}
function FSO_Repeat(name, tag) {
    var res = WebDKS.FormUplFSO.ImportDoc(byId('wsFolderName').value + '/' + name, name, tag, byId('fsoCalc').checked ? 1 : 0);
    if (res.error) byId('fsoResult').innerHTML = res.error.Message;
    else FSO_Result(res.value, name);
}
</script>
</body>
</html>
