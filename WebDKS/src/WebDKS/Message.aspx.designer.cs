namespace WebDKS
{
    public partial class Message
    {
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;
        protected System.Web.UI.WebControls.Button btClose;
        protected System.Web.UI.WebControls.Button btToExcel;
        protected System.Web.UI.WebControls.Literal Literal1;
    }
}
