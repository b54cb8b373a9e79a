namespace WebDKS
{
    public partial class EditTree
    {
        protected Infragistics.WebUI.UltraWebNavigator.UltraWebTree uwTree;
        protected System.Web.UI.WebControls.Label lbDate;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
        protected System.Web.UI.WebControls.Label pageTitle;
    }
}
