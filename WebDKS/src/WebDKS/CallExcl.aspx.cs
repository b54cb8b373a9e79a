/*
 * Writes a hidden 32x32 ActiveX object tag into lbObj on each load. Its codeBase comes from
 * Utils.GetXcryptCodeBase for the current request, and caching of the response is turned off.
 */
using System;
using System.Web;

namespace WebDKS
{
public partial class CallExcl : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        lbObj.Text = string.Format("<OBJECT id=\"XCrypt\" style='DISPLAY: none' height='32' width='32' codeBase='{0}' classid='CLSID:CF36DAF3-5B42-4BC0-8F1B-43AA7060802D'></OBJECT>", Utils.GetXcryptCodeBase(Server, Request));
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
