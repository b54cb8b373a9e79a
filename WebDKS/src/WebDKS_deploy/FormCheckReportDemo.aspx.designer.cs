namespace WebDKS
{
    public partial class FormCheckReportDemo
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lbDinInfo;
        protected global::System.Web.UI.HtmlControls.HtmlInputFile UploadedFile;
        protected global::System.Web.UI.WebControls.CheckBox exTotal;
        protected global::System.Web.UI.WebControls.Button btnSave;
        protected global::System.Web.UI.WebControls.Button btnHihSave;
        protected global::System.Web.UI.WebControls.Label lbInfo;
        protected global::System.Web.UI.WebControls.Label lbTitle;
        protected global::System.Web.UI.WebControls.DataGrid grid;
        protected global::System.Web.UI.WebControls.Label lbProtocol;
    }
}
