<%@ Page Language="C#" Inherits="WebDKS.FilterList" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtbar" Namespace="Infragistics.WebUI.UltraWebToolbar" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igmisc" Namespace="Infragistics.WebUI.Misc" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtxt" Namespace="Infragistics.WebUI.WebDataInput" Assembly="Infragistics.WebUI.WebDataInput.v11.1" %>
<html>
<head><title>Фильтр</title></head>
<body>
<form id="form1" runat="server">
<igtbar:UltraWebToolbar id="UltraWebToolbar1" runat="server" />
<igmisc:WebAsyncRefreshPanel id="WebAsyncRefreshPanel1" runat="server">
<igtbl:UltraWebGrid id="uwg" runat="server" />
</igmisc:WebAsyncRefreshPanel>
<asp:HiddenField id="hifi" runat="server" />
<igtxt:WebImageButton id="btOk" runat="server" Text="OK" OnClick="btOk_Click" />
<igtxt:WebImageButton id="btCancel" runat="server" Text="Отмена" />
</form>
<script type="text/javascript">
// отмеченные значения записываются в выборку (btOk_Click), окно закрывается после ответа
function SaveCondition() { __doPostBack('btOk', ''); }
function CancelCondition() { window.close(); }
</script>
</body>
</html>
