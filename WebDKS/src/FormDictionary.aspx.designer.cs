namespace WebDKS
{
    public partial class FormDictionary
    {
        protected System.Web.UI.WebControls.ImageButton btGoBegin;
        protected System.Web.UI.WebControls.ImageButton btGoBack;
        protected System.Web.UI.WebControls.TextBox goPage;
        protected System.Web.UI.WebControls.ImageButton btGoNext;
        protected System.Web.UI.WebControls.ImageButton btGoEnd;
        protected System.Web.UI.WebControls.Label pagesInfo;
        protected System.Web.UI.WebControls.ImageButton btFilter;
        protected System.Web.UI.WebControls.ImageButton btSave;
        protected System.Web.UI.WebControls.ImageButton btGalka;
        protected Infragistics.WebUI.UltraWebNavigator.UltraWebMenu mGalka;
        protected System.Web.UI.WebControls.ImageButton btUnMark;
        protected System.Web.UI.WebControls.Label cptFilter;
        protected System.Web.UI.WebControls.Label countPages;
        protected System.Web.UI.WebControls.Label currentPage;
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;
        protected Infragistics.WebUI.WebDataInput.WebImageButton ibReturn;
        protected System.Web.UI.HtmlControls.HtmlForm dictForm;
    }
}
