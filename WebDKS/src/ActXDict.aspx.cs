/*
 * Shows a dictionary picker page. Page_Load builds an ActXDictionary from query-string values,
 * falling back to WSCache entries for dap and oc, and stores it in WSCache under "xDict". The same
 * request writes the dictionary's file name, user filter and column lists into hidden fields and
 * JavaScript arrays for the client script. The AjaxPro methods SaveFilter and RefreshDictionary
 * later read that cached object back, so Page_Load must have run in the same WSCache scope before
 * either is called.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebGrid;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;
using AjaxPro;

namespace WebDKS
{
	/// <summary>
	/// Summary description for ActXDict.
	/// </summary>
	public partial class ActXDict : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.ImageButton btFilter;
		protected System.Web.UI.WebControls.ImageButton btRefresh;
		protected System.Web.UI.WebControls.Label cptFilter;
		protected System.Web.UI.HtmlControls.HtmlForm ActXDictForm;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			Utility.RegisterTypeForAjax(typeof(WebDKS.ActXDict));

			bool fromView = Request.QueryString["fv"] != null;
			string my_uidStr = Request.QueryString["dap"] ?? WSCache.Get("DictionaryAddParameter") as string;
			string objCode = Request.QueryString["oc"] ?? WSCache.Get("objCode") as string;
			string docDefID = Request.QueryString["od"];
			string parentWND = Request.QueryString["wp"];


			btFilter.Attributes["onclick"] = "SetFilter(); return false;";
			btRefresh.Attributes["onclick"] = "RefreshDictionary(); return false;";

			ActXDictionary xDict = new ActXDictionary(objCode, my_uidStr, docDefID);


			// Cached so that Ajax calls on later requests can reach this instance.
			WSCache.Set(xDict, "xDict");
			FilterInitialization(xDict);

			Utils.CreateHiddenField("RealServerAddress", UserID.GetUID().RealServerAddress, this.Controls);
			Utils.CreateHiddenField("FileName", xDict.m_fileName, this.Controls);
			Utils.CreateHiddenField("UserFilter", xDict.UserFilter, this.Controls);
			Utils.CreateHiddenField("ShowColumns", xDict.m_colToShow, this.Controls);
			Utils.CreateHiddenField("TitlesColumns", xDict.m_colHeadersToShow, this.Controls);


			RegisterArrayDeclaration("colsToReturn", xDict.m_jsColsToReturn);
			RegisterArrayDeclaration("elementsInto", xDict.m_jsElementsInto);



		}

		/// <summary>
		/// Shows a red caption when the user filter has at least one entry with a value. UserFilter
		/// is a list of "column#value" entries separated by ';'. For "A#;B#5;" the trailing ';' is
		/// trimmed, "A#" has an empty value and "B#5" has "5", so the caption appears.
		/// </summary>
		private void FilterInitialization(ActXDictionary xDict)
		{
			bool filter_assigned = false;
			if (xDict.UserFilter != null)
			{
				string uf = xDict.UserFilter.Trim().TrimEnd(new char[] { ';' });
				string[] uf_columns = uf.Split(new char[] { ';' });
				foreach (string s in uf_columns)
				{
					if (s != null && s != "")  
					{
						string[] cols = s.Split(new char[] { '#' });
						if (cols[1] != null && cols[1] != "")
						{
							filter_assigned = true;
							break;
						}
					}

				}
			}

			if (filter_assigned)
			{
				cptFilter.Text = "Применен фильтр";
				cptFilter.ForeColor = System.Drawing.Color.Red;
			}
			else
				cptFilter.Text = "";
		}

		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string SaveFilter(string sFilter)
		{
			try
			{
				ActXDictionary xDict = WSCache.Get("xDict") as ActXDictionary;
				string s = UserID.TempFolder + @"/" + "DICTIONARY/FILTER/" + xDict.m_fileName;
				// Writes the filter text to a file named after the cached dictionary's m_fileName,
				// in the DICTIONARY/FILTER subfolder of the user's temp folder.
				DocumentFiles.SaveTextToFile(xDict.m_fileName, UserID.TempFolder + @"/" + "DICTIONARY/FILTER", sFilter);
			}
			catch (Exception e)
			{
				// Single quotes are stripped from the message. Any failure, including a missing
				// cached dictionary, is reported as text instead of "OK".
				return e.Message.Replace("'", "");
			}
			return "OK";
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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

		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string RefreshDictionary()
		{
			try
			{
				ActXDictionary xDict = WSCache.Get("xDict") as ActXDictionary;
				// Reloads the data and caches the object again under the same key.
				xDict.RefreshData();
				WSCache.Set(xDict, "xDict");
			}
			catch (Exception e)
			{
				return e.Message.Replace("'", "");
			}
			return "OK";
		}
	}
}
