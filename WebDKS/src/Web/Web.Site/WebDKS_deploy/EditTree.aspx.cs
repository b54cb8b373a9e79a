using System;
using System.Data;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using AjaxPro;
using Microsoft.ApplicationBlocks.Data;
 using System.IO;

namespace WebDKS
{
    public partial class EditTree : System.Web.UI.Page
	{
		/// <summary>
		/// Page state is keyed by the "rn" query value, so several trees can be open in one session
		/// without overwriting each other.
		/// </summary>
		private DocumentTree m_docTree;
		private string m_link;
		private string m_formCode;
		private string m_rn;

		protected void Page_Load(object sender, System.EventArgs e)
		{
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			AjaxPro.Utility.RegisterTypeForAjax(typeof(EditTree));
			
			m_rn = Request.QueryString["rn"];
			m_link = Request.QueryString["link"];				// link для дерева

			string link4SF = Request.QueryString["LinkSF"];		// link для отчетной формы
			string code    = Request.QueryString["code"];		// Код объекта дерева - 'LP_WEB' и т.д.
			m_formCode     = Request.QueryString["fc"];			// Код открываемой формы 'data_str' и т.д.

			WSCache.Set(m_link, "link" + m_rn);
			WSCache.Set(link4SF, "LinkSF" + m_rn);
            this.ClientScript.RegisterHiddenField("debugState", ConfigurationManager.AppSettings["debugState"]);
            this.lbDate.Attributes["onclick"] = "OpenTableForTest();return false;";//вызов диалога показа таблицы используемого класса журналов
            Logger.DEBUG(String.Format("Зашли в дерево EditTree :: postback={0}, link={1}, LinkSF={2}, code={3}, formCode={4}",
                this.IsPostBack, m_link, link4SF, code, m_formCode));

            // Response.Redirect(string) ends the response, so the tree code below is not reached
            // for a user who is not logged in.
            if (UserID.Current == null)
				Response.Redirect("login.aspx");

			try
			{
				if (Utils.IsStringEmpty(m_link))
					throw new Exception("EditTree: пустой линк");

				// The tree is built only on the first request. Postbacks reuse the instance cached
				// under "DocumentTree"+rn, and InitWebForm does no work for them.
				if (!IsPostBack)
				{
					// With LinkSF the tree is built from the object link tied to a report form;
					// otherwise it is built from the navigation link.
					if (!Utils.IsStringEmpty(link4SF))
					{
                        Logger.DEBUG(String.Format("EditTree: создаю docTree, DocumentTree.CreateDocumentTreeFromObjectLink(link={0}, LinkSF={1})", m_link, link4SF) );
						m_docTree = DocumentTree.CreateDocumentTreeFromObjectLink(m_link, link4SF);
					}
					else
					{
                        Logger.DEBUG(String.Format("EditTree: создаю docTree, DocumentTree.CreateDocumentTreeFromObjectLink(link={0})", m_link) );
						m_docTree = DocumentTree.CreateDocumentTreeFromNavLink(m_link);
					}
                    Logger.DEBUG("EditTree: создан docTree");

					WSCache.Set(m_docTree, "DocumentTree" + m_rn);
					// This key has no rn suffix, so the last tree opened in the session decides
					// its value.
					WSCache.Set(m_docTree.properties, "Properties");
				}
				else
				{
					m_docTree = WSCache.Get("DocumentTree" + m_rn) as DocumentTree;
                    Logger.DEBUG("EditTree:: извлекли docTree из сессии");
				}

				InitWebForm();
			}
			catch(Exception ex)
			{
				// The original exception is logged and replaced by a new one carrying its message
				// in brackets.
				string outMessage = String.Format("Ошибка EditTree.Page_Load() [{0}]", ex.Message);
				Logger.ERROR(outMessage);
				throw new Exception(outMessage);
			}
		}

