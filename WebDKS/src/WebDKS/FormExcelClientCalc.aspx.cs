/*
 * Puts a hidden XCrypt ActiveX OBJECT tag into lbObj on every load. The codeBase comes from
 * Utils.GetXcryptCodeBase, and no-cache keeps the browser from reusing old markup.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

/// <summary>
/// Описание формы нужно для доступа к данным
/// </summary>
public class FormExcelClientCalc : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    /// <summary>
    /// Label.Text is written out as raw HTML, so the OBJECT markup set below becomes a real element
    /// on the page.
    /// </summary>
    protected Label lbObj;
    protected HtmlForm Form1;

    protected void Page_Load(object sender, System.EventArgs e){
        Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);				
		
        // CodeBase-элемент передачи данных в Excel
        lbObj.Text = "<OBJECT id=\"XCrypt\" style='DISPLAY: none' height='32' width='32' codeBase='" + 
            WebDKS.Utils.GetXcryptCodeBase(Server, Request) + 
            "' classid='CLSID:CF36DAF3-5B42-4BC0-8F1B-43AA7060802D'></OBJECT>";			
    }
}
