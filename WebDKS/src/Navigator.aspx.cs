/*
 * Shows a navigation tree whose top level loads on the first request and whose child levels load
 * only when a node is expanded. Each load runs the web_navigator procedure for a parent link (-1
 * for the root), passes the XML result through XML/web_navigator.xsl, and feeds the output to the
 * tree. Every loaded node's Tag is copied into DataPath so the expand handler can read the link
 * back, and the type code left in ImageUrl is swapped for real image paths. View state lives in
 * the session, and AjaxPro methods give client script a node class lookup, logout and a zipped
 * export.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Infragistics.WebUI.UltraWebNavigator;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using AjaxPro;

namespace WebDKS
{
	/// <summary>
	/// Новый навигатор 
	/// </summary>
	public partial class Navigator : System.Web.UI.Page
	{
		protected Infragistics.WebUI.UltraWebNavigator.Style style1;
		/// <summary>
		/// Set in Page_Load on every request and read by InitWebForm for the hidden user name
		/// field.
		/// </summary>
		private UserID uid;
		protected System.Web.UI.WebControls.Label lbDate;
		protected System.Web.UI.WebControls.ImageButton btSet;
		protected System.Web.UI.WebControls.ImageButton btReturn;
		protected System.Web.UI.WebControls.ImageButton btHome;
		protected Infragistics.WebUI.UltraWebNavigator.UltraWebTree uwTree;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;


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
			this.style1 = new Infragistics.WebUI.UltraWebNavigator.Style();
			this.uwTree.DemandLoad += new Infragistics.WebUI.UltraWebNavigator.DemandLoadEventHandler(this.uwTree_DemandLoad);
		}
		#endregion

		/// <summary>
		/// View state comes from the session key "NavigatorState" rather than a hidden field, so
		/// every Navigator page view in one session restores whatever the last save stored.
		/// </summary>
		protected override object LoadPageStateFromPersistenceMedium()
		{
			object obj1 = Session["NavigatorState"];
			return obj1;
		}

		/// <summary>
		/// Session.Add overwrites the previous value under the same key.
		/// </summary>
		protected override void SavePageStateToPersistenceMedium(object viewState)
		{
			this.Session.Add("NavigatorState", viewState);
		}


		protected void Page_Load(object sender, System.EventArgs e)
		{
			//Настойка page-а на отказ от сохранения в кэше.
			this.Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);

			//Инициализация AjaxPro.
			AjaxPro.Utility.RegisterTypeForAjax(typeof(Navigator));


			uid = UserID.Current;
				
			// A missing user is handled on postbacks too, not only on the first request.
			if (!Page.IsPostBack || uid == null)
			{
                if (uid == null)
                {
                    // Response.Redirect with one argument ends the response, so the tree is never
                    // loaded for a missing user.
                    Response.Redirect(@"login.aspx");
                }

				TreeLoad();

				// With exactly one root node the tree is skipped and the user goes straight to
				// DocTypeChooser with that node's link; the random rn value makes each such URL
				// differ.
				if (uwTree.Nodes.Count == 1)
				{
					Random rnd = new Random();
					int num = rnd.Next();
					string rndString = num.ToString();
					Response.Redirect(@"DocTypeChooser.aspx?rn=" + rndString + "&link=" + uwTree.Nodes[0].Tag.ToString());
				}
			}
			// Runs on postbacks as well, after uid is known to be set.
			InitWebForm();
		}

		
		private void TreeLoad()
		{
			uwTree.ReadXmlDoc(GetData(-1), true, true);
			foreach (Node n in uwTree.Nodes)
				n.DataPath = ((Leaf)n).Tag.ToString();
			TreeInit(uwTree);
		}

		/// <summary>
		/// DataPath must hold an integer string, otherwise Convert.ToInt32 throws.
		/// </summary>
		private void uwTree_DemandLoad(object sender, WebTreeNodeEventArgs e)
		{
			int link = System.Convert.ToInt32(((Leaf)e.Node).DataPath);
			NodeLoad(e.Node, link);

			// Only the newly loaded children get images; the expanded node was already set when
			// its own level loaded.
			TreeInit(e.Node);
			e.Node.Expanded = true;
		}


		/// <summary>
		/// The loaded XML carries a type code in ImageUrl, as a number or a word, and both forms
		/// map to the same images: "1" or "FOLDER" gives folder.gif, and folder_open.gif when
		/// selected. Any other code falls to document.gif. The code is overwritten, so a node must
		/// pass through here only once; a second pass would see a path and hit the default.
		/// </summary>
		private void NodeInit(Node n)
		{
			switch (((Leaf)n).ImageUrl)
			{
				case "1":
				case "FOLDER":
					((Leaf)n).ImageUrl = "nodes/folder.gif";
					n.SelectedImageUrl = "nodes/folder_open.gif";
					break;
				case "2":
				case "DOCUMENT":
					((Leaf)n).ImageUrl = "nodes/document.gif";
					n.SelectedImageUrl = "nodes/document.gif";
					break;
				case "3":
					((Leaf)n).ImageUrl = "nodes/folder_open.gif";
					n.SelectedImageUrl = "nodes/folder_open.gif";
					break;
				case "4":
				case "DICTIONARY":
					((Leaf)n).ImageUrl = "nodes/dict.gif";
					n.SelectedImageUrl = "nodes/dict.gif";
					break;
				case "5":
					((Leaf)n).ImageUrl = "nodes/eod.gif";
					n.SelectedImageUrl = "nodes/eod.gif";
					break;
				case "6":
				case "REPORT":
					((Leaf)n).ImageUrl = "nodes/report.gif";
					n.SelectedImageUrl = "nodes/report.gif";
					break;
				case "7":
				case "NASTR":
					((Leaf)n).ImageUrl = "nodes/nastr1.gif";
					n.SelectedImageUrl = "nodes/nastr1.gif";
					break;
				case "8":
				case "ALL_USER_REPORT":
					((Leaf)n).ImageUrl = "nodes/report_all_user.gif";
					n.SelectedImageUrl = "nodes/report_all_user.gif";
					break;
				case "9":
					((Leaf)n).ImageUrl = "nodes/report_user.gif";
					n.SelectedImageUrl = "nodes/report_user.gif";
					break;
				case "12":
				case "REPORT_QUERY":
					((Leaf)n).ImageUrl = "nodes/report_query.gif";
					n.SelectedImageUrl = "nodes/report_query.gif";
					break;
				case "13":
				case "GRAPH":
					((Leaf)n).ImageUrl = "nodes/diagram.gif";
					n.SelectedImageUrl = "nodes/diagram.gif";
					break;
				case "16":
					((Leaf)n).ImageUrl = "nodes/arm.gif";
					n.SelectedImageUrl = "nodes/arm.gif";
					break;
				default:
					((Leaf)n).ImageUrl = "nodes/document.gif";
					n.SelectedImageUrl = "nodes/document.gif";
					break;
			}
		}

		/// <summary>
		/// Covers direct children only; deeper levels are handled as they load on demand.
		/// </summary>
		private void TreeInit(Node n)
		{
			foreach (Node tn in n.Nodes)
				NodeInit(tn);
		}
		private void TreeInit(UltraWebTree t)
		{
			foreach (Node tn in t)
				NodeInit(tn);
		}



		/// <summary>
		/// Reads one child level under n and copies each child's Tag into DataPath, as TreeLoad
		/// does for the root.
		/// </summary>
		private void NodeLoad(Node n, int link)
		{
			((Leaf)n).ReadXmlDoc(GetData(link));

			foreach (Node tn in n.Nodes)
				((Leaf)tn).DataPath = ((Leaf)tn).Tag.ToString();
		}

		private XmlDocument GetData(int link)
        {
			// The link and DKSConst.WEB_VERSION are formatted into the call text; -1 asks for the
			// root level.
			string queryStr = string.Format("exec web_navigator {0}, '{1}'", link, DKSConst.WEB_VERSION);
			XmlDocument xd1 = SQLCommon.ExecuteXmlDocument(queryStr);
			string xslFile = Server.MapPath(@"XML/web_navigator.xsl");
			XmlDocument retXD = new XmlDocument();
			TransformXmlDoc(ref xd1, xslFile, ref retXD);
			return retXD;
		}



		/// <summary>
		/// Like TransformXmlDoc, but the whole reader is first read into an XPathDocument.
		/// </summary>
		public void TransformXmlR(ref System.Xml.XmlReader xr, string xslFile, ref XmlDocument retXD)
		{
			System.Xml.Xsl.XslTransform xslt = new System.Xml.Xsl.XslTransform();
			xslt.Load(xslFile);

			System.Xml.XPath.XPathDocument xpathdoc = new System.Xml.XPath.XPathDocument(xr);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			StringWriter stringWriter = new StringWriter(sb);
			xslt.Transform(xpathdoc, null, stringWriter, null);
			retXD.LoadXml(stringWriter.ToString());
		}

		/// <summary>
		/// The stylesheet is loaded from disk on every call. The output is written to a string and
		/// parsed again, so it must be a well-formed single-root document or LoadXml throws; retXD
		/// is filled in place.
		/// </summary>
		public void TransformXmlDoc(ref System.Xml.XmlDocument xd, string xslFile, ref XmlDocument retXD)
		{
			System.Xml.Xsl.XslTransform xslt = new System.Xml.Xsl.XslTransform();
			xslt.Load(xslFile);

			System.Xml.XPath.XPathNavigator xpathnav = xd.CreateNavigator();
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			StringWriter stringWriter = new StringWriter(sb);
			xslt.Transform(xpathnav, null, stringWriter, null);
			retXD.LoadXml(stringWriter.ToString());
		}

		private void InitWebForm()
		{
			uwTree.JavaScriptFilename = @"ks_scripts/ig/ig_webtree.js";
			uwTree.JavaScriptFileNameCommon = @"ks_scripts/ig/ig_shared.js";
			uwTree.ImageDirectory = @"ks_images";
			uwTree.Font.Size = FontUnit.Point(8);
			uwTree.Font.Name = "Verdana";

			// Client script gets the user as "Name [Account]".
			ClientScript.RegisterHiddenField("hiddenUserName", uid.Name+" ["+ uid.UserAccount+"]");
			// Each button's onclick returns false, so the image buttons never post back.
			btSet.Attributes["onclick"] = "MakeSettings('navigator');return false;";
			btHome.Attributes["onclick"] = "Logout(); return false;";
			btReturn.Attributes["onclick"] = "window.location = 'FormNews.aspx'; return false;";
			btSet.ImageUrl = @"ks_images\tools.png";
			btHome.ImageUrl = @"ks_images\lock.png";
			lbDate.Text = Utils.UserPeriodAndData;
		}

		[AjaxPro.AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string GetNodeClass(string link)
        {
			string objCode = SQLCommon.GetObjectClassCodeByNavigatorLink(link);
			// The lookup above runs for every link, but these two links return their own trimmed
			// upper-case text, e.g. " report_svod_static " gives "REPORT_SVOD_STATIC". Other links
			// return the trimmed class code, or "" when the lookup gives null.
			if (string.Equals(link.ToUpper().Trim(), "REPORT_SVOD_STATIC") || string.Equals(link.ToUpper().Trim(), "WEB_RRO_DICT_EXPORT"))
				return link.ToUpper().Trim();
			else
				return (objCode ?? "").Trim();

		}

		/// <summary>
		/// Returns "OK" on success, otherwise the exception message, which the caller must tell
		/// apart from "OK".
		/// </summary>
		[AjaxPro.AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string Logout()
		{
			try
			{
				ConnectionsList.RemoveUserFromConnectionsList(UserID.Current);

				UserID.Current = null;
				if (File.Exists(WSCache.Path("uid")))
					File.Delete(WSCache.Path("uid"));
				return "OK";
			}
			catch (Exception e)
			{
				Logger.ERROR("Ошибка при выходе из системы: " + e.Message);
				return e.Message;
			}
		}

		[AjaxPro.AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string RroDictExport()
        {
            try
			{
				// The batch runs RN_GET_VIEW_PERIOD into output variables and selects them as one
				// row; only the first column, the year, is used.
				string SQL = "declare @iYear int, @iPeriod int, @bAllPeriod bit "
					+ "exec RN_GET_VIEW_PERIOD @iYear output , @iPeriod output , @bAllPeriod  output "
					+ "select @iYear, @iPeriod, @bAllPeriod ";
				DataSetInfo res1 = SQLCommon.ExecuteDataSetByDataReader(SQL);
				// Each empty-result case throws the same message, which the catch below turns into
				// "ERR".
				if (res1 == null)
					throw new Exception("Сервер не вернул данные.");
				if (res1.Data == null)
					throw new Exception("Сервер не вернул данные.");
				if (res1.Data.Tables.Count == 0)
					throw new Exception("Сервер не вернул данные.");
				if (res1.Data.Tables[0].Rows.Count == 0)
					throw new Exception("Сервер не вернул данные.");
				int year = Convert.ToInt32(res1.Data.Tables[0].Rows[0][0].ToString().Trim());

				// Year Y is passed as the text 'Y1231'.
				SQL = string.Format("exec RT_EXPORT_RRO_ALL '{0}1231'", year);
				DataSet dsTemp = SQLCommon.ExecuteDataSet(SQL);

				System.Text.StringBuilder msgBuilder = new System.Text.StringBuilder();
				// The first column of each returned row becomes one line of the text file.
				foreach (DataRow dr in dsTemp.Tables[0].Rows)
				{
					msgBuilder.AppendLine(dr[0].ToString());
				}

				// Each user's export goes to its own folder under the temp folder, named after the
				// user.
				string pathToDir = UserID.TempFolder + "\\data\\rro\\" + UserID.Current.Name;
				string pathToFile = pathToDir + "/rro_dictionary_" + year + ".txt";

				DirectoryInfo directory = new DirectoryInfo(pathToDir);
				if (directory.Exists == false)
				{
					directory.Create();
				}


				// FileMode.Create replaces an earlier export for the same year; the text is
				// written as windows-1251.
				FileStream fs = new FileStream(pathToFile, FileMode.Create);
				StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.GetEncoding("windows-1251"));
				sw.Write(msgBuilder.ToString());
				sw.Close();
				fs.Close();

				// The zip is written into the same folder as the text file.
				Zipper.compress(pathToDir + "/rro_dictionary_" + year + ".zip", pathToDir, false, "rro_dictionary_" + year + ".txt");

				// The returned URL mirrors the folder path below the user's server address.
				string serverPath = UserID.Current.RealServerAddress + "/TEMP/data/rro/" + UserID.Current.Name;

				string res = serverPath + "/rro_dictionary_" + year + ".zip";

				return res;
			}
			catch (Exception ex)
			{
				// Details are only logged; the caller gets just "ERR".
				Logger.ERROR("Ошибка RroDictExport: " + ex.Message);
				return "ERR";
			}
        }
	}
}
