<%@ Page Language="C#" Inherits="WebDKS.Maps" %>
<%@ Register TagPrefix="igtbl" Namespace="Infragistics.WebUI.UltraWebGrid" Assembly="Infragistics.WebUI.Controls" %>
<html>
<head><title>Карта</title></head>
<body>
<form id="Form1" runat="server">
<asp:ImageButton id="btHome" runat="server" /> <asp:ImageButton id="btSet" runat="server" />
<asp:Label id="lbDocumentName" runat="server" /> <asp:Label id="lbDate" runat="server" /><br />
<asp:Image id="Map" runat="server" /><br />
<asp:Label id="KoordXY" runat="server" />
<asp:HyperLink id="HyperLink1" runat="server" /> <asp:HyperLink id="HyperLink2" runat="server" />
<asp:Button id="ReportSettings" runat="server" Visible="false" />
<igtbl:UltraWebGrid id="UWG" runat="server" />
</form>
<script type="text/javascript">
function MapPoint() { var e = window.event; return { x: e.offsetX, y: e.offsetY }; }
function MapsClick() {
    var p = MapPoint(), res = WebDKS.Maps.ClickMouseButton(p.x, p.y);
    if (res.value) window.location = res.value;
}
function MapsMouseMove() {
    var p = MapPoint(), res = WebDKS.Maps.GetRaionName(p.x, p.y);
    document.getElementById('KoordXY').innerText = p.x + ', ' + p.y + ': ' + (res.value || '').replace(/\|/g, ' ');
}
function CellClick(link, linkObjCode) { window.location = 'ProcessDocumentList.aspx?link=' + linkObjCode + '&nodeLink=' + link; }
function Login() { window.location = 'login.aspx'; }
function MakeSettings() { window.open('SettingsWorkPeriod.aspx'); }
</script>
</body>
</html>
