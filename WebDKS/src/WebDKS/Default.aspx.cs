/*
 * A page with no server-side behaviour: Page_Load is empty, and OnInit only calls an empty
 * InitializeComponent before the base OnInit.
 */
using System;
using System.Web.UI.WebControls;

namespace WebDKS
{
    public partial class _default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }
    }
}
