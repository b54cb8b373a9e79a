/*
 * Builds a news item page from posted form values, putting the author and date into heading tags
 * and the body text into a literal, with each value HTML-encoded.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using WebDKS;
using System.Data.SqlClient;

/// <summary>
/// Сводная информация новости
/// </summary>
public class OperNews : System.Web.UI.Page
{
    protected Label lbAuthor;
    protected Label lbDate;
    protected Literal lBody;
    protected HtmlForm form1;

    protected void Page_Load(object sender, EventArgs e)
    {
        string rn = Request.Form["rn"];
        object msg = WebDKS.WSCache.Get("opermsg_" + rn);
        // Only the posted value is encoded, so the h1 wrapper still renders as markup. A missing
        // field gives an empty heading, because a null value concatenates as an empty string.
        lbAuthor.Text = "<h1>" + HttpUtility.HtmlEncode(Request.Form["auth"]) + "</h1>";
        lbDate.Text = "<h2>" + HttpUtility.HtmlEncode(Request.Form["date"]) + "</h2>";
        lBody.Text = HttpUtility.HtmlEncode(Request.Form["text"]);
    }
}
