<%@ Page Language="C#" Inherits="WebDKS.FormCheckReportDemo" %>
<html>
<head><title>Свод-WEB: проверка отчета</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
<asp:Label id="lbDinInfo" runat="server" /><br />
<input type="file" id="UploadedFile" runat="server" />
<asp:CheckBox id="exTotal" runat="server" Text="Только ошибки" />
<asp:Button id="btnSave" runat="server" Text="Проверить" />
<asp:Button id="btnHihSave" runat="server" OnClick="btnHihSave_Click" />
<br /><asp:Label id="lbInfo" runat="server" />
<h3><asp:Label id="lbTitle" runat="server" /></h3>
<asp:DataGrid id="grid" runat="server" EnableViewState="false" />
<asp:Label id="lbProtocol" runat="server" />
</form>
<script type="text/javascript">
function DocCheck_DoDownLoad() { document.getElementById('btnHihSave').click(); }
</script>
</body>
</html>
