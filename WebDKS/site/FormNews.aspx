<%@ Page Language="C#" Inherits="WebDKS.FormNews" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Свод-WEB: новости</title></head>
<body>
<form id="Form1" runat="server">
<asp:PlaceHolder id="phToolBar" runat="server" />
<asp:Label id="lbDate" runat="server" />
<a id="Calendar" runat="server" href="Calendar.aspx">Календарь</a>
<table>
<tr id="titleNewsRow" runat="server"><td><asp:Label id="title" runat="server" /></td></tr>
<tr id="GridNewsRow" runat="server"><td id="container" runat="server"><igtbl:UltraWebGrid id="uwg" runat="server" /></td></tr>
</table>
<asp:Button id="btPrev" runat="server" Text="Назад" OnClick="btPrev_Click" />
<asp:Button id="btNext" runat="server" Text="Далее" OnClick="btNext_Click" />
<input type="button" value="Сохранить ширины колонок" onclick="SaveLayout()" />
<pre id="message"></pre>
</form>
<script type="text/javascript">
function OpenNewWindow(url) { window.open(url); }
function x() { }
// Ширины колонок таблицы этой страницы ("колонка#ширина;"), для другой страницы - сохранённые ранее
var gridKeys = [<% foreach (Infragistics.WebUI.UltraWebGrid.UltraGridColumn c in uwg.Columns) if (!c.Hidden) { %>'<%= c.Key %>',<% } %>];
var otherSettings = '<%= HttpUtility.JavaScriptStringEncode(WebDKS.WSCache.Get(Request["page"] == "1" ? "documentListNews" : "documentListReports") is WebDKS.DocumentList ? ((WebDKS.DocumentList)WebDKS.WSCache.Get(Request["page"] == "1" ? "documentListNews" : "documentListReports")).GridSettings : "") %>';
function SaveLayout() {
    var th = document.getElementById('uwg_main').rows[0].cells, s = '';
    for (var i = 0; i < th.length && i < gridKeys.length; i++) s += gridKeys[i] + '#' + (th[i].offsetWidth || parseInt(th[i].style.width)) + ';';
    var page = document.getElementsByName('page')[0].value;
    var res = page == '1' ? WebDKS.FormNews.SaveGridSettings(otherSettings, s) : WebDKS.FormNews.SaveGridSettings(s, otherSettings);
    document.getElementById('message').innerText = res.error ? res.error.Message : 'Сохранено';
}
</script>
</body>
</html>
