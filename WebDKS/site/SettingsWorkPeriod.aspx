<%@ Page Language="C#" Inherits="WebDKS.SettingsWorkPeriod" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtab" Namespace="Infragistics.WebUI.UltraWebTab" Assembly="Infragistics.WebUI.Controls" %>
<%@ Register TagPrefix="igtxt" Namespace="Infragistics.WebUI.WebDataInput" Assembly="Infragistics.WebUI.WebDataInput.v11.1" %>
<html>
<head><title>Настройки</title></head>
<body>
<form id="Form1" runat="server">
<igtab:UltraWebTab id="UltraWebTab1" runat="server" OnTabClick="UltraWebTab1TabClick">
<igtab:Tab runat="server" Key="Period" Text="Рабочий период">
<asp:CheckBox id="CbxAutoWork" runat="server" Text="Автоматически" /><br />
<asp:Label id="Label6" runat="server" Text="Год:" /> <igtxt:WebNumericEdit id="wneYear" runat="server" />
<asp:Label id="Label5" runat="server" Text="Период:" />
<asp:Button id="btnUp" runat="server" Text="&lt;" OnClick="BtnUpClick" />
<asp:DropDownList id="ddlPrd" runat="server">
<asp:ListItem>Год</asp:ListItem><asp:ListItem>I квартал</asp:ListItem><asp:ListItem>II квартал</asp:ListItem><asp:ListItem>III квартал</asp:ListItem><asp:ListItem>IV квартал</asp:ListItem>
<asp:ListItem>Январь</asp:ListItem><asp:ListItem>Февраль</asp:ListItem><asp:ListItem>Март</asp:ListItem><asp:ListItem>Апрель</asp:ListItem><asp:ListItem>Май</asp:ListItem><asp:ListItem>Июнь</asp:ListItem>
<asp:ListItem>Июль</asp:ListItem><asp:ListItem>Август</asp:ListItem><asp:ListItem>Сентябрь</asp:ListItem><asp:ListItem>Октябрь</asp:ListItem><asp:ListItem>Ноябрь</asp:ListItem><asp:ListItem>Декабрь</asp:ListItem>
</asp:DropDownList>
<asp:Button id="btnDown" runat="server" Text="&gt;" OnClick="BtnDownClick" />
<asp:CheckBox id="cbxAllPeriods" runat="server" Text="Все периоды" /><br />
<asp:Label id="Label1" runat="server" Text="Документов в списке:" /> <asp:TextBox id="docsInDocList" runat="server" /><br />
<asp:Label id="Label2" runat="server" Text="Записей в справочнике:" /> <asp:TextBox id="docsInDictionary" runat="server" /><br />
<asp:Label id="Label3" runat="server" Text="Строк в отчете:" /> <asp:TextBox id="docsInEditReport" runat="server" /><br />
<asp:Label id="Label4" runat="server" Text="Высота строки:" /> <asp:TextBox id="rowHeightInEditReport" runat="server" /><br />
<asp:CheckBox id="nstNumberingRow" runat="server" Text="Нумерация строк" /><br />
<asp:Button id="btnSave" runat="server" Text="Сохранить" OnClick="BtnSaveClick" /> <asp:Button id="btnClose" runat="server" Text="Закрыть" />
</igtab:Tab>
<igtab:Tab runat="server" Key="Organisations" Text="Организации">
<igtbl:UltraWebGrid id="uwg" runat="server" OnUpdateRow="UwgUpdateRow" OnPageIndexChanged="UwgPageIndexChanged" OnInitializeLayout="UwgInitializeLayout" />
<asp:Button id="btOrgSave" runat="server" Text="Сохранить" OnClick="BtnSaveClick" Enabled="false" /> <asp:Button id="btOrgClose" runat="server" Text="Закрыть" />
</igtab:Tab>
</igtab:UltraWebTab>
</form>
<script type="text/javascript">
function TestValueDiP(n) {
    var ids = ['docsInDocList', 'docsInDictionary', 'docsInEditReport', 'rowHeightInEditReport'], e = document.getElementById(ids[n]);
    if (/^\d+$/.test(e.value) && e.value > 0) return true;
    alert('Введите целое положительное число'); e.focus(); return false;
}
if (typeof closeWindow != 'undefined') window.close();
</script>
</body>
</html>