		private void InitWebForm()
		{
			try
			{
                if (!IsPostBack)
                {
                    Logger.DEBUG("Начало установки тулбара EditTree.InitWebForm()");
                    foreach (ToolbarButton toolButton in m_docTree.toolBar)
                    {
                        ImageButton imBtn = new ImageButton();
                        imBtn.ToolTip = toolButton.Tooltip;
                        imBtn.ImageUrl = "ks_images\\" + toolButton.ICON;
                        imBtn.Attributes["onclick"] = toolButton.WebScript;
                        imBtn.ID = toolButton.Code;
                        this.PlaceHolder1.Controls.Add(imBtn);
                        Logger.DEBUG(String.Format("EditTree.InitWebForm() добавлена кнопка [{0} :: {1} :: {2} :: {3}]", imBtn.ToolTip, imBtn.ImageUrl, toolButton.WebScript, imBtn.ID));
                    }
                    Logger.DEBUG("Конец установки тулбара EditTree.InitWebForm()");

                    this.TreeLoad();
                    // A single root with children is expanded automatically, except for the
                    // report_forms_tables and RN_WEB_KONS trees.
                    if (this.uwTree.Nodes.Count == 1)
                    {
                        if (!Utils.IsStringsEqual(m_link, "report_forms_tables")
                            && !Utils.IsStringsEqual(m_link, "RN_WEB_KONS") && uwTree.Nodes[0].ShowExpand)
                        {
                            TreeLoad(uwTree.Nodes[0]);
                            uwTree.ExpandAll();
                        }
                    }
                    // An RN_WEB_KONS tree with one root goes straight to EditReport with that root
                    // as the link list. Redirect(url, false) does not end the response, so the
                    // setup below still runs.
                    if (this.uwTree.Nodes.Count == 1 && Utils.IsStringsEqual(m_link, "RN_WEB_KONS")) 
                    {
                        string link4SF = Request.QueryString["LinkSF"];
                        string link = ((Infragistics.WebUI.UltraWebNavigator.Leaf)(this.uwTree.Nodes[0])).DataPath;
                        string url = "EditReport.aspx?rn=" + m_rn + "&code=RN_WEB_KONS&link=" + link4SF + "&links=" + link + "&message=Пожалуйста, подождите, идет загрузка...";
                        Response.Redirect(url, false);
                    }
                    setFields();
                    // && binds before ||, so checkboxes appear for the tables tree only when
                    // showCheckboxesInTablesTree is "true", and always for RN_WEB_KONS.
                    this.uwTree.CheckBoxes =
                        Utils.IsStringsEqual(m_link, "report_forms_tables") && string.Equals(ConfigurationManager.AppSettings["showCheckboxesInTablesTree"], "true") ||
                        Utils.IsStringsEqual(m_link, "RN_WEB_KONS");
                    this.uwTree.JavaScriptFilename = @"ks_scripts/ig/ig_webtree.js";
                    this.uwTree.JavaScriptFileNameCommon = @"ks_scripts/ig/ig_shared.js";
                    this.uwTree.ImageDirectory = "ks_images";
                    this.uwTree.Font.Size = FontUnit.Point(8);
                    this.uwTree.Font.Name = "Verdana";
                }
			}
			catch(Exception ex)
			{
				string outMessage = String.Format("Ошибка EditTree.InitWebForm() [{0}]", ex.Message);
				Logger.ERROR(outMessage);
				throw new Exception(outMessage);
			}
		}

		private void setFields()
		{
			this.ClientScript.RegisterHiddenField("hrn", m_rn);
			this.ClientScript.RegisterHiddenField("hihDocCode", m_docTree.properties.Code.Trim());
			this.ClientScript.RegisterHiddenField("hihNavLink", m_docTree.properties.NavLink);
			this.ClientScript.RegisterHiddenField("hihDocLink", m_docTree.properties.Link);
			this.ClientScript.RegisterHiddenField("hihDocName", m_docTree.properties.Name);
			this.ClientScript.RegisterHiddenField("hiddenUserName", String.Format("{0} [{1}]", UserID.GetUID().Name, UserID.GetUID().UserAccount));
			this.ClientScript.RegisterHiddenField("hiddenCloseCode", m_docTree.CloseCode.ToLower());
			this.ClientScript.RegisterHiddenField("hiddenLinkSF", m_docTree.LinkSF);
			this.ClientScript.RegisterHiddenField("hiddenFormCode", m_formCode);
            if (!Utils.IsStringEmpty(Request.QueryString["ac"]))
                this.ClientScript.RegisterHiddenField("hiddenAccess", Request.QueryString["ac"]);
            if (!Utils.IsStringEmpty(Request.QueryString["nm"]))
            { 
                // The name's UTF-8 bytes are re-encoded to code page 1251 and the result is read
                // back as UTF-8 before it is stored in hOrgName.
                string name = System.Text.Encoding.UTF8.GetString(
                    System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(1251), System.Text.Encoding.UTF8.GetBytes(Request.QueryString["nm"]))); 
                this.ClientScript.RegisterHiddenField("hOrgName", name);
            }
			this.lbDate.Text = Utils.UserPeriodAndData;
            // This comparison is exact after Trim. These links take the title from "td", falling
            // back to the tree name when td is empty or encoding it throws.
            if (m_link.Trim() == "REPORT_TEXT" || m_link.Trim() == "FORMRRO_EDIT" || m_link.Trim() == "FORM14_EDIT" || m_link.Trim() == "REPORT_FORMS_TABLE_MONIT" || m_link.Trim() == "REPORT_FORMS_TABLES")
            {
                try
                {
                    string tableCode = Utils.EncodeUrlString(Request.QueryString["td"]);
                    pageTitle.Text = string.IsNullOrEmpty(tableCode) ? m_docTree.properties.Name : tableCode;
                }
                catch
                {
                    pageTitle.Text = m_docTree.properties.Name;
                }
            }
            else
            {
                pageTitle.Text = m_docTree.properties.Name;
            }
		}

