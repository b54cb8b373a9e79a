using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.SessionState;

namespace WebDKS
{
    public class FormConfirmMessage : System.Web.UI.Page
    {
        protected Label lbMessage;
        protected Button btOK;
        protected Button btNO;
        protected HtmlForm form1;

        protected void Page_Load(object sender, System.EventArgs e)
        {
        	// The "m" text is re-encoded through code page 1251 and HTML-encoded before display. A
        	// missing "m" makes GetBytes throw.
        	lbMessage.Text = HttpUtility.HtmlEncode(Encoding.UTF8.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1251),Encoding.UTF8.GetBytes(Request.QueryString["m"]))));
            // The dialog hands back 0 or 1 through window.returnValue. Returning false stops the
            // button from posting back.
            btNO.Attributes["onclick"] = "window.returnValue = 0; self.close(); return false;";
            btOK.Attributes["onclick"] = "window.returnValue = 1; self.close(); return false;";
        }
    }
}
