<%@ Page Language="C#" Inherits="WebDKS.CallExcl" %>
<html>
<head><title>Свод-WEB: отчет в Excel</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbObj" runat="server" />
<div id="files"></div>
</form>
<script type="text/javascript">
// Excel-клиент (XCrypt, ActiveX) забирает архивы start/xlt/modules/data в папку instpath и запускает Excel с модулем bas;
// без него - ссылки на архивы
var q = window.location.search.substring(1).split('&'), h = '';
for (var i = 0; i < q.length; i++) {
    var p = q[i].split('='), v = decodeURIComponent(p[1] || '');
    if (/^https?:/.test(v)) h += p[0] + ': <a href="' + v + '">' + v.substring(v.lastIndexOf('/') + 1) + '</a><br>';
}
document.getElementById('files').innerHTML = h;
</script>
</body>
</html>