		private void TreeLoad()
		{
			// Root level is requested as "0".
			this.TreeLoad(null);
		}

        private void TreeLoad(Infragistics.WebUI.UltraWebNavigator.Node node)
        {
            try
            {
                Logger.DEBUG("Начало EditTree.TreeLoad(Node node)");
                DataTable dtTemp = (node == null)
                    ? m_docTree.GetNodeLevel("0")
                    : m_docTree.GetNodeLevel(((Infragistics.WebUI.UltraWebNavigator.Leaf)node).DataPath);
                // When a node has no children, a disabled text node is added so the expanded
                // branch is not left blank.
                if (node != null && dtTemp.Rows.Count == 0)
                {
                    Infragistics.WebUI.UltraWebNavigator.Node newNode = new Infragistics.WebUI.UltraWebNavigator.Node();
                    newNode.Text = "<i>Скрытый список. Нет прав для просмотра подведомственных организаций (бюджетов)</i>";
                    newNode.Enabled = false;
                    node.Nodes.Add(newNode);
                }
                foreach (DataRow dataRow in dtTemp.Rows)
                {
                    // The key column is named by CloseCode. Its value becomes DataPath and the
                    // start of Tag.
                    String linkValue = dataRow[m_docTree.CloseCode].ToString().Trim();
                    String nodeText = ValidateName(dataRow["name"].ToString().Trim());
                    String img_id = dataRow["image_id"].ToString().Trim();
                    // Roots are added with text and key in one call. Children are created bare,
                    // then given text and attached below.
                    Infragistics.WebUI.UltraWebNavigator.Node newNode = (node == null) ?
                        this.uwTree.Nodes.Add(nodeText, linkValue) :
                        new Infragistics.WebUI.UltraWebNavigator.Node();
                    if (nodeText.IndexOf("<b>") != -1 || nodeText.IndexOf("<B>") != -1)
                        newNode.Style.Font.Bold = true;
                    if (node != null)
                    {
                        newNode.Text = nodeText;
                        node.Nodes.Add(newNode);
                    }
                    // HasChildren > 0 shows the expand sign; children are fetched later through
                    // uwTree_DemandLoad.
                    newNode.ShowExpand = Convert.ToInt32(dataRow["HasChildren"]) > 0;
                    newNode.DataPath = linkValue;
                    if (m_link.Equals("RN_WEB_KONS"))
                    {
                        // For RN_WEB_KONS, Tag holds every column value followed by '|', as in
                        // "12|Name|0|". Other trees use "key@tablesCount".
                        newNode.Tag = "";
                        for (int i = 0; i < dtTemp.Columns.Count; i++)
                        {
                            newNode.Tag += dataRow[i].ToString().Trim() + '|';
                        }
                        newNode.Checked = dataRow["CHECKED"].ToString() == "1";
                    }
                    else
                        newNode.Tag = linkValue + "@" + m_docTree.RetTablesCount;

                    // An image_id of "0" keeps the tree's default icon.
                    if (img_id != "0")
                    {
                        newNode.ImageUrl = "nodes/" + img_id;
                        newNode.SelectedImageUrl = "nodes/" + img_id;
                    }
                }
                Logger.DEBUG("Конец EditTree.TreeLoad(Node node)");
            }
            catch (Exception ex)
            {
                string outMessage = String.Format("Ошибка EditTree.TreeLoad() [{0}]", ex.Message);
                Logger.ERROR(outMessage);
                throw new Exception(outMessage);
            }
        }

