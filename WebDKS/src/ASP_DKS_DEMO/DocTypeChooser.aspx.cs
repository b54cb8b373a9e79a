using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.SessionState;

namespace WebDKS
{
    public class DocTypeChooser : System.Web.UI.Page
    {
        protected HtmlForm Form1;

        /// <summary>
        /// The page routes by the class code of the navigator object named in "link". Unknown codes
        /// fall through to the document list.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            this.Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            string str = Request.QueryString["link"];
            string str2 = Request.QueryString["rn"];
            // A null class code becomes "", so str4 is never null here, and an empty code takes
            // the default redirect.
            string str3 = (SQLCommon.GetObjectClassCodeByNavigatorLink(str) ?? "").Trim().ToUpper();
            string str4 = str3;
            if (str4 != null)
            {
                if (!(str4 == "CLASS_SQLTREE_GROUP"))
                {
                    if ((str4 == "XNASTR_CLASS"))
                    {
                        string exp = Request["links"];
                        string exp2 = Request["orglink"];
                        string exp3 = Request.QueryString["linkSF"];
                        // Server.Transfer stays on the server. "links" and "orglink" come from
                        // Request, so they may also come from form fields or cookies. str2.Trim()
                        // throws if "rn" is absent.
                        Server.Transfer("Proxy.aspx?rn=" + str2.Trim() + "&code=" + str + "&link=0&links=" + exp + "&orglink=" + exp2 + "&linkSF=" + exp3);
                        return;
                    }
                    if ((str4 == "WEB_MAP"))
                    {
                        Response.Redirect("Maps.aspx?link=" + str);
                        return;
                    }
                }
                else
                {
                    // The tree editor receives the whole incoming query string unchanged.
                    Response.Redirect("EditTree.aspx?" + Request.QueryString.ToString());
                    return;
                }
            }
            Response.Redirect(string.Concat(new object[] { "ProcessDocumentList.aspx?link=", str, "&rn=", str2 }));
        }

        protected override void OnInit(EventArgs e)
        {
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}
