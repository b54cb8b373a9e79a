/*
 * A small popup page. It puts the lsf request value into a hidden field, disables cbxShow when
 * show=1, and makes btClose close the window on the client without a postback.
 */
using System;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace WebDKS
{
    public partial class Hint : System.Web.UI.Page
    {
        #region Page events

        protected void Page_Load(object sender, EventArgs e)
        {
            string lsf = Request["lsf"];
            if (!string.IsNullOrEmpty(lsf))
            {
                Page.ClientScript.RegisterHiddenField("lsf",lsf);
            }

            string show = Request["show"];
            if (string.Equals(show, "1"))
            {
                cbxShow.Enabled = false;
            }

            btClose.Attributes["onclick"] = "self.close();return false;";
        }

        #endregion
    }
}