		/// <summary>
		/// Collapses doubled quotes, repeating until the length stops changing. Four quotes become
		/// two, then one.
		/// </summary>
		private string ValidateName(string stName)
		{
			string f = stName;
			while(true)
			{
				String old_len = String.Format("{0}", f.Length);
				f = f.Replace("\"\"", "\"");
				String new_len = String.Format("{0}", f.Length);
				if(old_len != new_len) continue;
				else break;
			}
			return f;
		}

		private void uwTree_DemandLoad(object sender, Infragistics.WebUI.UltraWebNavigator.WebTreeNodeEventArgs e)
		{
			this.TreeLoad(e.Node);
		}

        /// <summary>
        /// Stores the link list under "Links_" plus a random key, after removing the trailing
        /// comma. The client uses the returned key to find it.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string SaveLinksInSession(string stLinks)
        {
            Random rnd = new Random();
            int key = rnd.Next();
            string RemKey = key.ToString();

            stLinks = stLinks.TrimEnd(',');
            WSCache.Set(stLinks, "Links_" + RemKey);

            return RemKey;
        }

		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string ComputeTotal(string stLinks, string formLink)
		{
            Logger.INFO(String.Format("Начало ComputeTotal(stLinks, formLink) \r\n {0}::{1}", stLinks, formLink));
            stLinks = stLinks.TrimEnd(',');
			try
			{
                // Unless calcTablesApart is "true", the procedure gets an empty table list.
                if (!string.Equals(ConfigurationManager.AppSettings["calcTablesApart"], "true"))
                    stLinks = string.Empty;
                // formLink must parse as a long; otherwise the catch block returns the error text.
                string query = String.Format("RI_REPORT_FORMULA_CALCULATE_ITOG @LSF={0}, @cTables='{1}', @isWeb=1", long.Parse(formLink), stLinks.Replace("'", "''"));
                using (DataSet ds = SQLCommon.ExecuteDataSet(query))
                {
                    if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        object retVal = ds.Tables[0].Rows[0][0];
                        // A negative first cell means the calculation failed. The cell must be an
                        // int, or the cast throws into the catch block.
                        if (retVal != null && (int)retVal < 0)
                        {
                            return "ERR";
                        }
                    }
                }
				return "OK";
			}
            catch (Exception ex)
            {
                string message = String.Format("Ошибка ComputeTotal(stLinks, formLink) \r\n {0}::{1}::{2}", stLinks, formLink, ex.Message);
                Logger.ERROR(message);
                // Single quotes are removed from the message returned to the client.
                return message.Replace("'", "");
            }
		}

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string ExecuteServiceModules(string nameStoredProcedure, string strLinks, int formLink)
        {
            try
            {
                if (Utils.IsStringEmpty(nameStoredProcedure))
                    throw new Exception("Не определено наименование хранимой процедуры.");
                // Only word characters, dots and brackets are allowed, as in "dbo.[P_X]", because
                // the name goes into the exec text unquoted.
                if (!Regex.IsMatch(nameStoredProcedure, @"^[\w\.\[\]]+$"))
                    throw new Exception("Недопустимое наименование хранимой процедуры.");
                if (Utils.IsStringEmpty(formLink))
                    throw new Exception("Не определен линк формы.");
                string cmdText = string.Format("exec {0} @LSF={1}, @cTables='{2}'", nameStoredProcedure, formLink, strLinks.TrimEnd(',').Replace("'", "''"));
                SQLCommon.ExecuteNonQuery(cmdText);
                return "OK";
            }
            catch (Exception ex)
            {
                return "ExecuteServiceModules() :: " + ex.Message.Replace("'", "");
            }
        }

		[AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
		public string GetKsTypes(string formLink)
		{
			string typesData = "";
			Logger.DEBUG(String.Format("GetKsTypes {0}", formLink));
			try
			{
				// Each row becomes "checked|NAME|link@", as in "1|Name|15@". The result is ""
				// unless exactly one table comes back, and errors are returned with an "ERROR "
				// prefix.
				string commandKs = String.Format("EXEC dbo.RO_SELECT_KS_INSIDE @varKSiLSF={0}", long.Parse(formLink));
                System.Data.DataSet ds = SQLCommon.ExecuteDataSet(commandKs);
				if(ds.Tables.Count == 1)
				{
					System.Data.DataTable dt = ds.Tables[0];
					foreach(System.Data.DataRow dr in dt.Rows)
						typesData += dr["checked"] + "|" + dr["NAME"] + "|" + dr["link"] + "@";
				}
			}
			catch(Exception e)
			{
				typesData = "ERROR " + e.Message;
			}
			return typesData;
		}

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string Logout()
        {
            try
            {
                // The user is removed from the connections list while UserID.Current is still set;
                // then the session user is cleared and the uid file deleted.
                ConnectionsList.RemoveUserFromConnectionsList(UserID.Current);
                UserID.Current = null;
                string path = WSCache.Path("uid");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return "OK";
            }
            catch (Exception e)
            {
                Logger.ERROR("Ошибка при выходе из системы: " + e.Message);
                return e.Message;
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetHint(string linkSf, int show)
        {
            string result;
            try
            {
                // The first column of every row is joined into one hint. "EMPTY" means no hint,
                // "ERR" a failure, and otherwise linkSf names the file.
                string cmdText = string.Format("EXEC dbo.RO_WEB_HINT @varKSiLSF={0}, @varKSiShow={1}", long.Parse(linkSf), show);
                System.Data.DataSet ds = SQLCommon.ExecuteDataSet(cmdText);
                string data = "";
                if (ds.Tables.Count == 1)
                {
                    foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                        data += dr[0];
                }
                if (string.IsNullOrEmpty(data))
                {
                    result = "EMPTY";
                }
                else
                {
                    string userDir = UserID.TempFolder + "/HINTS/";
                    DirectoryInfo dir = new DirectoryInfo(userDir);
                    if (!dir.Exists)
                        dir.Create();
                    // Путь к файлу подсказки
                    string file = userDir + linkSf + ".mht";
                    if (File.Exists(file))
                        File.Delete(file);
                    FileStream fs = File.Open(file, FileMode.Create);
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // Write errors are only logged, so linkSf is still returned and the file
                        // may be incomplete.
                        try
                        {
                            sw.Write(data);
                        }
                        catch (Exception exc)
                        {
                            Logger.ERROR("EditTree.GetHint error: " + exc.Message);
                        }
                        finally
                        {
                            sw.Close();
                        }
                    }
                    result = linkSf;
                }
            }
            catch (Exception exk)
            {
                Logger.ERROR("Ошибка получения подсказки: " + exk.Message);
                result = "ERR";
            }
            return result;
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string CloseHint(string linkSF, bool showChecked)
        {
            try
            {
                // RO_WEB_HINT_USER runs only when showChecked is set, before the file is removed.
                if (showChecked)
                {
                    string insertText = string.Format("EXEC dbo.RO_WEB_HINT_USER @varKSiLSF={0}", long.Parse(linkSF));
                    SQLCommon.ExecuteNonQuery(insertText);
                }
                string userDir = UserID.TempFolder + "/HINTS/";
                DirectoryInfo dir = new DirectoryInfo(userDir);
                long hintLink;
                // The file is deleted only when linkSF parses as a number, so its name is built
                // from digits alone.
                if (dir.Exists && long.TryParse(linkSF, out hintLink))
                {
                    // Путь к файлу подсказки
                    string file = userDir + linkSF + ".mht";
                    if (File.Exists(file))
                        File.Delete(file);
                }
                return "OK";
            }
            catch (Exception ex)
            {
                Logger.ERROR("Ошибка закрытия подсказки: " + ex.Message);
                return "ERR";
            }

        }

        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.uwTree.DemandLoad += new Infragistics.WebUI.UltraWebNavigator.DemandLoadEventHandler(this.uwTree_DemandLoad);
		}
		#endregion

        /// <summary>
        /// View state is kept in Session under "TreeState"+rn, so each tree instance keeps its own
        /// state.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            return Session["TreeState" + Request.QueryString["rn"]];
        }

        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            Session.Add("TreeState" + Request.QueryString["rn"], viewState);
        }
    }
}
