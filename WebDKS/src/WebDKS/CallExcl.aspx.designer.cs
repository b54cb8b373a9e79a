namespace WebDKS
{
    public partial class CallExcl
    {
        protected System.Web.UI.WebControls.Label lbObj;
    }
}
