<%@ Page Language="C#" Inherits="FormExcelClientCalc" %>
<html>
<head><title>Свод-WEB: Excel-клиент</title></head>
<body>
<form id="Form1" runat="server">
<asp:Label id="lbObj" runat="server" />
<a id="data"></a>
</form>
<script type="text/javascript">
// p0 - адрес сервера, p1 - архив данных (text.zip: text.txt и шаблон Excel-web.xlt), второй p1 - пользователь;
// XCrypt передает их в Excel, здесь - ссылка на архив
var m = /[?&]p0=([^&]*)&p1=([^&]*)/.exec(window.location.search), a = document.getElementById('data');
if (m) { a.href = decodeURIComponent(m[1]) + decodeURIComponent(m[2]); a.innerHTML = 'text.zip'; }
</script>
</body>
</html>
