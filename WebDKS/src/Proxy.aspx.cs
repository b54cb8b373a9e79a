using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace WebDKS
{
	/// <summary>
	/// Summary description for Proxy.
	/// </summary>
	public class Proxy : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		public Page CurrentPage
		{
			get{return HttpContext.Current.Handler as Page;}
		}
		protected void Page_Load(object sender, System.EventArgs e)
		{
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            string code = Request["code"].ToString();
			string links=Request["links"];
			string orglink=Request["orglink"];
			string rn=Request["rn"];
			
			// связка с Структурированием
			string linksf = Request.QueryString["linkSF"];  // для шапка таблиц

			// Properties are cached under "Properties_" + code, with NavLink set to code, before
			// the request moves on to EditReport.aspx.
			ObjectProperties conditionProperties=ObjectProperties.GetObjectProperty(code);
			conditionProperties.NavLink = code;
			WSCache.Set(conditionProperties,"Properties_"+code);

            // связка с Структурированием
			Response.Redirect("EditReport.aspx?rn=" + rn + "&code=" + code + "&link=-1&links=" + links + "&orglink=" + orglink + "&linkSF=" + linksf);
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
        #endregion

	}
}
