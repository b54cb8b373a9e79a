namespace WebDKS
{
    public partial class success
    {
        protected System.Web.UI.WebControls.Button btClose;
    }
}
