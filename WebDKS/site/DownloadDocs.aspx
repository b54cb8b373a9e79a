<%@ Page Language="C#" Inherits="WebDKS.DownloadDocs" %>
<html>
<head><title>Свод-WEB: выгрузка документов</title></head>
<body>
<form id="Form1" runat="server" enctype="multipart/form-data">
<asp:Label id="lbStatus" runat="server" />
<asp:DataGrid id="dgExportDocs" runat="server" />
<asp:HyperLink id="all" runat="server" Text="Все файлы (all.zip)" />
<table>
<tr id="minfinAccount" runat="server"><td><asp:Label id="Label1" runat="server" Text="Логин:" /><asp:TextBox id="tbUser" runat="server" />
<asp:Label id="Label2" runat="server" Text="Пароль:" /><asp:TextBox id="tbPassword" runat="server" TextMode="Password" />
<asp:Button id="btnSend" runat="server" Text="Отправить" OnClick="BtnSendClick" /></td></tr>
</table>
<asp:DataGrid id="dgAttachments" runat="server" OnItemCommand="ItemsGrid_Command">
<Columns><asp:ButtonColumn CommandName="delete" Text="Удалить" /></Columns>
</asp:DataGrid>
<asp:Label id="lbAddFile" runat="server" Text="Прикрепить файл:" /><input type="file" id="UploadedFile" runat="server" />
<asp:Button id="btnAdd" runat="server" Text="Добавить" OnClick="BtnAddClick" />
<br /><asp:Label id="lbResult" runat="server" />
</form>
<script type="text/javascript">
// кнопка "Отправить" в строке файла - отправка в минфин (btnSend)
document.getElementById('dgExportDocs') && (document.getElementById('dgExportDocs').onclick = function (e) {
    var t = (e || window.event).target || window.event.srcElement;
    if (t.type == 'submit') { document.getElementById('btnSend').click(); return false; }
});
</script>
</body>
</html>
