<%@ Page Language="C#" Inherits="WebDKS.EditReport" AutoEventWireup="true" %>
<html>
<head><meta charset="utf-8" /><title>Свод-WEB: редактирование отчета</title></head>
<body onbeforeunload="Close()">
<form id="Form1" runat="server">
<b><asp:Literal id="pageTitle" runat="server" /></b>
<asp:ImageButton id="imSave" runat="server" AlternateText="Сохранить" />
<asp:ImageButton id="imSaveTotalsKs" runat="server" AlternateText="Итоги КС" Visible="false" />
<asp:Button id="btHelpSave" runat="server" Text="Сохранить" OnClientClick="SaveReport(); return false;" />
<input type="button" value="Примечание" onclick="AddNote()" />
<div id="message"></div>
<asp:Panel id="main" runat="server" />
</form>
<script type="text/javascript">
function byId(id) { return document.getElementById(id); }
function val(id) { var e = byId(id); return e ? e.value : ''; }
var rn = val('rn'), ER = window.WebDKS && WebDKS.EditReport, pages = {}, data = {}, limit = 50;
function show(s) { byId('message').innerText = s; }
// вызов метода страницы; ошибка - в строку сообщения
function call(m) {
    var r = ER[m].apply(null, [].slice.call(arguments, 1));
    if (r.error) { show(r.error.Message); return null; }
    return r.value;
}
function tabs(id) { return val(id).split(',').filter(function (s) { return s != ''; }); }
function ActivateTab(i) {
    if (i === undefined) i = (window.event.target || window.event.srcElement).id.split('_')[1];
    cur = i;
    tabs('allTabIDXs').forEach(function (t) { byId('panel_' + t).style.visibility = t == i ? 'visible' : 'hidden'; });
}
// страница данных вкладки: как ее просит грид Ext (?action=getDataPage), или с сохранением правок (GetExtPageDataTable)
function Load(i, start) {
    var p = pages[i] = pages[i] || { start: 0, sort: '', dir: '' }, text;
    if (start !== undefined) p.start = start;
    if (start === undefined || !byId('extGridPanel_' + i)) {
        var x = new XMLHttpRequest();
        x.open('POST', 'EditReport.aspx?action=getDataPage&idxtab=' + i + '&rn=' + rn, false);
        x.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
        x.send('start=' + p.start + '&limit=' + limit + '&sort=' + p.sort + '&dir=' + p.dir);
        text = x.responseText;
    }
    else text = call('GetExtPageDataTable', i, String(p.start), String(limit), p.sort, p.dir, '', '', rn);
    if (text == null || text == 'ERR') return;
    data[i] = eval('(' + text + ')');
    Draw(i);
}
function Draw(i) {
    var p = pages[i], d = data[i], cols = call('GetGridSettings', i, rn).ColModel, h = '<table border="1"><tr><th></th>';
    cols.forEach(function (c) { if (!c.hidden) h += '<th><a href="#" onclick="Sort(' + i + ',\'' + c.dataIndex + '\');return false">' + c.header + '</a></th>'; });
    d.rows.forEach(function (r) {
        h += '<tr><td><input type="checkbox" name="sel_' + i + '" value="' + r.link_close_code + '" /></td>';
        cols.forEach(function (c) {
            if (c.hidden) return;
            var v = r[c.dataIndex].replace(/"/g, '&quot;');
            h += '<td>' + (c.editable ? '<input value="' + v + '" onchange="SaveCell(' + i + ',' + r.link_close_code + ',\'' + c.dataIndex + '\',this.value)" />' : v) + '</td>';
        });
    });
    var g = byId('data_' + i);
    if (!g) {
        g = document.createElement('div'); g.id = 'data_' + i; byId('panel_' + i).appendChild(g);
        var b = document.createElement('div'); byId('panel_' + i).insertBefore(b, g);
        Buttons(i, b);
    }
    g.innerHTML = h + '</table>' + (p.start + 1) + '-' + Math.min(p.start + limit, d.total) + ' из ' + d.total;
}
function Sort(i, c) { var p = pages[i]; p.dir = p.sort == c && p.dir == 'ASC' ? 'DESC' : 'ASC'; p.sort = c; Load(i); }
function Selected(i) { return [].slice.call(document.getElementsByName('sel_' + i)).filter(function (e) { return e.checked; }).map(function (e) { return e.value; }); }
// действия вкладки i: кнопки, которые назначил сервер (ExtButtons_i), и функции его кнопок-картинок (btnAdd_OnClick, Go(n), ...)
function Actions(i) {
    return {
        btAdd: ['Добавить', function () { var n = 0; data[i].rows.forEach(function (r) { n = Math.max(n, +r.link_close_code + 1); });
            var name = prompt('Наименование новой строки', ''); if (name == null) return;
            call('SavePageGrid', i, 'link_close_code?name|' + Math.max(n, data[i].total) + '?' + name, '', rn); Load(i); }],
        btDel: ['Удалить', function () { call('SavePageGrid', i, '', Selected(i).join(','), rn); Load(i); }],
        btClear: ['Очистить', function () { Operation(i, 'clear'); }],
        btFilter: ['Фильтр', function () { var f = prompt('Фильтр (колонка#значение;...)', val('filter_' + i)); if (f == null) return;
            byId('filter_' + i).value = f; call('SaveFilterCurrentTab', i, f, rn, '', ''); Load(i, 0); }],
        btSaveGridSettings: ['Сохранить настройки', function () { call('SaveGridSettings', i, JSON.stringify(pages[i]), rn); }],
        btItogi: ['Итоги', function () { SaveReport('itogi'); }],
        btSkelet: ['Скелет', function () { if (call('BuildSkelet', i, rn, '', '') != null) Load(i, 0); }],
        btExcel: ['Excel', function () { var u = call('ExcelExport', i, rn); if (u && u != 'ERR') { show(u); window.open(u); } else show('Ошибка экспорта'); }],
        btCopy: ['Копировать', function () {
            var n = data[i].total + 100, rows = data[i].rows.filter(function (r) { return Selected(i).indexOf(r.link_close_code) >= 0; }), v = '';
            if (!rows.length) return;
            var keys = Object.keys(rows[0]).filter(function (k) { return ['link_close_code', 'row_no', 'upd_cells_mask'].indexOf(k) < 0; });
            rows.forEach(function (r) { v += '|' + [n++].concat(keys.map(function (k) { return r[k]; })).join('?'); });
            call('SavePageGrid', i, ['link_close_code'].concat(keys).join('?') + v, '', rn); Load(i); }]
    };
}
var cur;
function Do(b) { return function () { Actions(cur)[b][1](); return false; }; }
var btnAdd_OnClick = Do('btAdd'), btnDel_OnClick = Do('btDel'), btnCopy_OnClick = Do('btCopy'), btnClearData_OnClick = Do('btClear'),
    FilterEditReportPagg = Do('btFilter'), SaveGridSettingsER = Do('btSaveGridSettings'), BuildSkelet = Do('btSkelet'), ExcelExport = Do('btExcel');
function btnClearSelection() { if (call('ClearSelection', cur, rn)) Load(cur); }
// страницы грида сервера: 1 - следующая, 2 - предыдущая, 3 - первая, 4 - последняя (GetPageDataTable)
function Go(n, page) {
    var all = +val('countPages_' + cur) || 1, p = +val('currentPage_' + cur) || 1;
    p = page || (n == 1 ? Math.min(p + 1, all) : n == 2 ? Math.max(p - 1, 1) : n == 3 ? 1 : all);
    var r = call('GetPageDataTable', cur, p, rn, '', '');
    if (!r) return;
    byId('currentPage_' + cur).value = p;
    data[cur] = { total: all * limit, rows: r[1].map(function (x) { for (var k in x) x[k] = x[k] == null ? '' : String(x[k]); return x; }) };
    pages[cur].start = (p - 1) * limit;
    Draw(cur);
}
function GoPageKeyPressed() { var e = window.event; if (e.keyCode != 13) return true; Go(0, +e.target.value); return false; }
function Buttons(i, box) {
    var acts = Actions(i);
    val('ExtButtons_' + i).split(',').forEach(function (b) {
        var a = acts[b.trim()];
        if (a) box.appendChild(Button(a[0], a[1]));
    });
    if (val('ExtButtons_' + i).indexOf('btClear') >= 0)
        [['Округлить', 'round0'], ['Округлить до 0,1', 'round1'], ['×1000', 'mult1000'], ['÷1000', 'div1000']].forEach(function (o) { box.appendChild(Button(o[0], function () { Operation(i, o[1]); })); });
    box.appendChild(Button('Снять отметки', function () { if (call('ClearSelection', i, rn)) Load(i); }));
    box.appendChild(Button('<', function () { Load(i, Math.max(0, pages[i].start - limit)); }));
    box.appendChild(Button('>', function () { if (pages[i].start + limit < data[i].total) Load(i, pages[i].start + limit); }));
}
function Button(text, f) { var b = document.createElement('input'); b.type = 'button'; b.value = text; b.onclick = f; return b; }
function Operation(i, op) { if (call('TableOperation', i, op, rn) == 'OK') Load(i); else show('Ошибка операции ' + op); }
function SaveCell(i, lcc, col, v) {
    var mask = val('updColumnNames_' + i).split(',').map(function (c) { return c == col ? '1' : '0'; }).join('');
    if (call('SaveCell', v, col, String(lcc), rn, i, mask) != 'OK') show('Значение не сохранено');
}
// сохранение: значения контролов, вкладки гридов (правки уже в кеше), отмеченные узлы дерева; затем FormSave
function SaveReport(mode) {
    var codes = val('controlIDs').split('^'), texts = [], values = [], grids = tabs('allGridIDXs'), tree = '';
    codes.forEach(function (c) {
        var e = byId(c), h = byId(c + '_h');
        if (!e) { texts.push(''); values.push(''); return; }
        var t = e.type == 'checkbox' ? (e.checked ? '1' : '0') : e.tagName == 'SELECT' ? (e.selectedIndex < 0 ? '' : e.options[e.selectedIndex].value) : e.value;
        var d = /^(\d\d)\.(\d\d)\.(\d{4})$/.exec(t);
        texts.push(d ? d[3] + d[2] + d[1] : t); values.push(h ? h.value : '');
    });
    [].slice.call(document.querySelectorAll('li[data-path]')).forEach(function (li) {
        var cb = li.querySelector('input[type=checkbox]');
        if (cb && cb.checked) tree += li.getAttribute('data-path') + '^' + li.querySelector('span').innerText + '|';
    });
    var r = ER.SaveReport(val('controlIDs') ? codes.join('^') + '|' + texts.join('^') + '|' + values.join('^') : '',
        grids.map(function (g) { return g + '^'; }).join('#next#'), grids.map(function (g) { return g + '^'; }).join('@'), tree, rn);
    if (r.error) { show(r.error.Message); return; }
    window.open('FormSave.aspx?rn=' + rn + (mode == 'itogi' ? '&fi=1' : '') + '&calcTotals=' + val('calcTotals'), 'save');
}
function AddNote() { var n = prompt('Примечание', ''); if (n != null) show(call('AddNote', val('hihLink'), n) || 'Примечание добавлено'); }
function CheckNewMessages() { var m = call('CheckNewMessages'); if (m) show(m.split('@').join('\n')); }
function Close() { if (val('rn') && !val('hihBlockedUsers')) ER.EraseCacheEditReport(rn); }
function ChangeDDL(id) { var h = byId(id + '_h'), d = byId(id); if (h) h.value = d.value; }
window.onload = function () {
    if (val('hihBlockedUsers')) { show('Форма открыта другими пользователями: ' + val('hihBlockedUsers')); return; }
    tabs('allGridIDXs').forEach(function (i) { Load(i); });
    ActivateTab(val('CurrentTab'));
    var refresh = parseInt(val('hihOperNewsRefresh'));
    if (refresh > 0) setInterval(CheckNewMessages, refresh * 1000);
};
</script>
</body>
</html>
