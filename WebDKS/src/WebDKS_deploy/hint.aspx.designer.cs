namespace WebDKS
{
    public partial class Hint
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm hintForm;
        protected global::System.Web.UI.WebControls.CheckBox cbxShow;
        protected global::System.Web.UI.WebControls.Button btClose;
    }
}
