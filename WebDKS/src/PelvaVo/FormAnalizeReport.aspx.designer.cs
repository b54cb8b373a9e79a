namespace PelvaVo
{
    public partial class FormAnalizeReport
    {
        protected global::System.Web.UI.WebControls.ImageButton btToExcel;
        protected global::System.Web.UI.WebControls.ImageButton btClose;
        protected global::System.Web.UI.WebControls.DropDownList dlTables;
        protected global::System.Web.UI.WebControls.DropDownList dlRows;
        protected global::System.Web.UI.WebControls.Label lbKbk;
        protected global::System.Web.UI.WebControls.DropDownList dlKbk;
        protected global::Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
    }
}
