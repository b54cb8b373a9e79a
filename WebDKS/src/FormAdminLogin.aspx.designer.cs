namespace WebDKS
{
    public partial class FormAdminLogin
    {
        protected System.Web.UI.WebControls.TextBox tbUser;
        protected System.Web.UI.WebControls.TextBox tbPassword;
        protected System.Web.UI.WebControls.TextBox tbServer;
        protected System.Web.UI.WebControls.TextBox tbDataBase;
        protected System.Web.UI.WebControls.Button btOK;
        protected System.Web.UI.WebControls.Button btVersion;
        protected System.Web.UI.HtmlControls.HtmlForm Form2;
    }
}
