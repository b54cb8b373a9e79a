/*
 * Opens a stored report document for editing and serves the AjaxPro and Ext grid calls that change
 * it until the window closes. On the first request, Page_Load builds a Document, checks whether
 * other users hold the report, renders every WebTab into the main panel, registers the hidden
 * fields the client scripts read, and stores the document in WSCache under "ER"+rn. Each later
 * call finds that document by rn and picks a tab by idxTab. It then reads the tab's filtered table
 * (fileName_f) and its full table (fileName), finds rows by link_close_code, and writes the tables
 * back to both HttpContext.Cache and disk. SaveReport applies all pending grid, tree and control
 * edits and then calls Document.Save. EraseCacheEditReport releases the report lock and drops the
 * cached data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using AjaxPro;
using ICSharpCode.SharpZipLib.Zip;
using Infragistics.Documents.Excel;
using Infragistics.WebUI.UltraWebGrid.ExcelExport;
using Keysystems.Repmaker;

namespace WebDKS
{
    /// <summary>
    /// An AjaxPro-enabled page. A new instance serves each request, so the static Ajax methods
    /// share nothing through fields. They share state only through WSCache, HttpContext.Cache,
    /// Session and the table files, and all of these are keyed by rn or by a tab's file names.
    /// </summary>
    public class EditReport : System.Web.UI.Page, IRequiresSessionState
    {
        protected System.Web.UI.WebControls.Literal pageTitle;
        protected System.Web.UI.WebControls.ImageButton imSave;
        protected System.Web.UI.WebControls.ImageButton imSaveTotalsKs;
        protected System.Web.UI.WebControls.Button btHelpSave;
        protected System.Web.UI.WebControls.Panel main;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        /// <summary>
        /// Set only during the first Page_Load and read by RegisterExtScripts in the same request.
        /// Ajax calls always look the document up again under "ER"+rn.
        /// </summary>
        private Document document;

        /// <summary>
        /// Gives a typed view of Context.Profile by casting it to DefaultProfile. It hides the
        /// inherited Profile member.
        /// </summary>
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get { return (System.Web.Profile.DefaultProfile)this.Context.Profile; }
        }

        /// <summary>
        /// Casts the running application object to the generated global_asax type so that its
        /// members are typed.
        /// </summary>
        protected new ASP.global_asax ApplicationInstance
        {
            get { return (ASP.global_asax)this.Context.ApplicationInstance; }
        }

        /// <summary>
        /// View state is kept in the session instead of a hidden form field. The key "ReportState"
        /// is fixed, so every window of this page in one session reads and writes the same slot.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            object viewState = Session["ReportState"];
            return viewState;
        }
    
        /// <summary>
        /// The counterpart of LoadPageStateFromPersistenceMedium. SaveToSession refuses the key
        /// "ReportState", so a client call cannot overwrite this stored view state.
        /// </summary>
        protected override void SavePageStateToPersistenceMedium(Object viewState)
        {
            Session["ReportState"] = viewState; 
        }    

        #region Web Form Designer generated code
        /// <summary>
        /// Runs the empty InitializeComponent before the base OnInit, as in the designer template.
        /// </summary>
        override protected void OnInit(EventArgs e)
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
        }
        #endregion

        /// <summary>
        /// Three paths run in order. Ext "action" requests are answered and the response ends.
        /// Postbacks and AjaxPro exchanges only refresh the tree tab and return. Only a first GET
        /// builds the document, renders the page and caches the document for every later call.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // processExtRequestAction always ends with Response.End, so a request that carries
            // "action" never reaches the postback branch or the page building below.
            if (Request["action"] != null)
            {
                processExtRequestAction();
            }

            // Если это postback. Ajax запросы и обмены входят сюда
            if (IsPostBack)
            {
                // Если нужны подузлы дерева, то их надо определить до ajax-регистрации классов
                GetTreeSubNodes();

                // Postbacks return before the document is rebuilt, so all later work relies on the
                // instance cached under "ER"+rn by the first load.
                return;
            }

            // Disables caching so that reopening the page always runs the first-load path and
            // re-caches a fresh document.
            this.Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // Registering both types lets client script call their [AjaxMethod] members, so every
            // static handler below depends on this registration.
            Utility.RegisterTypeForAjax(typeof(EditReport));
            Utility.RegisterTypeForAjax(typeof(EditTree));
            // debugState and autoSave come from appSettings and reach client script as hidden
            // fields. debugState "2" also bypasses the lock check further down.
            ClientScript.RegisterHiddenField("debugState", ConfigurationManager.AppSettings["debugState"]);
            ClientScript.RegisterHiddenField("autoSave", ConfigurationManager.AppSettings["autoSave"]);

            // Вычисление итогов клиентом
            ClientScript.RegisterHiddenField("calcTotals", Request.QueryString["ct"]);

            // The save button runs the client SaveReport function, and "return false" cancels the
            // image button's postback.
            imSave.Attributes["onclick"] = "SaveReport(); return false;";
            // Hidden through CSS visibility rather than Visible=false, so it still renders and can
            // take the focus set at the end of Page_Load.
            btHelpSave.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");

            string code = Request.QueryString["code"];
            string link = Request.QueryString["link"];
            string linkSF = Request.QueryString["linkSF"];
            ClientScript.RegisterHiddenField("linkSF", link);
            ClientScript.RegisterHiddenField("hiddenLinkSF", link);
            string links = Request.QueryString["links"];
            string orgLink = Request.QueryString["orglink"];
            // When orglink is "0", the organisation links of the summary form are appended after a
            // "|". For example, if getOrgLinks returns "12,15", orgLink becomes "0|12,15". If
            // nothing is found, it becomes "0|0". The value is later given to every tab.
            if (orgLink == "0")
            {
                orgLink = orgLink + "|" + getOrgLinks(linkSF);
            }

            string rn = Request.QueryString["rn"];
            // A form code absent from the request defaults to "_new_". That default also ends up
            // in the page title for normal reports.
            string formCode = Request["fc"] == null ? "_new_" : Request.QueryString["fc"];
            // nodelink defaults to "0". Besides the hidden field, it is passed to the lock query
            // and to the Document constructor.
            string nodelink = Request["nodelink"] == null ? "0" : Request.QueryString["nodelink"];
            ClientScript.RegisterHiddenField("nodelink", nodelink);
            // rd defaults to an empty string so that the IndexOf("1") test in the lock condition
            // never runs on null.
            string recordedLink = Request.QueryString["rd"] ?? "";
            string allTablesInformation = Request.QueryString["td"];
            
            string activePages = Request.QueryString["ap"];
            ClientScript.RegisterHiddenField("activePages", activePages);
            // The organisation name is registered only when nm is non-empty. Its text goes through
            // a UTF-8 to code page 1251 byte conversion and is read back as UTF-8 before it
            // becomes a hidden field.
            if (!Utils.IsStringEmpty(Request.QueryString["nm"]))
            {
                ClientScript.RegisterHiddenField("hOrgName",
                    Encoding.UTF8.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1251),
                    Encoding.UTF8.GetBytes(Request.QueryString["nm"]))));
            }
            // rs becomes restoringSavedState, with "0" when absent. It is handed unchanged to
            // every Document constructor below.
            object restoringSavedDataOnDuplicatingRows = Request["rs"];
            string restoringSavedState = restoringSavedDataOnDuplicatingRows == null ? "0" : restoringSavedDataOnDuplicatingRows.ToString();

            Logger.INFO(String.Format("Открытие формы на редактирование code={0}, link={1}, rn={2}, nodelink={3}, rs={4}",
                code, link, rn, nodelink, restoringSavedDataOnDuplicatingRows));

            // Объект "Свойства формы"
            ObjectProperties properties = WSCache.Get("Properties_" + code) as ObjectProperties;
            // Form properties are cached under "Properties_"+code, so only the first open of a
            // code queries them. IsServerSessionEntry stops clients from replacing this entry
            // through SaveToSession.
            if (properties == null)
            {
                properties = ObjectProperties.GetObjectProperty(code);
                WSCache.Set(properties, "Properties_" + code);
            }

            // Convert.ToInt64 throws FormatException for a non-numeric link. For a negative link,
            // Code is written onto the cached properties object itself, so the change is visible
            // to every later reader of that cache entry.
            if (Convert.ToInt64(link) < 0)
            {
                properties.Code = code;
            }

            string classCode = properties.ClassCode;

            // области ввода блокируются только для рабочих документов
            // и только если отчет не "только для чтения"
            // и если хоть один из вводимых столбцов доступен для изменения
            if (link.IndexOf("-") == -1 && recordedLink.IndexOf("1") == -1
                && !Utils.IsStringsEqual(classCode, "XNASTR_CLASS"))
            {
                // The lock check runs only for links without "-", with no "1" in rd, and for
                // classes other than XNASTR_CLASS. A non-empty user list stops the load right here
                // unless debugState is "2". In that case nothing is rendered or cached, and only
                // the hihBlockedUsers field reaches the client.
                string blockedUsers = usersBlockedThisReport(link, nodelink);
                if (!Utils.IsStringEmpty(blockedUsers) &&
                    ConfigurationManager.AppSettings["debugState"]!="2")
                {
                    ClientScript.RegisterHiddenField("hihBlockedUsers", blockedUsers);
                    return;
                }
            }

            // Picks one of three modes: the XNASTR_CLASS class, the consolidation code
            // RN_WEB_KONS, or an ordinary report. Each mode builds the Document with the EDIT
            // type.
            if (classCode.Trim().ToUpper() == "XNASTR_CLASS")
            {
                imSave.ToolTip = "ОК";
                imSave.ImageUrl = "ks_images/mdks.png";
                imSave.Attributes["onclick"] = "SaveReport(); return false;";
                 // Only this branch and the consolidation branch pass the "links" query value to
                 // the Document constructor. Ordinary reports use the shorter overload.
                 document = new Document(link, code, nodelink, Report.TIP.EDIT, rn, restoringSavedState, formCode, links);
            }
            // Редактирование консолидации
            else if (code.Trim().ToUpper() == "RN_WEB_KONS")
            {
                imSave.ToolTip = "Выполнить";
                imSave.ImageUrl = "ks_images/consolidation32.png";
                pageTitle.Text = "Консолидация. Список правил";
                document = new Document(link, code, nodelink, Report.TIP.EDIT, rn, restoringSavedState,
                    formCode, links);
                // Renames the first tab only when at least one tab exists and it is a WebTab.
                if (document.report.Tabs.Count >= 1)
                {
                    WebTab t0 = (document.report.Tabs[0]) as WebTab;
                    if (t0 != null)
                        t0.name = "Консолидация. Список правил ";

                }
                // Keeps the consolidation link under the fixed key "KonsLinkSF". A later
                // consolidation window in the same session replaces it, and SaveToSession will not
                // let clients overwrite it.
                WSCache.Set(link, "KonsLinkSF");
            }
            // Открытие обычного отчета
            else
            {
                // Records the open time for ordinary reports only. GetExtPageDataTable reads it on
                // the first data request to log how long the table took to open, then removes it.
                Session["OpenTable" + rn] = Environment.TickCount;
                document = new Document(link, code, nodelink, Report.TIP.EDIT, rn, restoringSavedState,
                    formCode);

                // td carries '^'-separated table information, and its first element is the
                // document name. For example, td "Form^t1^t2" with fc "F1" gives the title "Form
                // [F1]". Any exception in this block, including a non-WebTab tab in the Cast
                // below, sets the title to a generic text.
                if (!string.IsNullOrEmpty(allTablesInformation))
                {
                    try
                    {
                        allTablesInformation = Utils.EncodeUrlString(allTablesInformation);
                        string[] tabNames = allTablesInformation.Split('^');
                        string docName = tabNames[0];
                        pageTitle.Text = string.Format("{0} [{1}]", docName, formCode);
                        // Определение возможности вводить данные по формуле перепрошивки
                        if (document.report.Tabs.Cast<WebTab>().Any(tab => tab.type == WebTab.TYPE.GRID
                                                                           && !string.Equals(tab.name, "Атрибуты")) 
                            && Convert.ToInt64(link) > 0)
                        {
                            // The totals button appears only if some GRID tab has a name other
                            // than the attributes tab name and the link is positive. It calls the
                            // client SaveReport with the 'itogi' and 'ks' arguments.
                            imSaveTotalsKs.Visible = true;
                            imSaveTotalsKs.Attributes["onclick"] = "SaveReport('itogi', 'ks'); return false;";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers a failed td decode or split, and the tab checks above, so the
                        // page still opens with a plain title.
                        pageTitle.Text = "Редактирование";
                    }
                }
            }


            // A read-only document keeps its tabs rendered but hides both save buttons. It shows
            // the document's StatusText, or a default no-rights message when StatusText is empty,
            // in a red label placed absolutely at the top left of the page.
            if (!document.report.IsCanEdit)
            {
                imSave.Visible = false;
                imSaveTotalsKs.Visible = false;
                System.Web.UI.WebControls.Label sMessageLabel = new System.Web.UI.WebControls.Label
                {
                    Text = (document.report.StatusText != "")
                        ? document.report.StatusText
                        : "У вас нет прав на изменение данного документа!!!",
                    ForeColor = Color.Red
                };
                System.Web.UI.WebControls.Label msg = sMessageLabel;
                msg.Attributes["style"] = "LEFT: 12px; POSITION: absolute; TOP: 6px";
                Controls.Add(msg);
            }

            // Every WebTab gets the combined orgLink before Create renders it into the main panel.
            // Entries that are not WebTab are skipped here, although later methods index the same
            // list by idxTab.
            ArrayList tabs = document.report.Tabs;
            foreach (Object o in tabs)
            {
                WebTab tab = o as WebTab;
                if (tab != null)
                {
                    // orgLink is assigned before Create is called.
                    tab.orgLink = orgLink;
                    tab.Create(main);
                }
            }

            // Активная вкладка
           WebTab.SetActiveTab(tabs,this.Page);

            // The client receives index lists of all tabs and of the grid tabs. These are the
            // idxTab values it sends back to the Ajax methods.
            ClientScript.RegisterHiddenField("allTabIDXs", WebTab.TabIDXs(tabs));
            ClientScript.RegisterHiddenField("allGridIDXs", WebTab.GridTabIDXs(tabs));
            ClientScript.RegisterHiddenField("rn", rn);
            ClientScript.RegisterHiddenField("hihSelf", document.Properties.NavLink);
            ClientScript.RegisterHiddenField("hihClassCode", document.Properties.ClassCode);
            ClientScript.RegisterHiddenField("hihErrorSavePageMessage", "");
            ClientScript.RegisterHiddenField("hiddenUserName", String.Format("{0} [{1}]", UserID.GetUID().Name, UserID.GetUID().UserAccount));
            ClientScript.RegisterHiddenField("hihLink", link);
            ClientScript.RegisterHiddenField("hihNodeLink", nodelink);
            // The full original query string is handed to the client, for example so a script can
            // rebuild the page URL with the same parameters.
            ClientScript.RegisterHiddenField("hihRequestString", Request.QueryString.ToString());
            ClientScript.RegisterHiddenField("hihOperNewsRefresh", UserID.Current.OperNewsRefresh + "|");

            // A per-user row height other than the default 20 is sent to the client. It is also
            // applied through a CSS rule on .x-grid3-row cells: for example, 26 produces "height:
            // 26px". Failures are only logged, so the page still opens.
            try
            {
                int rowHeight = UserID.RowHeightInEditReport();
                if (rowHeight != 20)
                {
                    ClientScript.RegisterHiddenField("hihRowHeight", rowHeight.ToString());
                    string css = "<style type='text/css'>.x-grid3-row td { height: " + rowHeight + "px; }</style>";
                    ClientScript.RegisterClientScriptBlock(GetType(), "rowHeightCss", css, false);
                }
            }
            catch (Exception ex)
            {
                Logger.ERROR("hihRowHeight register error: "+ex.Message);
            }
            
            // Registered after all tabs are created, because the Ext check reads the first tab's
            // ExtGridEnabled.
            RegisterExtScripts();

            // The document cache entry that every Ajax method looks up with the same rn. A second
            // window opened with the same rn replaces this entry.
            WSCache.Set(document, "ER" + rn);

            // Moves the focus to the hidden helper button, which keeps it off the input areas.
            btHelpSave.Focus();

        }

        /// <summary>
        /// Инициализация скриптов и css-файлов для механизма отображения таблиц на Ext
        /// </summary>
        private void RegisterExtScripts()
        {
            // Without tabs nothing is registered. If the first tab is a WebTab with ExtGridEnabled
            // false, nothing is registered either. If the first entry is not a WebTab, the scripts
            // are still registered.
            if (document.report.Tabs.Count == 0)
            {
                return;
            }

            WebTab tab = document.report.Tabs[0] as WebTab;
            if (tab != null && !tab.ExtGridEnabled)
            {
                return;
            }

            // Script tags run in the order written. The Ext adapter comes before ext-all.js, and
            // the Ext extensions and page scripts come after it.
            StringBuilder extScripts= new StringBuilder();
            extScripts.Append("<link rel='stylesheet' type='text/css' href='ks_css/ext-all.css' />");
            extScripts.Append("<link rel='stylesheet' type='text/css' href='ks_css/xtheme-gray.css' />");
            extScripts.Append("<link rel='stylesheet' type='text/css' href='ks_css/EditReport.css' />");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ext/ext-jquery-adapter.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ext/ext-all.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ext/LockingGridView.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/string.format-1.0.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ExtUtils.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ExtEditReport.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/ExtEditReportToolbar.js'></script>");
            extScripts.Append("<script type='text/javascript' src='ks_scripts/json2-min.js'></script>");

            // Registered once per page under the key "EditReportExtScripts".
            if (!Page.ClientScript.IsClientScriptBlockRegistered("EditReportExtScripts"))
            {
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "EditReportExtScripts", extScripts.ToString());
            }
        }

        /// <summary>
        /// Обработка ext-запросов, описанных через дополнительный параметр action
        /// </summary>
        private void processExtRequestAction()
        {
            // idxtab that is missing or non-numeric parses to 0, so it points at the first tab.
            // start, limit, sort and dir are read from the posted form, as the Ext paging store
            // sends them.
            string action = Request["action"];
            int idxTab;
            Int32.TryParse(Request["idxtab"], out idxTab);
            string rn = Request["rn"];
            string start = Request.Form["start"];
            string limit = Request.Form["limit"];
            string sort = Request.Form["sort"];
            string dir = Request.Form["dir"];

            switch (action)
            {
                // Returns one page of a tab's filtered table as JSON, written straight into the
                // response.
                case "getDataPage":
                    // Для Ext требуется вернуть страницу (idxTab - вкладка, rn - номер в сессии)
                    try
                    {
                        Logger.DEBUG("Начало getDataPage()");

                        Document document = WSCache.Get("ER" + rn) as Document;

                        // Any failure, including a missing document or an idxTab outside the tab
                        // list, becomes the same generic message. It is logged and rethrown.
                        if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                        if (document.report == null) throw new Exception("document.report = null");
                        if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                        ArrayList tabs = document.report.Tabs;
                        WebTab t = tabs[idxTab] as WebTab;
                        DataTable table = Utils.TabData_f(t);

                        if (!string.IsNullOrEmpty(sort) && !string.IsNullOrEmpty(sort))
                        {
                            // The sort expression is the column name plus the direction, for
                            // example "col3 DESC".
                            Utils.SortDataTable(table, sort + " " + dir);
                        }

                        List<ExtColumn> colModel = ExtGridUtils.GetColModel(t, table, null);
                        // ExtGridUtils.GetJsonDataPage cuts the page out of the table using the
                        // start and limit strings, together with the column model built just
                        // above.
                        string result = ExtGridUtils.GetJsonDataPage(start, limit, table, colModel);
                        Response.Write(result);
                    }
                    catch (Exception)
                    {
                        string message = string.Format("ошибка getDataPage");
                        Logger.ERROR(message);
                        throw new Exception(message);
                    }
                    break;
                // An unknown action ends the response without writing anything.
                default:
                    Response.End();
                    break;
            }
            // Ending the response here stops Page_Load from continuing into the postback or
            // first-load code for an Ext request.
            Response.End();
        }

        /// <summary>
        /// Обновление негильтрованной таблицы
        /// </summary>
        /// <param name="tab">Собственно таблица</param>
        internal static void refreshNoFilteredTable(WebTab tab)
        {
            // Merges the filtered table back into the full one. Each filtered row replaces the
            // full-table row with the same link_close_code, or is appended when no such row
            // exists. For example, an edited row 17 overwrites row 17, and a new row 90 is added.
            // The merged table is then cached and saved. Any failure is logged and rethrown with a
            // wrapped message.
            try
            {
                Logger.DEBUG("Начало RefreshNoFilteredTable()");

                using (DataTable tableFilter = Utils.TabData_f(tab))
                using (DataTable tableNoFilter = Utils.TabData(tab))
                {
                    // When the column exists, it becomes the primary key. Duplicate or null keys
                    // then make the assignment throw, and that exception reaches the wrapper
                    // below.
                    if (tableNoFilter.Columns.Contains("link_close_code"))
                    {
                        tableNoFilter.PrimaryKey = new[] { tableNoFilter.Columns["link_close_code"] };
                    }

                    // Перенести строки из выбранной вкладки в негильтрованную таблицу
                    foreach (DataRow r in tableFilter.Rows)
                    {
                        // The key is written into the filter text without quotes, so it has to be
                        // a numeric literal for the DataTable expression parser.
                        DataRow[] Rows = tableNoFilter.Select(string.Format("link_close_code={0}", r["link_close_code"]));
                        // ItemArray copies the values by position, so both tables must have the
                        // same column order.
                        if (Rows.Length == 0)
                            tableNoFilter.Rows.Add(r.ItemArray);
                        else
                            Rows[0].ItemArray = r.ItemArray;
                    }
                    // The cache entry is updated before the disk copy. The DocumentFiles overload
                    // used here takes the tab itself.
                    HttpContext.Current.Cache.Insert(tab.fileName, tableNoFilter);
                    DocumentFiles.SaveDTtoFile(tableNoFilter, tab);
                }
                Logger.DEBUG("Конец RefreshNoFilteredTable()");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка обновления нефильтрованный таблицы RefreshNoFilteredTable(...) \r\n {0}", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Список пользователей, которые просматривают/редактируют данный отчет
        /// </summary>
        /// <param name="link"></param>
        /// <param name="nodeLink"></param>
        /// <returns></returns>
        private string usersBlockedThisReport(string link, string nodeLink)
        {
            // Calls the rn_lock_form procedure and joins the first column of every returned row
            // into a comma list. For example, rows "u1", "" and "u2" give "u1,u2". An empty result
            // means nobody else holds the report.
            try
            {
                // Both links go through Convert.ToInt64 before they are formatted into the query,
                // so a non-numeric value fails with FormatException and never reaches SQL.
                string query = string.Format("rn_lock_form @LSF={0},@link_table={1}", Convert.ToInt64(link), Convert.ToInt64(nodeLink));
                
                DataTable table = SQLCommon.ExecuteDataTable(query);
                if (table == null)
                {
                    throw new Exception("Сервер не вернул данные");
                }

                string usersBlockedThisReport = "";
                // Rows whose first cell is empty add nothing to the list.
                foreach (DataRow r in table.Rows)
                {
                    if (!Utils.IsStringEmpty(r[0]))
                        usersBlockedThisReport += string.Format("{0},", r[0]);
                }
                // Removes the trailing comma left by the loop.
                return usersBlockedThisReport.TrimEnd(',');
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка при определении возможной блокировки отчета [{0}]", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Получение дочерних узлов. Выполняется, когда Request пришел по Ajax
        /// </summary>
        private void GetTreeSubNodes()
        {
            // On a postback, re-creates the first TREE tab into the main panel so it can answer a
            // request for subnodes. The document is then stored again under the same key. Without
            // a cached document, the postback fails with a wrapped exception.
            try
            {
                Logger.DEBUG("Начало GetTreeSubNodes()");

                // rn comes from the query string, which is still present on the page's own
                // postback URL.
                string rn = Request.QueryString["rn"];
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                // The foreach casts each entry to WebTab, so a non-WebTab entry throws
                // InvalidCastException.
                foreach (WebTab tab in tabs)
                {
                    if (tab.type == WebTab.TYPE.TREE)
                    {
                        // Only the first tree tab is rebuilt; the break skips any later ones.
                        tab.Create(main);
                        break;
                    }
                }

                // Stored again so that state changed by Create is kept for the next request.
                WSCache.Set(document, "ER" + rn);

                Logger.DEBUG("Конец GetTreeSubNodes()");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка при получении подузлов дерева GetTreeSubNodes() \r\n {0}", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Сохранение странички дерева
        /// </summary>
        /// <param name="treeValues"></param>
        /// <param name="rn"></param>
        private static void SavePageTree(string treeValues, string rn)
        {
            // Replaces the whole tree table with the posted items. treeValues has the form
            // "link^name|link^name|": for example, "5^A|7^B|" yields rows 5/A and 7/B. The last
            // segment is always dropped, so a single item without a trailing "|" adds nothing. An
            // empty string leaves the table cleared, and that cleared table is still saved.
            try
            {
                Logger.DEBUG("Начало SavePageTree()");

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                // The tree tab index comes from report.IdxTabTree, not from the client.
                WebTab tabTree = tabs[document.report.IdxTabTree] as WebTab;

                // Если это не дерево - должно быть дерево, но может AjaxPro его не прислать...
                if (tabTree != null && (tabTree.type == WebTab.TYPE.HTML || tabTree.type == WebTab.TYPE.GRID))
                {
                    // An HTML or GRID tab at that index means there is no tree to save, so nothing
                    // is changed.
                    Logger.DEBUG("Выход SavePageTree() - не закладка дерева");
                    return;
                }
                // tableTree comes from Utils.TabData(tabTree). A null table is turned into an
                // exception.
                using (DataTable tableTree = Utils.TabData(tabTree))
                {
                    if (tableTree == null) { throw new Exception("tableTree = null"); }
                    // Old rows are cleared first, so the posted list becomes the complete tree
                    // content.
                    tableTree.Rows.Clear();

                    // Разделить входные данные
                    String[] treeData = treeValues.Split('|');
                    // At least two segments are needed, meaning one item plus the trailing
                    // separator.
                    if (treeData.Length > 1)
                    {
                        // i stops before the last segment, which is the empty string after the
                        // final "|".
                        for (int i = 0; i < treeData.Length - 1; i++)
                        {
                            string[] treeItem = treeData[i].Split('^');
                            DataRow r = tableTree.NewRow();
                            
                            Utils.SaveInCell(r, "link", treeItem[0]);
                            Utils.SaveInCell(r, "name", treeItem[1]);
                            // Adds a copy of the row's values; the NewRow object itself stays
                            // detached.
                            tableTree.Rows.Add(r.ItemArray);
                        }
                    }

                    // Cache and disk are written only when the tree tab is a real WebTab.
                    if (tabTree != null)
                    {
                        HttpContext.Current.Cache.Insert(tabTree.fileName, tableTree);
                        DocumentFiles.SaveDTtoFile(tableTree, tabTree.fileName);
                    }
                }

                Logger.DEBUG("Конец SavePageTree()");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка сохранения данных в таблице дерева SavePageTree(treeValues={0}, rn={1}) \r\n {2}", 
                    treeValues, rn, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Lets client script store any value in WSCache under a name it chooses. Returns 0 on
        /// success. Returns -1 for names reserved by the server, and for any exception, which is
        /// logged.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public int SaveToSession(string varName, object varVal)
        {
            try
            {
                // The check runs first, so a reserved key is left untouched.
                if (IsServerSessionEntry(varName))
                {
                    return -1;
                }
                // WSCache.Set takes the value first and the key second.
                WSCache.Set(varVal, varName);
            }
            catch (Exception e)
            {
                Logger.ERROR(e);
                return -1;
            } 
        
            return 0;
        }

        /// <summary>
        /// Записи сессии, которые формирует сервер (документы отчета, ссылки, состояние страницы)
        /// </summary>
        private static bool IsServerSessionEntry(string varName)
        {
            // A name is reserved if its current value is a Document or ObjectProperties, or if it
            // matches a server key pattern. Examples are "ER5", "iLinkSF5", "Properties_X",
            // "KonsLinkSF" and "ReportState". A null name throws in StartsWith, and SaveToSession
            // turns that into -1.
            object current = WSCache.Get(varName);
            if (current is Document || current is ObjectProperties)
            {
                return true;
            }
            // The prefix tests apply even when nothing is stored yet, so these keys can never be
            // created from the client.
            return varName.StartsWith("ER") || varName.StartsWith("iLinkSF") || varName.StartsWith("Properties_")
                || varName == "KonsLinkSF" || varName == "ReportState";
        }

        /// <summary>
        /// Удаление из кеша данных по отчету.
        /// </summary>
        /// <param name="rn">код сохраненной формы в сессии "ER+rn"</param>
        /// <remarks>Выполняется извне при закрытии окна редактирования</remarks>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void EraseCacheEditReport(string rn)
        {
            // Releases the report lock, drops the cached tables of every tab, and removes the
            // per-rn session entries. It is meant for when the editing window closes. Only cache
            // and session entries are removed here; the files written by SaveDTtoFile are left in
            // place.
            try
            {
                Logger.DEBUG("Начало EraseCacheEditReport()");

                Document document = WSCache.Get("ER" + rn) as Document;
                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                // снятие блокировки отчета
                try
                {
                    // Unlocking uses only the "-" test on LinkSF, whereas locking in Page_Load
                    // also depended on rd and the form class.
                    if (document.LinkSF.IndexOf("-") == -1)
                    {
                        string query = string.Format("rn_unlock_form @LSF={0},@link_table={1}",
                            Convert.ToInt64(document.LinkSF), Convert.ToInt64(document.LinkNode));
                        SQLCommon.ExecuteNonQuery(query);
                    }
                }
                catch (Exception ex)
                {
                    // An unlock failure is only logged, so the cache cleanup below still runs.
                    Logger.ERROR(String.Format("Ошибка снятия блокировки \r\n {0}", ex.Message));
                }

                // Удалить все файлы (картинки) в кеше
                ArrayList tabs = document.report.Tabs;

                // Each tab has two cache entries: the full table under fileName and the filtered
                // table under fileName_f.
                foreach (WebTab tab in tabs)
                {
                    // Имя полного кеша
                    HttpContext.Current.Cache.Remove(tab.fileName);
                    // Имя кеша фильтрованной таблицы в виде строки
                    HttpContext.Current.Cache.Remove(tab.fileName_f);
                }

                // Removes the per-report script and state entries kept under rn-suffixed keys.
                HttpContext.Current.Session.Remove("scCreate" + rn);
                HttpContext.Current.Session.Remove("scInsert" + rn);
                HttpContext.Current.Session.Remove("stSave" + rn);
                HttpContext.Current.Session.Remove("stCheckProc" + rn);
                
                // Removed last, after the tab list it holds has been used for the cleanup above.
                HttpContext.Current.Session.Remove("ER" + rn);
                
                Logger.DEBUG("Конец EraseCacheEditReport");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка очистки кеша EraseCacheEditReport(rn={0}) \r\n {1}", rn, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Сохранение настроек таблицы
        /// </summary>
        /// <param name="idxTab"></param>
        /// <param name="lays"></param>
        /// <param name="rn"></param>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public void SaveGridSettings(int idxTab, string lays, string rn)
        {
            // Stores the client's layout string on the tab and caches the document again, so a
            // later GetGridSettings or page build can read it. A non-WebTab entry is skipped
            // silently; a bad index fails with a wrapped exception.
            try
            {
                Logger.DEBUG("Начало SaveGridSettings()");

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // GridSettings is set only when the entry is a WebTab.
                if (tab != null)
                    tab.GridSettings = lays;

                // Storing the document again makes the new layout visible to the next request.
                WSCache.Set(document, "ER" + rn);
                Logger.DEBUG("Конец SaveGridSettings()");
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка сохранения настроек таблицы SaveGridSettings(idxTab={0}, lays={1}, rn={2}) \r\n {3}", 
                    idxTab, lays, rn, ex.Message);

                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] GetPage(int idxTab, int numberPage, string rn)
        {
            // Builds one page of the filtered table without deleted rows. It returns a
            // "page,pages,count" string in [0] and the page rows in [1].
            try
            {
                Logger.DEBUG("Начало GetPage()");
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;
                using (DataTable tableFilter = Utils.TabData_f(tab))
                {
                    // Rows flagged del=1 are hidden. Rows are sorted by link_close_code, so page
                    // content stays stable across requests.
                    DataRow[] dataRows = tableFilter.Select(tableFilter.Columns.Contains("del") ? "del<>1 or del is Null" : "",
                        "link_close_code");

                    // The page size is a per-user setting from UserID.
                    int docsInEditReport = UserID.DocsInEditReport();

                    int recordsCount = dataRows.Length;
                    // For example, 45 rows with a page size of 20 give Ceiling(2.25) = 3 pages.
                    int allPagesCount = (int) Math.Ceiling(((float) recordsCount)/docsInEditReport);

                    // With no visible rows, the answer is "1,1,0" together with the whole filtered
                    // table, which then contains only deleted rows or none.
                    if (allPagesCount == 0)
                        return new object[] {"1,1,0", tableFilter};

                    // A page above the count is an error. Page 0 or a negative page makes
                    // beginIndex negative, so the row lookup fails and is reported through the
                    // wrapped exception.
                    if (numberPage > allPagesCount)
                        throw new Exception("Запрошена страница с номером, превышающим количество страниц всего");

                    // Continuing the example, page 3 starts at index 40 and would end at 59.
                    int beginIndex = (numberPage - 1)*docsInEditReport;
                    int endIndex = beginIndex + docsInEditReport-1;
                    // The end is capped at 44, the last row. The third status value is endIndex -
                    // beginIndex = 4, one less than the 5 rows returned.
                    endIndex = (endIndex >= recordsCount) ? recordsCount - 1 : endIndex;
            
                    // Clone copies only the schema, so the page table has the same columns without
                    // rows.
                    using (DataTable tableGrid = tableFilter.Clone())
                    {
                        for (int i = beginIndex; i <= endIndex; i++)
                        {
                            tableGrid.Rows.Add(dataRows[i].ItemArray);
                        }
                        Logger.DEBUG("Конец GetPage()");
                        // The status string and the page table are returned together, because an
                        // AjaxPro method can return only one object.
                        return new object[] { String.Format("{0},{1},{2}", numberPage, allPagesCount, endIndex - beginIndex), tableGrid };
                    }
                }
            }
            catch (Exception ex)
            {
                string message =
                    string.Format(
                        "ошибка при запросе страницы GetPage(idxTab={0}, numberPage={1}, rn={2}) \r\n {3}",
                        idxTab, numberPage, rn, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Сохранение значений последнего открытой страницы и получение данных для новой страницы
        /// </summary>
        /// <param name="idxTab">вкладка</param>
        /// <param name="numberPage">страница</param>
        /// <param name="rn">номер в сессии "ER"+rn</param>
        /// <param name="cellsValues">измененные ячейки (с текущей страницы)</param>
        /// <param name="deletedLinks">удаленные индексы (с текущей страницы)</param>
        /// <returns>
        /// [0] - numberPage, allPagesCount, docsInEditReport
        /// [1] - page
        /// </returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] GetPageDataTable(int idxTab, int numberPage, string rn, string cellsValues,
            string deletedLinks)
        {
            // Saves the edits of the page being left before the next page is read. That order lets
            // the new page show those edits.
            try
            {
                Logger.DEBUG("Начало GetPageDataTable()");
                // Saves into the filtered table only; the full table is not merged here.
                SavePageGrid(idxTab, cellsValues, deletedLinks, rn);
                Logger.DEBUG("Конец GetPageDataTable(), но сначала GetPage()");
                return GetPage(idxTab, numberPage, rn);

            }
            catch (Exception ex)
            {
                string message =
                    string.Format(
                        "Ошибка при запросе страницы GetPageDataTable(idxTab={0}, numberPage={1}, rn={2}, cellsValues='...' deletedLinks={3}) \r\n {4}",
                        idxTab, numberPage, rn, deletedLinks, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Сохранение сделанных изменений и фильтр таблицы
        /// </summary>
        /// <param name="idxTab">вкладка</param>
        /// <param name="filter">фильтр</param>
        /// <param name="rn">номер в сессии "ER"+rn</param>
        /// <param name="deletedLinks">удаленные индексы</param>
        /// <param name="cellsValues">измененные ячейки</param>
        /// <returns>
        /// [0] - numberPage, allPagesCount, docsInEditReport
        /// [1] - page
        /// </returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] SaveFilterCurrentTab(
            int idxTab,
            string filter,
            string rn,
            string deletedLinks,
            string cellsValues)
        {
            // Saves the current page, merges it into the full table, filters the full table with
            // the new expression, and returns page 1 of the result.
            try
            {
                Logger.DEBUG("Начало SaveFilterCurrentTab()");
                // The visible edits have to reach the filtered table before it is merged and
                // replaced.
                SavePageGrid(idxTab, cellsValues, deletedLinks, rn);

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // The merge must come first. The filtered table is rebuilt from the full table
                // below, so unmerged edits would be lost.
                refreshNoFilteredTable(tab);

                // Utils.FilterTables builds the new filtered table from the full table and the
                // client's filter text.
                using (DataTable table = Utils.TabData(tab))
                using (DataTable tableFilter = Utils.FilterTables(table, filter))
                {
                    if (tab != null)
                    {
                        HttpContext.Current.Cache.Insert(tab.fileName_f, tableFilter);
                        DocumentFiles.SaveDTtoFile(tableFilter, tab.fileName_f);
                        // The filter text is remembered on the tab, and the document is stored
                        // again below so later requests see it.
                        tab.FilterValue = filter;
                    }
                    
                }
                Logger.DEBUG("Конец SaveFilterCurrentTab(), но сначала GetPage()");
                // The document is stored before GetPage, which reads it again from WSCache.
                WSCache.Set(document, "ER" + rn);
                return GetPage(idxTab, 1, rn);
            }
            catch (Exception ex)
            {
                string message =
                    string.Format(
                        "Ошибка фильтрации SaveFilterCurrentTab(idxTab={0}, filter={1}, rn={2}, deletedLinks={3}, cellsValues=(...))) \r\n {4}",
                        idxTab, filter, rn, deletedLinks, ex.Message);

                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Сброс выделения
        /// </summary>
        /// <param name="idxTab"></param>
        /// <param name="rn"></param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] ClearSelection(int idxTab, string rn)
        {
            // Sets CHECKED to "0" on every row of the filtered table and returns page 1. Tables
            // without a CHECKED column are left as they are. The full table is not changed here.
            try
            {
                Logger.DEBUG("Начало ClearSelection");

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                if (tab != null)
                {
                    using (DataTable table = Utils.TabData_f(tab))
                    {
                        // DataColumnCollection.Contains matches names without regard to case.
                        if (table.Columns.Contains("CHECKED"))
                        {
                            foreach (DataRow row in table.Rows)
                            {
                                Utils.SaveInCell(row, "CHECKED", "0");
                            }

                            // The table is cached and written only when the column exists, because
                            // otherwise nothing changed.
                            HttpContext.Current.Cache.Insert(tab.fileName_f, table);
                            DocumentFiles.SaveDTtoFile(table, tab.fileName_f);
                        }
                    }
                }

                Logger.DEBUG("Конец ClearSelection, но сначала GetPage()");
                WSCache.Set(document, "ER" + rn);
                // Always returns page 1, whatever page the client was showing.
                return GetPage(idxTab, 1, rn);
            }
            catch (Exception ex)
            {
                string message =
                    string.Format("Ошибка ClearSelection(idxTab={0}, rn={1}) \r\n {2}", idxTab, rn, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        #region Сохранение данных

        /// <summary>
        /// Writes changed cells into the tab's filtered table. The input has the form
        /// "hdr1?hdr2|v1?v2|...": the first segment holds the column names and each later segment
        /// holds one row. For example, "col1?link_close_code|5?12|" sets col1 to 5 on row 12. Empty
        /// segments are skipped. A row with fewer values than headers throws.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SavePageValues(WebTab tab, string cellsValues)
        {
            // Empty input returns at once, without reading or writing any table.
            if (Utils.IsStringEmpty(cellsValues))
            {
                return;
            }
            
            // Изменения всегда заносятся в фильтрованную таблицу fileName_f
            using (DataTable table = Utils.TabData_f(tab))
            {
                // Разделить входные данные
                string[] cellsValuesArr = cellsValues.Split('|');

                // Определение заголовков таблицы
                string[] headTabArr = cellsValuesArr[0].Split('?');

                // Уникальный код строки
                int idxLinkIndex = -1;
                // Finds link_close_code among the headers without regard to case. Its position
                // tells where each row's key is.
                for (int i=0; i<headTabArr.Length; i++)
                {
                    if (headTabArr[i].ToLower() == "link_close_code") { idxLinkIndex = i; break; }
                }

                // Rows cannot be matched without the key column, so this format is required.
                if (idxLinkIndex == -1) { throw new Exception("Не обнаружена позиция link_close_code"); }

                // Every row is read with the header count, so its value positions line up with the
                // headers.
                int headTabArrLen = headTabArr.Length;
                int rowsCount = cellsValuesArr.Length;
                // проход по всем строкам
                for (int i = 1; i < rowsCount; i++)
                {
                    // массив значений в строке
                    if (cellsValuesArr[i] == "") continue;
                    // Values are split on '?', so a value containing '?' shifts all later columns.
                    string[] linesValues = cellsValuesArr[i].Split('?');

                    // определение строки в таблице
                    DataRow row = null;
                    // The key is inserted without quotes, so a numeric key is expected. Rows with
                    // an unknown key are treated as new.
                    DataRow[] rows = table.Select(string.Format("link_close_code={0}",linesValues[idxLinkIndex]));
                    if (rows.Length != 0) {
                        row = rows[0];
                    } else
                    {
                        // Если это новая запись, ее нет в таблице
                        row = table.NewRow();
                        // Rows.Add with ItemArray adds a copy. The attached row is then taken from
                        // the end of the table so that later writes reach it.
                        table.Rows.Add(row.ItemArray);
                        // The just-added copy is the last row, and it is the one actually stored
                        // in the table.
                        row = table.Rows[table.Rows.Count-1];
                        row["link_close_code"] = linesValues[idxLinkIndex];
                    }

                    // присваиваем значения столбцов
                    for (int j = 0; j < headTabArrLen; j++)
                    {
                        // The key column is skipped because it was already used to find or create
                        // the row.
                        if (j == idxLinkIndex)
                        {
                            continue;
                        }

                        // Utils.SaveInCell writes the column given by the header name.
                        Utils.SaveInCell(row, headTabArr[j], linesValues[j]);
                    }

                    // метка измененности
                    if (table.Columns.Contains("UPD"))
                    {
                        // The upd flag marks the row as changed. The check finds the column
                        // whatever the case of its name.
                        Utils.SaveInCell(row, "upd", "1");
                    }
                }

                // Cache first, then disk, so the next TabData_f call sees the edits.
                HttpContext.Current.Cache.Insert(tab.fileName_f, table);
                    DocumentFiles.SaveDTtoFile(table, tab.fileName_f);
            }
        }

        /// <summary>
        /// Marks the listed rows as deleted by setting del=1 in both the filtered and the full
        /// table. The rows stay in place, and GetPage hides them. For example, "12,15," marks rows
        /// 12 and 15 and skips the empty entry. Empty input changes nothing.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void DeletePageRecords(WebTab tab, string deletedLinks)
        {
            // An empty list returns before any table is loaded.
            if (Utils.IsStringEmpty(deletedLinks))
            {
                return;
            }
            
            // удалять нужно ВЕЗДЕ!!!

            using (DataTable table = Utils.TabData_f(tab))
            using (DataTable tableNoFilter = Utils.TabData(tab))
            {
                // список линков, которые нужно отметить как удаленные
                string[] linksArr = deletedLinks.Split(',');
                // A link missing from one of the tables is skipped in that table only.
                foreach (String linkVal in linksArr)
                {
                    if (linkVal == "") continue;
                    DataRow[] row = table.Select(string.Format("link_close_code={0}", linkVal));
                    if (row.Length != 0) Utils.SaveInCell(row[0], "del", "1");
                    // The full table is marked too, so the deletion survives when the filtered
                    // table is rebuilt by SaveFilterCurrentTab.
                    row = tableNoFilter.Select(string.Format("link_close_code={0}", linkVal));
                    if (row.Length != 0) Utils.SaveInCell(row[0], "del", "1");
                }

                // Замена кеша нефильтрованной таблицы
                HttpContext.Current.Cache.Insert(tab.fileName, tableNoFilter);
                // Saved through the overload that takes the tab; the filtered table below is saved
                // under its file name.
                DocumentFiles.SaveDTtoFile(tableNoFilter, tab);
                // В любом случае надо заменить таблицу с фильтром, она новее
                HttpContext.Current.Cache.Insert(tab.fileName_f, table);
                DocumentFiles.SaveDTtoFile(table, tab.fileName_f);
            }
        }

        #endregion

        /// <summary>
        /// Applies one page's cell edits first and its deletions second, so a row both edited and
        /// deleted ends up marked del=1. The full table is merged only where callers go on to call
        /// refreshNoFilteredTable.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SavePageGrid(int idxTab, string cellsValues, string deletedLinks, string rn)
        {
            try
            {
                Logger.DEBUG("Начало SavePageGrid()");

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // Both calls work on the filtered table; DeletePageRecords also updates the full
                // table.
                SavePageValues(tab, cellsValues);
                DeletePageRecords(tab, deletedLinks);

                Logger.DEBUG("Конец SavePageGrid()");
            }
            catch (Exception ex)
            {
                string message =
                    string.Format(
                        "Ошибка сохранения данных текущей страницы SavePageGrid(idxTab={0}, cellsValues=(...), deletedLinks={1}, rn={2}) \r\n {3}",
                        idxTab, deletedLinks, rn, ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Вызов ответственных процедур по сохранению отчета
        /// </summary>
        /// <param name="allControlValues">Введенные данные из негридовских контролов</param>
        /// <param name="allgridValues">Введенные данные из грида</param>
        /// <param name="allGridDeletedLinks">Удаленные строки из грида</param>
        /// <param name="allTreeValues">Данные из Дерева</param>
        /// <param name="rn"></param>
        /// <exception cref="Exception"></exception>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SaveReport(
            string allControlValues,
            string allgridValues,
            string allGridDeletedLinks,
            string allTreeValues,
            string rn)
        {
            // Applies every pending client change and then saves the document. Grid chunks are
            // separated by "#next#" as "idxTab^cells". Deletion chunks are separated by '@' as
            // "idxTab^links" and are matched to grid chunks by position, not by tab index. For
            // example, "0^..#next#2^.." with "0^12,13@2^" deletes rows 12 and 13 on tab 0 and
            // nothing on tab 2.
            try
            {
                Logger.INFO("Начало SaveReport()");
                // Records the start tick of the save in the session under "SaveReportDuration".
                HttpContext.Current.Session["SaveReportDuration"] = Environment.TickCount;

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;

                // The "#kav#" marker is turned back into an apostrophe in control and grid values
                // only, not in deleted links or tree values.
                allControlValues = allControlValues.Replace("#kav#", "'");
                allgridValues = allgridValues.Replace("#kav#", "'");

                // Разделить входные данные
                String[] arrOfAllgridValues = allgridValues.Split(new string[] { "#next#" },
                    StringSplitOptions.RemoveEmptyEntries);
                // Needs at least as many '@' chunks as grid chunks; otherwise the lookup by i
                // below throws.
                String[] arrOfAllGridDeletedLinks = allGridDeletedLinks.Split('@');

                // Проход по всем закладкам
                for (int i = 0; i < arrOfAllgridValues.Length; i++)
                {
                    if (Utils.IsStringEmpty(arrOfAllgridValues[i])) continue;

                    // The tab index is taken from the text before the first '^'.
                    int idxTab = Convert.ToInt32(arrOfAllgridValues[i].Split('^')[0]);
                    WebTab tab = tabs[idxTab] as WebTab;

                    string arrOfAllCellsValue = arrOfAllgridValues[i].Split('^')[1];
                    // The deleted links come from the deletion chunk at the same position i.
                    string arrOfAllGridDeletedLinksVal = arrOfAllGridDeletedLinks[i].Split('^')[1];

                    // Each tab's page is saved and then merged into its full table, so both tables
                    // are current before Document.Save.
                    SavePageGrid(idxTab, arrOfAllCellsValue, arrOfAllGridDeletedLinksVal, rn);

                    // Скорректировать исходную таблицу (таблица без фильтра)
                    refreshNoFilteredTable(tab);
                }

                // The tree is always rewritten, even when treeValues is empty.
                SavePageTree(allTreeValues, rn);

                #region Сохранение значений в не гридовских контролах

                Logger.DEBUG("Начало сохранения значений в негридовских контролах");
                // Control data is "codes|texts|values", each part '^'-separated with matching
                // positions. For example, "c1^c2|T1^T2|v1^v2" gives c1 the text T1 and the value
                // v1. Anything other than three parts, such as a '|' inside a text, is rejected.
                if (!Utils.IsStringEmpty(allControlValues))
                {
                    // Первое измерение - контролы. Второе: код_контрола, текст_контрола, значение_контрола
                    if (allControlValues.Split('|').Length != 3)
                        throw new Exception("Неверно определены значения ЭУ (негридовских контролов)");

                    // массив кодов контролов в позиции Collection, они же совпадают с позициями массива значений
                    String[] arrOfControlCodes = allControlValues.Split('|')[0].Split('^');
                    // Texts and values are read by the same index as the codes, so all three lists
                    // must be aligned.
                    String[] arrOfControlTexts = allControlValues.Split('|')[1].Split('^');
                    
                    // The values part is split into arrOfAllgridValues, which from here on holds
                    // control values.
                    String allNotGridValues = allControlValues.Split('|')[2];

                    // формирование массива введенных значений
                    arrOfAllgridValues = allNotGridValues.Split('^');

                    // Определить коллекцию ЭУ
                    WebTab tab = tabs[0] as WebTab;

                   // Controls are looked up in the control collection of tab 0 only. Empty codes
                   // are skipped.
                   for (int i = 0; i < arrOfControlCodes.Length; i++)
                    {
                        if (!Utils.IsStringEmpty(arrOfControlCodes[i]))
                        {
                            // The control's DBText and DBValue are set from the positions that
                            // match its code.
                            ControlTemplate ctrl = tab.ctrlCollection.GetContol(arrOfControlCodes[i]);
                            ctrl.DBText = arrOfControlTexts[i];
                            ctrl.DBValue = arrOfAllgridValues[i];
                        }
                    }
                    // The control values table m_dtValues replaces tab 0's full-table cache entry
                    // and its file.
                    HttpContext.Current.Cache.Insert(tab.fileName, tab.ctrlCollection.m_dtValues);
                    DocumentFiles.SaveDTtoFile(tab.ctrlCollection.m_dtValues, tab);

                    Logger.DEBUG("Конец сохранения значений в негридовских контролах");
                }

                #endregion

               // The cache is updated before Save, so the cached document keeps the applied
               // changes even if Save throws.
               WSCache.Set(document, "ER" + rn);
               // Document.Save is given the document with all grid, tree and control changes
               // applied above.
               document.Save();
            }
            catch (Exception ex)
            {
                string message = string.Format("Ошибка сохранения SaveReport(...) \r\n {0}", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] BuildSkelet(int idxTab, string rn, string cellsValues, string deletedLinks)
        {
            // Saves and merges the current page, rebuilds the tab's table from the RO_CALC_SKELET
            // procedure, and replaces both the full and the filtered table with the result.
            // Returns page 1, or "donothing" when the procedure returns no table.
            try
            {
                Logger.DEBUG("Начало BuildSkelet()");

                Document document = WSCache.Get("ER" + rn) as Document;
                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // The page edits are merged into the full table before the create and insert
                // scripts are built for the whole grid.
                SavePageValues(tab, cellsValues);
                DeletePageRecords(tab, deletedLinks);
                refreshNoFilteredTable(tab);

                    #region Пересоздание скрипта

                // Create, insert and the procedure all run on this one connection. A '#' table in
                // SQL Server is local to the connection that created it.
                using (SqlConnection connection = SQLCommon.NewSqlConnection())
                {
                    // The scripts cover one tab in WHOLEGRID mode; an empty create list is treated
                    // as an error.
                    StringCollection qryCreate = document.report.SQLScriptsCreateForOneTable(idxTab,
                        Report.INSERTSCRIPTSMODE.WHOLEGRID);
                    StringCollection qryInsert = document.report.SQLScriptsInsertForOneTable(idxTab,
                        Report.INSERTSCRIPTSMODE.WHOLEGRID);
                    try
                    {
                        if (qryCreate.Count == 0)
                            throw new Exception(
                                "отсутствует запрос создания");
                        // Each StringCollection is passed as one array element, so the create
                        // scripts run before the insert scripts.
                        SQLCommon.ExecuteNonQuery(connection, new[] {qryCreate});
                        SQLCommon.ExecuteNonQuery(connection, new[] { qryInsert });
                        // The procedure receives the tab link, the temporary table name "#"+alias
                        // and the summary form link. For example, the alias t1 is passed as '#t1'.
                        string query = String.Format("RO_CALC_SKELET @link_table={0},@table_name='#{1}',@LSF={2}",
                            tab.link,
                            tab.alias, tab.linkSFDocument);
                        using (
                            DataTable tableSkelet = SQLCommon.ExecuteDataTable(connection, query)
                            )
                        {
                            // A null result leaves both cached tables and the filter as they were.
                            if (tableSkelet == null)
                                return new object[] {"donothing"};
                            tableSkelet.TableName = tab.alias;

                            // upd and del are added only if the procedure did not return them, so
                            // GetPage and the save code always find them.
                            if (!tableSkelet.Columns.Contains("upd")) tableSkelet.Columns.Add("upd", typeof(Int32));
                            if (!tableSkelet.Columns.Contains("del")) tableSkelet.Columns.Add("del", typeof(Int32));
                            // Always added, so the procedure result must not already contain
                            // link_close_code.
                            tableSkelet.Columns.Add("link_close_code", typeof(Int32));
                            // Rows are numbered 0..n-1 as new keys, replacing the client's
                            // previous numbering.
                            for (int i = 0; i < tableSkelet.Rows.Count; i++)
                            {
                                tableSkelet.Rows[i]["link_close_code"] = i;
                            }

                            // Кеширование таблицы на диске
                            DocumentFiles.SaveDTtoFile(tableSkelet, tab.fileName);
                            // Кеширование таблицы в памяти
                            HttpContext.Current.Cache.Insert(tab.fileName, tableSkelet);

                            // The filtered table is a copy, so later edits to it do not change the
                            // full table.
                            using (DataTable tableSkeletCopy = tableSkelet.Copy())
                            {
                                HttpContext.Current.Cache.Insert(tab.fileName_f, tableSkeletCopy);
                                DocumentFiles.SaveDTtoFile(tableSkeletCopy, tab.fileName_f);
                                // The filter is cleared because the filtered table now holds every
                                // row.
                                tab.FilterValue = "";
                            }
                        }
                        // Stored again so the cleared FilterValue is kept.
                        WSCache.Set(document, "ER" + rn);
                    }
                    catch (SqlException exSql)
                    {
                        throw exSql;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                #endregion

                Logger.DEBUG("Конец BuildSkelet(), но сначала GetPage()");

                // GetPage reads the new filtered table through the document just stored.
                return GetPage(idxTab, 1, rn);
            }
            catch (Exception ex)
            {
                string message =
                    string.Format("Ошибка создания скелета BuildSkelet(...) \r\n {0}", ex.Message);
                Logger.ERROR(message);
                throw new Exception(message);
            }
        }

        #region Excel
        /// <summary>
        /// Возвращает ExtColumn по названию столбца (ссылке на него)
        /// </summary>
        /// <param name="gridSettings">Настройки таблицы</param>
        /// <param name="colKey">Название столбца</param>
        /// <returns>ExtColumn</returns>
        private static ExtColumn GetExtColumn(ExtGridSettings gridSettings, string colKey)
        {
            // Exact, case-sensitive match on dataIndex. Returns null when no column matches.
            return gridSettings.ColModel.FirstOrDefault(c => string.Equals(c.dataIndex, colKey));
        }
        

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string ExcelExport(int idxTab, string rn)
        {
            // Writes the tab's filtered table to a new .xls file under the user's temp folder and
            // returns its URL. Row 0 holds the form name, row 1 the tab name, row 2 is blank, row
            // 3 has the headers and data starts at row 4. Any failure is logged and answered with
            // "ERR" instead of an exception.
            try
            {
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // The filtered table is exported, so the current filter decides which rows appear.
                DataTable table = Utils.TabData_f(tab);
                DocumentList documentList = tab.documentList;
                
                // название формы
                string codename = "";
                // The form name comes from the code and name of the first row of tab 0. A failure
                // only leaves the name empty.
                try
                {
                    using (DataTable documentTable = Utils.TabData_f(tabs[0] as WebTab))
                    {
                        codename = documentTable.Rows[0]["code"] + " " + documentTable.Rows[0]["name"];
                    }
                }
                catch (Exception ex1)
                {
                    Logger.ERROR(ex1.Message);
                }

                // Создав директорию
                DateTime dt = DateTime.Now;
                // Files are grouped in a folder named after the current day, month and time to the
                // minute.
                string folder = dt.ToString("dd MMM HH-mm");
                // Files go to the "selection" folder under UserID.TempFolder, and the folder is
                // created when it does not exist yet.
                DirectoryInfo dir = new DirectoryInfo(UserID.TempFolder + @"\selection\" + folder);
                if (!dir.Exists) { dir.Create(); }

                // генерация файла
                DateTime dtFile = DateTime.Now;
                // The tick count of the current time becomes the file name.
                string fileName = dtFile.Ticks + ".xls";
                string pathSave = dir.FullName + @"\" + fileName;
                Workbook workbook = new Workbook();
                Worksheet sheet = workbook.Worksheets.Add("Sheet1");

                // Counts the columns actually written, so skipped columns leave no gaps in the
                // sheet.
                int iUsefullColumns = 0;
                sheet.Rows[0].Cells[0].Value = "Форма: " + codename;
                sheet.Rows[1].Cells[0].Value = "Таблица: " + tab.name;
                sheet.Rows[2].Cells[0].Value = "";
                // The consolidation table exports every column that has a caption in the document
                // list. Ordinary reports use the rules in the other branch.
                if (string.Equals(tab.codeDocument, "RN_WEB_KONS"))
                { // Консолидация
                    for (int iCell = 0; iCell < table.Columns.Count; iCell++)
                    {
                        string colKey = table.Columns[iCell].Caption; 
                        // Columns without a caption are left out.
                        if (!string.IsNullOrEmpty(documentList.ColumnCaption(colKey)))
                        {
                            sheet.Rows[3].Cells[iUsefullColumns].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                            sheet.Rows[3].Cells[iUsefullColumns].CellFormat.WrapText = ExcelDefaultableBoolean.True;
                            sheet.Rows[3].Cells[iUsefullColumns].CellFormat.FillPattern = FillPatternStyle.Solid;
                            sheet.Rows[3].Cells[iUsefullColumns].CellFormat.FillPatternBackgroundColor = Color.LightGray;
                            sheet.Rows[3].Cells[iUsefullColumns].CellFormat.FillPatternForegroundColor = Color.LightGray;
                            sheet.Rows[3].Cells[iUsefullColumns].Value = documentList.ColumnCaption(colKey);
                            
                            // Для ширины столбца сначала пробег по всей ширине
                            for (int iRow = 0; iRow < table.Rows.Count; iRow++)
                            {
                                string value = Convert.ToString(table.Rows[iRow][iCell]).Trim();
                                // Width is the value length plus 5, capped at 40 characters. For
                                // example, "12345" gives 10.
                                int sheetWidth = value.Length + 5;
                                sheetWidth = (sheetWidth > 40 ? 40 : sheetWidth);
                                sheet.Rows[iRow + 3+1].Cells[iUsefullColumns].Value = value;
                                // Excel column widths are in 1/256 of a character, hence the
                                // factor 256.
                                sheet.Columns[iUsefullColumns].Width = sheetWidth * 256;
                                sheet.Rows[iRow + 3+1].Cells[iUsefullColumns].CellFormat.WrapText =
                                    ExcelDefaultableBoolean.False;
                            }
   
                            iUsefullColumns++;
                        }
                    }
                }
                else // Обычный отчет
                {
                    // Ordinary reports export only columns whose names start with "col" and that
                    // are not hidden in the Ext grid settings. A missing Ext column entry throws
                    // and ends in "ERR".
                    for (int iCell = 0; iCell < table.Columns.Count; iCell++)
                    {
                        string colKey = table.Columns[iCell].Caption;
                        ExtColumn colModel = GetExtColumn(tab.ExtGridSettings, colKey);
                        // Hidden columns are checked against the tab's ExtGridSettings model
                        // through GetExtColumn.
                        if (colKey.ToLower().StartsWith("col") && !colModel.hidden)
                        {
                            // Column type 0 is written as a number, and any other type as text.
                            int colType = documentList.ColumnValType(colKey);
                            IWorksheetCellFormat cellFormat = sheet.Rows[3].Cells[iUsefullColumns].CellFormat;
                            cellFormat.Font.Bold = ExcelDefaultableBoolean.True;
                            cellFormat.WrapText = ExcelDefaultableBoolean.True;
                            cellFormat.FillPattern = FillPatternStyle.Solid;
                            cellFormat.FillPatternBackgroundColor = Color.LightBlue;
                            cellFormat.FillPatternForegroundColor = Color.LightBlue; 
                            cellFormat.Alignment = HorizontalCellAlignment.Center;
                            cellFormat.VerticalAlignment = VerticalCellAlignment.Center;
                            cellFormat.BottomBorderColor = Color.Black;
                            cellFormat.BottomBorderStyle = Infragistics.Documents.Excel.CellBorderLineStyle.Thin;
                            cellFormat.LeftBorderColor = Color.Black;
                            cellFormat.LeftBorderStyle = Infragistics.Documents.Excel.CellBorderLineStyle.Thin;
                            cellFormat.RightBorderColor = Color.Black;
                            cellFormat.RightBorderStyle = Infragistics.Documents.Excel.CellBorderLineStyle.Thin;
                            cellFormat.TopBorderColor = Color.Black;
                            cellFormat.TopBorderStyle = Infragistics.Documents.Excel.CellBorderLineStyle.Thin;
                            sheet.Rows[3].Height = 1280;
                            sheet.Rows[3].Cells[iUsefullColumns].Value = documentList.ColumnCaption(colKey);
                            
                            // k holds the column width, starting at 5 characters.
                            int k = 5;
                            for (int jIter = 0; jIter < table.Rows.Count; jIter++)
                            {
                                string value = Convert.ToString(table.Rows[jIter][colKey]);

                                long intVal;
                                // Parses each value both as a long and as a double. A value that
                                // does not parse as a double becomes 0.
                                bool intDefined = Int64.TryParse(value, out intVal); 
                                
                                double doubleVal;
                                Double.TryParse(value, out doubleVal);

                                // A numeric column gets a format with the configured number of
                                // decimal places.
                                if (colType == 0)
                                {
                                    int decplace = documentList.ColumnValLen(colKey);
                                    sheet.Rows[jIter + 3+1].Cells[iUsefullColumns].Value = doubleVal;
                                    // The base format "#,##" is used unchanged when there are no
                                    // decimal places.
                                    string format = "#,##";

                                    // With decplace 2, the format becomes "#,##0.00".
                                    if (decplace > 0)
                                    {
                                        format = format + "0." + new string('0', decplace);
                                    }

                                    sheet.Rows[jIter + 3 + 1].Cells[iUsefullColumns].CellFormat.FormatString = format;
                                }
                                else
                                {
                                    // Text that is not an integer wraps inside its cell.
                                    if (!intDefined) sheet.Rows[jIter + 3 +1].Cells[iUsefullColumns].CellFormat.WrapText =
                                                     ExcelDefaultableBoolean.True;

                                    sheet.Rows[jIter + 3 + 1].Cells[iUsefullColumns].Value = value;
                                }
                                // Width is the longest value plus 3, capped at 40. For example,
                                // values of length 4 and 10 give 13.
                                int w = value.Length + 3;
                                k = w > k ? w : k;
                                if (k > 40) k = 40;
                            }
                            // The final width is in 1/256 of a character.
                            sheet.Columns[iUsefullColumns].Width = k * 256;
                            iUsefullColumns++;
                        }
                    }
                }

                
                // The workbook is saved to the folder created above before the URL is built.
                workbook.Save(pathSave);

                // The URL repeats the folder and file name under TEMP/selection on the server
                // address from UserID.
                string reportUrl = UserID.GetUID().RealServerAddress + @"TEMP/selection/" + folder + @"/" + fileName;
                return reportUrl;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка ExcelExport(...) \r\n {0}", ex.Message);
                Logger.ERROR(msg);
                // The client receives "ERR" rather than an exception.
                return "ERR";
            }
        }
        #endregion Excel

        /// <summary>
        /// Проверка оперативных новостей. По AjaxPro.AjaxMethod() можно возвращать только 1 объект
        /// </summary>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string CheckNewMessages()
        {
            // Runs RO_WEB_NEWS_OPER and flattens its first table. Every cell is followed by "|"
            // and every row by "@": for example, two rows of two columns give "a|b|@c|d|@". No
            // data or any error gives "".
            string messages = "";
            try
            {
                string query = string.Format("exec RO_WEB_NEWS_OPER");
                // The procedure call's result set is read as a DataSet, and only its first table
                // is used.
                DataSet dataSet = SQLCommon.ExecuteDataSet(query);
                if (dataSet == null)
                {
                    return messages;
                }

                if (dataSet.Tables.Count == 0)
                {
                    return messages;
                }

                if (dataSet.Tables[0].Rows.Count == 0)
                {
                    return messages;
                }
                int rowsCount = dataSet.Tables[0].Rows.Count;
                if (rowsCount == 0)
                {
                    return messages;
                }

                // Rows and columns are joined in the order the procedure returns them.
                for (int i = 0; i < rowsCount; i++)
                {
                    for (int j = 0; j < dataSet.Tables[0].Columns.Count; j++)
                    {
                        // Cell values are joined as text with no escaping, so a "|" or "@" inside
                        // a value is indistinguishable from a separator.
                        messages += dataSet.Tables[0].Rows[i][j] + "|";
                    }
                    messages += "@";
                }

                return messages;
            }
            catch (Exception ex)
            {
                Logger.ERROR(String.Format("Ошибка получения оперативных новостей: {0}", ex));
                return "";
            }
        }

        /// <summary>
        /// Сохранение таблицы (без вопросов, т.к. обработка из-под скриптов)
        /// </summary>
        /// <param name="mks"></param>
        /// <param name="fi"></param>
        /// <param name="rn"></param>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string SaveTable(int mks, int fi, String rn)
        {
            // Saves the document through Utils.SaveTable and returns the summary form link kept
            // under "iLinkSF"+rn. Returns "ERR" when the operation result is non-zero or anything
            // throws.
            try
            {
                String sLinkSF = "ERR";

                // Сохранение таблицы с формированием отчета...
                String sMessage;
                Boolean bIsYesNoAnswer;
                int iOperationResult;

                // Utils.SaveTable returns a disposable object that this using block disposes. Its
                // message and yes/no outputs are not used here.
                using (Utils.SaveTable("", out sMessage, out bIsYesNoAnswer, out iOperationResult, rn))
                {
                    // Result 0 means success. Only then is the link read from the cache.
                    if (iOperationResult == 0)
                    {
                        sLinkSF = WSCache.Get("iLinkSF" + rn) as String;
                    }
                }
                // This can be null if the key holds no string.
                return sLinkSF;
            }
            catch
            {
                return "ERR";
            }
        }
        /// <summary>
        /// Adds a note to a saved form. Returns null on success or the exception message on
        /// failure.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string AddNote(string linkSavedForm, string note)
        {
            try
            {
                // The form link must be numeric. Apostrophes in the note are doubled for the SQL
                // literal: for example, "it's" becomes 'it''s'. A null note is stored as empty.
                SQLCommon.ExecuteNonQuery(string.Format("exec dbo.RO_ADD_NOTE {0}, '{1}'",
                    Convert.ToInt64(linkSavedForm), (note ?? "").Replace("'", "''")));
                // Null means success to the client; any other string is an error message.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Applies a bulk operation (clear, round0, round1, mult1000, div1000) to every numeric
        /// "col" column in every row of the filtered table. Each row gets upd_cells_mask, one
        /// character per "col" column. The table is written to disk, and "OK" or "ERR" is returned.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string TableOperation(int idxTab, string operation, string rn) 
        {
            try
            {
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;
                // The filtered table is used, so only rows passing the current filter are changed.
                DataTable tableFilter = Utils.TabData_f(tab);

                if (tab != null)
                {
                    DocumentList documentList = tab.documentList;

                    // A conversion error in any row ends the whole call with "ERR".
                    foreach (DataRow row in tableFilter.Rows)
                    {
                        string mask = "";
                        // новый тип полей - общее поле - дополнительное поле 
                        for (int j = 0; j < tableFilter.Columns.Count; j++)
                        {
                            string colName = tableFilter.Columns[j].ColumnName.ToLower();
                            // Only "col" columns count, both for the mask and for the operation.
                            if (colName.StartsWith("col"))
                            {
                                int type = documentList.ColumnValType(colName);
                                int extended;
                                // dop_<column> marks an extra field. A missing column or a value
                                // that is not an Int32 counts as 0.
                                try
                                {
                                    extended = (int) row["dop_" + colName];
                                }
                                catch
                                {
                                    extended = 0;
                                }
                                // A column is skipped with mask "0" when its type is not numeric
                                // or its dop_ value is negative. For example, col1 numeric, col2
                                // text and col3 with dop -1 give "100".
                                if ((type != 0) || (extended < 0))
                                {
                                    mask += "0";
                                    continue;
                                }
                                mask += "1";
                                var v = row[j];
                                double val = Convert.ToDouble(v is DBNull ? 0 : v);
                                object newVal = v;
                                // An unknown operation keeps the original value, which is still
                                // written back and marked.
                                switch (operation)
                                {
                                    case "clear":
                                        newVal = 0;
                                        break;
                                    case "round0":
                                        newVal = Math.Round(val, 0);
                                        break;
                                    case "round1":
                                        newVal = Math.Round(val, 1);
                                        break;
                                    case "mult1000":
                                        newVal = val * 1000;
                                        break;
                                    case "div1000":
                                        newVal = val / 1000;
                                        break;
                                }
                                // The result is written as text, for example 1234.5 × 1000 becomes
                                // "1234500".
                                Utils.SaveInCell(row, colName, String.Format("{0}", newVal));
                            }
                        }
                        // The mask tells which cells the operation touched.
                        Utils.SaveInCell(row, "upd_cells_mask", mask);
                        if (tableFilter.Columns.Contains("UPD"))
                        {
                            Utils.SaveInCell(row, "upd", "1");
                        }
                    }
                    // Only the disk copy is written here; there is no Cache.Insert in this method.
                    DocumentFiles.SaveDTtoFile(tableFilter, tab.fileName_f);
                }
                return "OK";
            }
            catch (Exception ex)
            {
                Logger.ERROR("TableOperation error: "+ex.Message);
                return "ERR";
            }
        }

        /// <summary>
        /// Returns the summary form's organisation links as a comma list, for example "12 15"
        /// becomes "12,15". An empty result becomes "0".
        /// </summary>
        private string getOrgLinks(string linkSf)
        {
            // The procedure fills an output parameter, which the final select returns as a scalar.
            // The form link must be numeric.
            string query = string.Format("declare @p2 varchar(8000) set @p2='' exec RA_ENUM_LINK_SVOD_BY_LSF {0},@p2 output select @p2", Convert.ToInt64(linkSf));
            // Spaces in the returned list become commas before the empty check.
            string res = SQLCommon.ExecuteScalar(query).Replace(' ', ',');
            if (!string.IsNullOrEmpty(res))
            {
                return res;
            }
            else
            {
                return "0";
            }
        }

        #region Новый (EXT) режим

        /// <summary>
        /// Saves the page being left into the filtered table, then returns the requested Ext page
        /// as JSON. Any failure returns "ERR" without logging.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string GetExtPageDataTable(int idxTab, string start, string limit, string sort, string dir, string cellsValues,
           string deletedLinks, string rn)
        {
            try
            {
                // The edits are saved before reading, so the returned page reflects them.
                SavePageGrid(idxTab, cellsValues, deletedLinks, rn);

                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;
                DataTable table = Utils.TabData_f(tab);

                // The sort expression is built the same way as in the getDataPage action.
                if (!string.IsNullOrEmpty(sort) && !string.IsNullOrEmpty(sort))
                {
                    Utils.SortDataTable(table, sort + " " + dir);
                }

                // The column model is built from the tab and the table and passed to
                // GetJsonDataPage, which cuts out the page between start and limit.
                List<ExtColumn> colModel = ExtGridUtils.GetColModel(tab, table, null);
                string res = ExtGridUtils.GetJsonDataPage(start, limit, table, colModel);

                // Only the first data request after Page_Load finds the open tick, so the duration
                // is logged once.
                if (System.Web.HttpContext.Current.Session["OpenTable" + rn] != null)
                {
                    int openTime =  (int)System.Web.HttpContext.Current.Session["OpenTable" + rn];
                    // For example, a tick difference of 2500 is logged as 2.5 seconds.
                    double sec = (Environment.TickCount - openTime)/1000.0;
                    Logger.INFO("Открыта таблица на редактирование <DURATION>" + sec + "<DURATION>");
                    System.Web.HttpContext.Current.Session.Remove("OpenTable" + rn);
                }

                return res;
            }
            catch (Exception ex)
            {
                return "ERR";
            }
        }

        /// <summary>
        /// Returns the tab's Ext grid settings. Returns null for a non-WebTab entry or on any
        /// logged error.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public object GetGridSettings(int idxTab, string rn)
        {
            try
            {
                Logger.DEBUG("Начало GetGridSettings");
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");

                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;

                // Settings are returned only when the entry is a WebTab.
                if (tab != null) return tab.ExtGridSettings;
            }
            catch(Exception ex)
            {
                Logger.ERROR("GetGridSettings error: "+ex.Message);
            }
            // Null reaches the client for both failure cases.
            return null;
        }

        /// <summary>
        /// Writes one Ext cell edit into the filtered table. It also stores the client's
        /// upd_cells_mask, sets upd and queues rn for auto-save. Returns "OK", or "ERR" on any
        /// logged error, including a value that is not a string.
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string SaveCell(Object value, string colKey, string lccValue, string rn, int idxTab, string updCellsMask)
        {
            try
            {
                Document document = WSCache.Get("ER" + rn) as Document;

                if (document == null) throw new Exception("Не извлечен из сессии Document (null)");
                if (document.report == null) throw new Exception("document.report = null");
                if (document.report.Tabs == null) throw new Exception("document.report.Tabs = null");
                ArrayList tabs = document.report.Tabs;
                WebTab tab = tabs[idxTab] as WebTab;
                using (DataTable table = Utils.TabData_f(tab))
                {
                    // The row key lccValue is inserted without quotes, as in the other lookups.
                    DataRow[] rows = table.Select(string.Format("link_close_code={0}", lccValue));
                    if (rows.Length != 0)
                    {
                        // The value is cast to string, so a non-string value throws.
                        Utils.SaveInCell(rows[0], colKey, (string) value);
                        Utils.SaveInCell(rows[0], "upd_cells_mask", updCellsMask);
                        if (table.Columns.Contains("upd"))
                        {
                            Utils.SaveInCell(rows[0], "upd", "1");
                        }
                        // The auto-save queue is fed only when a row was actually changed.
                        Utils.AddToAutoSaveQueue(rn);
                    }
                    // The table is cached and written even when no row matched.
                    if (tab != null)
                    {
                        HttpContext.Current.Cache.Insert(tab.fileName_f, table);
                        DocumentFiles.SaveDTtoFile(table, tab.fileName_f);
                    }
                }
                return "OK";
            }
            catch (Exception ex)
            {
                Logger.ERROR("SaveCell error: " + ex.Message);
                return "ERR";
            }
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetDictionaryResult(string cellValue, string dictInfo, string rn, string colKey)
        {
            try
            {
                // dictInfo serves as both the dictionary code and its info. There is no control
                // and the grid is fixed.
                DictionaryParameters dp = new DictionaryParameters
                {
                    m_dictionaryCode = dictInfo,
                    m_dictInfo = dictInfo,
                    m_rn = rn,
                    m_control = null,
                    m_val = null,
                    m_dap = null,
                    m_fixedGrid = true
                };

                // These calls run on a fresh connection, before m_path, m_colToReturn and
                // m_elementsInto are read below.
                using (var cnn = SQLCommon.NewSqlConnection())
                {
                    dp.PrepareCallDictInfo(cnn);
                    dp.PrepareSource(cnn);
                }
                string result = "";
                // The filtered copy of the dictionary is read from m_path plus "_f".
                using (DataTable table = Utils.TableData(dp.m_path + "_f", false))
                {
                    // Both lists are lowercased, and the element names are trimmed only when rows
                    // are read.
                    string[] arrColToReturn = dp.m_colToReturn.ToLower().Split(',');
                    string[] arrElementsInto = dp.m_elementsInto.ToLower().Split(',');
                    int idxFound = -1;
                    // Finds colKey among the returned columns. If it appears more than once, the
                    // last match wins.
                    for (int i=0; i<arrColToReturn.Length; i++) 
                    {
                        if (Utils.IsStringsEqual(colKey, arrColToReturn[i]))
                        {
                            idxFound = i;
                        }
                    }
                    // A column that is not listed, or that has no element name, yields an empty
                    // result.
                    if ((idxFound < 0) || Utils.IsStringEmpty(arrElementsInto[idxFound])) { return result; }
                    // Apostrophes in the cell value are doubled for the select expression literal.
                    DataRow[] rows = table.Select(string.Format("{0} = '{1}'", arrElementsInto[idxFound], cellValue.Replace("'", "''")));
                    if (rows.Length > 0)
                    {
                        // Takes the first matching row and appends every element value followed by
                        // '^'.
                        foreach (string s in arrElementsInto)
                        {
                            object o = rows[0][s.Trim()];
                            result += o != null ? o + "^" : "^";
                        }
                        // The column list is appended after '@', so the client can match each
                        // value to its column.
                        result += "@" + dp.m_colToReturn;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.ERROR("GetDictionaryResult error: " + ex.Message);
                return "ERR";
            }
        }
        #endregion
    }
}
