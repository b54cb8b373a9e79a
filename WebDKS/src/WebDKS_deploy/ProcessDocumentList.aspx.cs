/*
 * Builds a page that shows one kind of document list in an Infragistics grid and answers the AJAX
 * calls that the page's scripts make against that list. On first load it reads the query string,
 * builds a DocumentList, fills hidden fields, the toolbar and the grid settings, and stores the
 * list in WSCache under "documentList" plus the rn value. Each later AJAX method and grid event
 * fetches that same cached object by rn, changes it and stores it back. View state is also kept in
 * the session under a per-rn key, so copies of the page with different rn values keep separate
 * state. Grid rows are loaded on demand through XML requests handled by the data source, layout
 * and row events below.
 */
using System;
using System.Web;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.Win32;
using AjaxPro;
using Microsoft.ApplicationBlocks.Data;

using Infragistics.WebUI.UltraWebGrid;
using System.Configuration;
using System.Xml;
using System.Linq;


namespace WebDKS
{
    /// <summary>
    /// Implements IRequiresSessionState so that Session is available to the state overrides and to
    /// the cached list.
    /// </summary>
    public class ProcessDocumentList : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        protected System.Web.UI.WebControls.Literal pageTitle;
        protected System.Web.UI.WebControls.Label lbDocumentName;
        protected System.Web.UI.WebControls.Label lbDate;

        protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;

        protected System.Web.UI.WebControls.ImageButton btGoBegin;
        protected System.Web.UI.WebControls.ImageButton btGoBack;
        protected System.Web.UI.WebControls.TextBox goPage;
        protected System.Web.UI.WebControls.ImageButton btGoNext;
        protected System.Web.UI.WebControls.ImageButton btGoEnd;
        protected System.Web.UI.WebControls.Label pagesInfo;

        protected System.Web.UI.WebControls.Label cptFilter;

        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;

        protected System.Web.UI.HtmlControls.HtmlForm Form1;


        /// <summary>
        /// Set only on the first (non-postback) load. On postbacks and grid XML requests it stays
        /// null, which is why the handlers below read the list from WSCache instead.
        /// </summary>
        private DocumentList m_documentList;    // инициализируется в Page_Load
        /// <summary>
        /// Holds the rn query value, replaced by "0" when empty. It suffixes the WSCache key and is
        /// sent to the client as hrn, so AJAX calls can name the same cached list.
        /// </summary>
        private string m_rn = null;
        /// <summary>
        /// Holds the re-encoded nm query value, or an empty string. It is passed to the client as
        /// hOrgName.
        /// </summary>
        private string m_orgName = null;
        // Переопределяем методы управления состоянием, чтобы передать состояние страницы
        // (Тут можно, например, свою логику по сохранению, как в памяти и даже в БД)
        protected override object LoadPageStateFromPersistenceMedium()
        {
            // The key uses the raw rn value. An empty rn therefore gives "DocListState", while the
            // cache key used elsewhere becomes "documentList0".
            return Session["DocListState" + Request.QueryString["rn"]];
        }

        // Собственно сохранение состояния в сессию
        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            // Session.Add overwrites an entry with the same key, so each save replaces the
            // previous state for this rn.
            Session.Add("DocListState" + Request.QueryString["rn"], viewState);
        }


        //------------------------------------------------------------------------------
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // On postbacks the list already lives in WSCache and the view state comes back from
            // the session, so the initialization below runs only once per page instance.
            if (IsPostBack)
                return;

            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);     // отмена кеширования страницы браузером
            // Registers this page type with AjaxPro so that the AjaxMethod members below can be
            // called from client script.
            Utility.RegisterTypeForAjax(typeof(ProcessDocumentList));

            Logger.DEBUG("Зашли на форму списка форм");
            ClientScript.RegisterHiddenField("debugState", ConfigurationManager.AppSettings["debugState"]);

            // Response.Redirect with only a URL ends the response, so nothing below runs without a
            // current user.
            if (UserID.Current == null)
                Response.Redirect("login.aspx");

            ClientScript.RegisterHiddenField("repGenFormat", UserID.Current.RepGenFormat.ToString());

            string link = Request.QueryString["link"];
            string nodeLink = Request.QueryString["nodeLink"];
            m_rn = Request.QueryString["rn"];
            // Takes the UTF-8 bytes of nm, converts them from UTF-8 to code page 1251 bytes, and
            // reads those bytes back as UTF-8. A missing or empty nm gives an empty string.
            m_orgName = Utils.IsStringEmpty(Request.QueryString["nm"]) ?
                                            "" : Encoding.UTF8.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1251), 
                                                                        Encoding.UTF8.GetBytes(Request.QueryString["nm"])));
                                
            m_rn = Utils.IsStringEmpty(m_rn) ? "0" : m_rn;

            // Without a link no DocumentList is built, so InitWebForm is skipped and nothing is
            // cached for this rn.
            if (Utils.IsStringEmpty(link))
            {
                return;
            }

            // With no nodeLink the list is built from the link alone. Otherwise it is built in
            // TreeNodeLinked mode, tied to that node.
            if (Utils.IsStringEmpty(nodeLink))
            {
                Logger.DEBUG(string.Format("Созданием DocumentList(link={0})", link));
                m_documentList = new DocumentList(link);
                Logger.INFO(string.Format("Создан DocumentList(link={0})", link));
            }
            else
            {
                Logger.DEBUG(string.Format("Созданием DocumentList(link={0}, nodetag={1}, TreeNodeLinked)", link, nodeLink));
                m_documentList = new DocumentList(link, nodeLink, DocumentList.CreateMode.TreeNodeLinked);
                Logger.INFO(string.Format("Создан DocumentList(link={0}, nodetag={1}, TreeNodeLinked)", link, nodeLink));
            }

            // Keeps the list's own NodeTag when nodeLink is null and overrides it with the query
            // value otherwise. The list is then cached by rn after the form is set up.
            m_documentList.Properties.NodeTag = nodeLink ?? m_documentList.Properties.NodeTag;

            //---------------------------
            InitWebForm();
            //---------------------------

            WSCache.Set(m_documentList, "documentList" + m_rn);
            Logger.DEBUG("Сохранен DocumentList в сессию");

        }


        //------------------------------------------------------------------------------
        private void InitWebForm()
        {
            // Hidden fields come first. The filter caption and toolbar read the same list
            // properties, while rows arrive later through the grid's data source event.
            SetHiddenFields();
            InitUltraWebGrid();
            FilterInitialization();

            // инициализим тулбар панель
            InitToolBar();

            lbDate.Text = Utils.UserPeriodAndData;
            lbDocumentName.Text = m_documentList.Properties.Name;
            
            //Если реестр сохраненных выборок
            switch (m_documentList.Properties.Code.Trim().ToUpper())
            {
                // Only this code changes the page title. Any other code leaves pageTitle as the
                // markup sets it.
                case "RT_ANALITICS_REESTR":
                    pageTitle.Text = "Реестр сохраненных выборок";
                    break;
            }
        }

        private void FilterInitialization()
        {
            // The filter string holds entries of the form "name#value" separated by ';'. The
            // caption shows only whether any entry has a value.
            Logger.DEBUG(String.Format("Определение надписей фильтра списка форм [{0}]", m_documentList.StringFilter));

            string docFilter = m_documentList.StringFilter;
            bool filterIsApplied = false;

            if (!Utils.IsStringEmpty(docFilter))
            {
                // The trailing ';' is removed before splitting so the last entry does not produce
                // an empty row, and any empty rows that remain are skipped. For example, "A#;B#5;"
                // becomes "A#;B#5", giving rows "A#" and "B#5".
                string stFilter = docFilter.Trim().TrimEnd(';');
                string[] rows = stFilter.Split(';');

                foreach (string row in rows)
                {
                    if (Utils.IsStringEmpty(row))
                        continue;

                    string[] nv = row.Split('#');
                    // A filter counts as applied once one entry has a non-empty value. "A#" has an
                    // empty value and is passed over; "B#5" sets the flag and ends the loop.
                    if (nv[1] != null && nv[1] != "")
                    {
                        filterIsApplied = true;
                        break;
                    }
                }
            }
            // With no filter string, or only empty values, the caption is cleared.
            cptFilter.Text = filterIsApplied ? "Применен фильтр" : "";
        }


        /// <summary>
        /// Registers the hidden inputs the client script reads: the filter, rn, the document
        /// identifiers, the user label, the close and linked-object codes, and the paging state.
        /// </summary>
        private void SetHiddenFields()
        {
            Logger.DEBUG("Установка скрытых полей и полей навигации списка форм");
            ClientScript.RegisterHiddenField("hFilter", m_documentList.StringFilter);
            ClientScript.RegisterHiddenField("hrn", m_rn);
            ClientScript.RegisterHiddenField("hihDocCode", m_documentList.Properties.Code.Trim());
            ClientScript.RegisterHiddenField("hihNavLink", m_documentList.Properties.NavLink);
            ClientScript.RegisterHiddenField("hihDocName", m_documentList.Properties.Name);
            ClientScript.RegisterHiddenField("hihDocLink", m_documentList.Properties.Link);
            ClientScript.RegisterHiddenField("hihClassCode", m_documentList.Properties.ClassCode.Trim());
            ClientScript.RegisterHiddenField("hihNodeTag", m_documentList.Properties.NodeTag.Trim());
            // Rendered as "Name [Account]" from the object returned by UserID.GetUID().
            ClientScript.RegisterHiddenField("hiddenUserName", string.Format("{0} [{1}]", UserID.GetUID().Name, UserID.GetUID().UserAccount));
            // CloseCode and LinkedObjectCode are sent lowercased.
            ClientScript.RegisterHiddenField("hiddenCloseCode", m_documentList.CloseCode.ToLower());
            ClientScript.RegisterHiddenField("hihLinkedObjectCode", m_documentList.LinkedObjectCode.ToLower());
            // Paging starts at page 1 on first load, and countPages comes from PagesCount, so a
            // list with 7 pages shows "1 из 7" in pagesInfo.
            ClientScript.RegisterHiddenField("currentPage", "1");
            ClientScript.RegisterHiddenField("countPages", m_documentList.PagesCount.ToString());
            ClientScript.RegisterHiddenField("hOrgName", m_orgName);
            ClientScript.RegisterHiddenField("hPrintOptions", "");

            pagesInfo.Text = string.Format("1 из {0}", m_documentList.PagesCount);
            goPage.Text = "1";





        }

        private void InitToolBar()
        {
            Logger.DEBUG("Инициализация тулбара списка форм");
            // обработчики клика кнопок навигации
            btGoNext.Attributes["onclick"] = "DocList_GoPage(1);return false";
            // Each button calls DocList_GoPage with a code: 1 is next, 2 is back, 3 is first and 4
            // is last. The trailing return false stops the image button from posting the form.
            btGoBack.Attributes["onclick"] = "DocList_GoPage(2);return false;";
            btGoBegin.Attributes["onclick"] = "DocList_GoPage(3);return false;";
            btGoEnd.Attributes["onclick"] = "DocList_GoPage(4);return false;";
            // Key presses in the page box go to DocList_PageKeyPressed, whose return value decides
            // whether the key is accepted.
            goPage.Attributes["onKeyPress"] = "return DocList_PageKeyPressed();";

            // определяем подсказки
            btGoBack.ToolTip = "На предыдущую страницу";
            btGoNext.ToolTip = "На следующую страницу";
            btGoEnd.ToolTip = "На последнюю страницу";
            btGoBegin.ToolTip = "На первую страницу";

            // Builds the list's own toolbar buttons inside PlaceHolder1.
            Toolbar.CreateToolBar(m_documentList.toolBar, PlaceHolder1);
            Logger.DEBUG("Завершена инициализация тулбара списка форм");
        }
        //------------------------------------------------------------------------------
        private void InitUltraWebGrid()
        {
            Logger.DEBUG("Инициализация uwg списка форм");
            // XML browser level and XML load on demand make the grid fetch rows through XML
            // requests. Those requests are served by the InitializeDataSource, InitializeLayout
            // and InitializeRow handlers below.
            uwg.Browser = BrowserLevel.Xml;
            uwg.DisplayLayout.LoadOnDemand = Infragistics.WebUI.UltraWebGrid.LoadOnDemand.Xml;
            uwg.DisplayLayout.SelectTypeColDefault = SelectType.NotSet;
            uwg.DisplayLayout.SelectTypeRowDefault = SelectType.Single;
            // Column moving and sorting are done on the server, and header clicks can sort by
            // several columns.
            uwg.DisplayLayout.AllowColumnMovingDefault = AllowColumnMoving.OnServer;
            uwg.DisplayLayout.CellClickActionDefault = CellClickAction.RowSelect;
            uwg.DisplayLayout.AllowUpdateDefault = AllowUpdate.Yes;
            uwg.DisplayLayout.AllowSortingDefault = AllowSorting.OnServer;
            uwg.DisplayLayout.HeaderClickActionDefault = HeaderClickAction.SortMulti;
            uwg.DisplayLayout.AllowColSizingDefault = AllowSizing.Free;
            uwg.DisplayLayout.SelectedRowStyleDefault.Font.Bold = true;
            uwg.DisplayLayout.SelectedRowStyleDefault.ForeColor = Color.Black;
            uwg.DisplayLayout.RowSelectorStyleDefault.HorizontalAlign = HorizontalAlign.Center;
            uwg.DisplayLayout.RowSelectorStyleDefault.Padding.Left = System.Web.UI.WebControls.Unit.Pixel(0);
            uwg.DisplayLayout.JavaScriptFileName = "ks_scripts/ig/ig_WebGrid.js";
            uwg.DisplayLayout.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
            // These strings name client-side functions; double-clicking a row calls EditDocument.
            uwg.DisplayLayout.ClientSideEvents.AfterXmlHttpResponseProcessed = "DocList_AfterXmlHttpResponseProcessed";
            uwg.DisplayLayout.ClientSideEvents.XmlHTTPResponseHandler = "Grid_XmlHTTPResponseHandler";
            uwg.DisplayLayout.ClientSideEvents.DblClickHandler = "EditDocument";


            // One 8-point Verdana font is applied to the grid, its frame, headers and rows so that
            // they match.
            var fontSize = FontUnit.Point(8);
            uwg.Font.Size = fontSize;
            uwg.Font.Name = "Verdana";
            uwg.DisplayLayout.FrameStyle.Font.Size = fontSize;
            uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
            uwg.DisplayLayout.HeaderStyleDefault.Font.Size = fontSize;
            uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
            uwg.DisplayLayout.RowStyleDefault.Font.Size = fontSize;
            uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";
            Logger.DEBUG("Завершена инициализация uwg списка форм");
        }

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // InitializeComponent hooks the three grid events before base.OnInit runs.
            base.OnInit(e);
        }

        // <summary>
        // Required method for Designer support - do not modify
        // the contents of this method with the code editor.
        // </summary>
        private void InitializeComponent()
        {
            this.uwg.InitializeRow += new Infragistics.WebUI.UltraWebGrid.InitializeRowEventHandler(this.uwg_InitializeRow);
            this.uwg.InitializeLayout += new Infragistics.WebUI.UltraWebGrid.InitializeLayoutEventHandler(this.uwg_InitializeLayout);
            this.uwg.InitializeDataSource += new Infragistics.WebUI.UltraWebGrid.InitializeDataSourceEventHandler(this.uwg_InitializeDataSource);
        }

        //------------------------------------------------------------------------------
        private static string SqlString(string value)
        {
            // Wraps a value as a T-SQL string literal by doubling apostrophes, and null becomes an
            // empty literal. For example, a'b gives 'a''b'.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public int SaveToSession(string varName, object varVal)
        {
            // Stores any value from the client in WSCache under the given name. It returns 0 on
            // success and -1 after logging any exception.
            try
            {
                WSCache.Set(varVal, varName);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.ERROR(ex);
                return -1;
            }
        }
        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string DeleteRecords(string links, string rn)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX::СД, начало DeleteRecords('{0}')", links));

                // The list is looked up by rn, the same key Page_Load used. The checks below
                // reject an empty links string and a missing list.
                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;


                if (Utils.IsStringEmpty(links))
                    throw new Exception("Не определены линки");

                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                System.Data.DataSet ds = m_documentList.DeleteDocuments(links);
                // The procedure's result decides the reply. With no dataset, no table, no row or
                // no TEXT column the reply is "OK"; otherwise it is the first row's TEXT value as
                // a string.
                string msg = ((ds == null) || (ds.Tables.Count == 0) || (ds.Tables[0].Rows.Count == 0) || !ds.Tables[0].Columns.Contains("TEXT")) ? "OK" :
                    string.Format("{0}", ds.Tables[0].Rows[0]["TEXT"]);

                // The list reloads its records after deletion and is written back to WSCache, so
                // later grid requests see the change.
                m_documentList.RefreshAllRecords();
                WSCache.Set(m_documentList, "documentList" + rn);
                Logger.DEBUG(string.Format("AJAX::СД, закончено DeleteRecords('{0}')", links));
                return msg;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при удалении документов c линками[{0}] \r\n[{1}]", links, ex.Message);
                Logger.ERROR(msg);
                // Errors are logged and rethrown with the links and the original message, so the
                // caller receives one combined exception text.
                throw new Exception(msg);
            }
        }

        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string SaveLinksInSession(string stLinks)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX::СД, начало SaveLinksInSession('{0}')", stLinks));
                // A new Random is seeded from the clock. The returned number is the only handle
                // the caller gets for finding the stored links.
                Random rnd = new Random();
                int rand = rnd.Next();

                string random = rand.ToString();
                // Trailing commas are dropped, so "12,15," is stored as "12,15" under "Links_"
                // plus the number.
                stLinks = stLinks.TrimEnd(',');
                WSCache.Set(stLinks, "Links_" + random);

                Logger.DEBUG(string.Format("AJAX::СД, закончено SaveLinksInSession('{0}')", stLinks));
                return random;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при сохрании в сессии линки документов, которые необходимо выгрузить \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }

        }

        
        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string RefreshDocumentList(string rn)
        {
            try
            {
                Logger.DEBUG("AJAX::СД, начало RefreshDocumentList()");
                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                // Reloads all records and writes the list back, then returns Utils.UserPeriod to
                // the caller.
                m_documentList.RefreshAllRecords();

                WSCache.Set(m_documentList, "documentList" + rn);
                Logger.DEBUG("AJAX::СД, закончено RefreshDocumentList())");
                return Utils.UserPeriod;
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при обновлении списка \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }


        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SaveGridSettings(string layColumns, string rn)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX::СД, начало SaveGridSettings('{0}')", layColumns));
                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                // Stores the column layout string from the client on the cached list. Nothing else
                // on the page changes here.
                m_documentList.GridSettings = layColumns;

                WSCache.Set(m_documentList, "documentList" + rn);
                Logger.DEBUG(string.Format("AJAX::СД, закончено SaveGridSettings('{0}')", layColumns));
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при сохранении настроек таблицы списка \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }
        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SaveFilter(string filterSettings, string rn)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX::СД, начало SaveFilter('{0}')", filterSettings));
                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                // The filter string is stored first and RefreshFilterExpression is called after
                // it, so the expression is rebuilt from the new string.
                m_documentList.StringFilter = filterSettings;
                m_documentList.RefreshFilterExpression();

                WSCache.Set(m_documentList, "documentList" + rn);
                Logger.DEBUG(string.Format("AJAX::СД, закончено SaveFilter('{0}')", filterSettings));
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при сохранении фильтра списка \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }
        //------------------------------------------------------------------------------
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void ComputeTotal(string link)
        {
            try
            {

                Logger.DEBUG(string.Format("AJAX::СД, начало ComputeTotal('{0}')", link));

                // Runs the totals procedure for one link, with an empty table list and the web
                // flag set. The link is quoted through SqlString.
                string comStr = string.Format("RI_REPORT_FORMULA_CALCULATE_ITOG @LSF={0},@cTables='', @isWeb=1", SqlString(link));

                System.Data.DataSet ds = SQLCommon.ExecuteDataSet(comStr);
                if ((ds != null) && (ds.Tables.Count > 0) && (ds.Tables[0].Rows.Count > 0))
                {
                    // Only the first cell of the first row is checked. A negative value becomes an
                    // exception, while a missing or empty result counts as success.
                    object retCode = ds.Tables[0].Rows[0][0];
                    if ((retCode != null) && ((int)retCode < 0))
                        throw new Exception("результат RI_REPORT_FORMULA_CALCULATE_ITOG < 0");
                }

                Logger.DEBUG(string.Format("AJAX::СД, конец ComputeTotal('{0}')", link));
            }
            catch (System.Exception e)
            {
                string msg = string.Format("Ошибка при расчете итогов ComputeTotal({0}) \r\n[{1}]\r\n", link, e.Message);
                Logger.ERROR(msg);
                throw new System.Exception(msg);
            }
        }


        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public string GetKsTypes(string formLink)
        {
            // Each row adds "checked|NAME|link@", so two rows give, for example, "1|A|10@0|B|11@"
            // with a trailing '@'. Only a dataset with exactly one table is read, and any other
            // count returns an empty string. Errors come back as "ERROR " plus the message instead
            // of an exception.
            string res = "";
            
            Logger.DEBUG(string.Format("GetKsTypes {0}", formLink));
            try
            {
                string sqlCom1 = string.Format("EXEC dbo.RO_SELECT_KS_INSIDE @varKSiLSF={0}", SqlString(formLink));
                DataSet ds = SQLCommon.ExecuteDataSet(sqlCom1);
                if (ds.Tables.Count == 1)
                {
                    DataTable dt = ds.Tables[0];
                    foreach (DataRow row in dt.Rows)
                        res += row["checked"] + "|" + row["NAME"] + "|" + row["link"] + "@";
                }
            }
            catch (System.Exception e)
            {
                res = "ERROR " + e.Message;
            }
            return res;
        }


        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public object GetPrintOptions(string link)
        {
            try
            {
                // The procedure must return at least two tables. The dataset is cached under
                // "PrintOptions_" plus the link and also returned to the caller.
                DataSet ds = SQLCommon.ExecuteDataSet(string.Format("exec dbo.WEB_PRINT_OPTIONS @varKSiLSF={0}", SqlString(link)));
                if (ds.Tables.Count < 2)
                    throw new Exception("Некорректная таблица параметров");

                WSCache.Set(ds, string.Format("PrintOptions_{0}", link));
                return ds;
            }
            catch (Exception ex)
            {
                Logger.ERROR("GetPrintOptions error: " + ex.Message);
                // Failures are logged, and the caller gets the string "ERR" instead of an
                // exception.
                return "ERR";
            }
        }


        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public List<string> GetTablesList(int linkSavedForm)
        {
            var res = new List<string>();
            try
            {
                // First finds the form behind the saved form, then lists that form's tables whose
                // val_type is 1.
                string varLSF_Form = SQLCommon.ExecuteScalar(string.Format("select link_form from report_saved_forms where link_saved_form = {0}", linkSavedForm));

                DataTable data = SQLCommon.ExecuteDataTable(string.Format("select link_table,name from report_tables where link_form = {0} and val_type = 1", varLSF_Form));
                if (data != null)
                {
                    // Each entry joins the table link and the trimmed name with '_'. For example,
                    // link 7 and name " Sales " give "7_Sales".
                    res.AddRange(data.Rows.Cast<DataRow>().Select(row => string.Format("{0}_{1}", row["link_table"], row["name"].ToString().Trim())));
                }
            }
            catch (System.Exception e)
            {
                // Errors are only logged, so the caller gets the list as built before the failure,
                // which is empty if either query failed.
                Logger.ERROR("GetTablesList error: " + e.Message);
            }
            return res;
        }

        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void ComputeTotalMask(int linkSavedForm, List<int> tableLinks, List<string> masks)
        {
            try
            {
                // Everything is sent as one batch, so the temporary tables #LSF and #Masks exist
                // on the same connection when RO_CALC_ITOG runs and receives their names. Each run
                // drops any earlier copies first.
                string cmdText = string.Format("if object_id('tempdb..#LSF') is NOT NULL drop table #LSF create table #LSF (LSF int) insert #LSF (LSF) values ({0}) " +
                    "if object_id('tempdb..#Masks') is NOT NULL drop table #Masks create table #Masks (LT int, Mask varchar(50)) ", linkSavedForm);
                // tableLinks and masks are read as parallel lists by index, and entries with a
                // null or empty mask are left out. For example, links [3,4] with masks ["a%",""]
                // insert only the row (3,'a%').
                for (int i = 0; i < tableLinks.Count; i++)
                {
                    if (!string.IsNullOrEmpty(masks[i]))
                        cmdText += string.Format("insert #Masks(LT, Mask) values ({0}, {1})", tableLinks[i], SqlString(masks[i]));
                }
                cmdText += "exec dbo.RO_CALC_ITOG '#Masks', '#LSF'";

                SQLCommon.ExecuteNonQuery(cmdText);
            }
            catch (Exception exc)
            {
                string msg = string.Format("Ошибка при расчете итогов ComputeTotalMask({0}) \r\n[{1}]\r\n", linkSavedForm, exc.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }

        //------------------------------------------------------------------------------
        private void uwg_InitializeDataSource(object sender, UltraGridEventArgs e)
        {

            try
            {
                Logger.DEBUG(string.Format("AJAX INFRAGISTICS::СД, начало uwg_InitializeDataSource"));


                // m_documentList is null on these grid requests, so the list is fetched again by
                // rn, which defaults to "0" just as in Page_Load.
                string rn = Request.QueryString["rn"];
                rn = Utils.IsStringEmpty(rn) ? "0" : rn;

                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                // The grid is bound to the list's filtered view, which is narrowed further for the
                // saved-selection registry.
                uwg.DataSource = GetOwnerDocuments(m_documentList);
                Logger.DEBUG(string.Format("AJAX INFRAGISTICS::СД, завершено uwg_InitializeDataSource"));
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при uwg_InitializeDataSource() \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }


        private DataView GetOwnerDocuments(DocumentList documentList)
        {
            var dt = documentList.FilteredSource;

            // For the registry code, unless showAllUsersSelections is exactly "true", the view
            // shows only rows whose owner_sel equals the current user name. Apostrophes in the
            // name are doubled for the filter expression.
            if (documentList.Properties.Code.Trim().ToUpper() == "RT_ANALITICS_REESTR" && 
                !string.Equals(ConfigurationManager.AppSettings["showAllUsersSelections"], "true"))
            {
                var userName = UserID.Current.Name;
                dt.RowFilter = "owner_sel = '" + (userName ?? "").Replace("'", "''") + "'";
            }

            return dt;
        }


        //------------------------------------------------------------------------------
        private void uwg_InitializeLayout(object sender, LayoutEventArgs e)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX INFRAGISTICS::СД, начало uwg_InitializeLayout"));


                string rn = Request.QueryString["rn"];
                rn = Utils.IsStringEmpty(rn) ? "0" : rn;

                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                // Paging uses the list's page size, and RowsRange is one row more; 50 documents
                // per page give a 51-row range.
                e.Layout.Pager.AllowPaging = true;
                e.Layout.Pager.PageSize = m_documentList.documentsInPage;           // количество записей в таблице на странице
                e.Layout.RowsRange = m_documentList.documentsInPage + 1;            // установка буфера для подгрузки

                // The grid's columns are set up from the list by UWGwrapper.
                UWGwrapper.AdjustGridByDocList(uwg, m_documentList);

                Logger.DEBUG(string.Format("AJAX INFRAGISTICS::СД, завершено uwg_InitializeLayout"));
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при uwg_InitializeLayout() \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }

        //------------------------------------------------------------------------------
        private void uwg_InitializeRow(object sender, RowEventArgs e)
        {
            try
            {
                string rn = Request.QueryString["rn"];
                rn = Utils.IsStringEmpty(rn) ? "0" : rn;

                Infragistics.WebUI.UltraWebGrid.UltraGridRow row = e.Row;

                DocumentList m_documentList = WSCache.Get("documentList" + rn) as DocumentList;
                if (m_documentList == null)
                    throw new Exception("Не извлечен из сессии documentList (null)");

                foreach (UltraGridColumn col in uwg.Columns)
                {
                    // Only CustomImage columns are processed; their Dictionary string maps cell
                    // values to images.
                    if (string.Compare(m_documentList.ColumnAspType(col.BaseColumnName), "CustomImage", true) == 0)
                    {
                        if (m_documentList.IsEditable(col.BaseColumnName))
                            col.AllowUpdate = Infragistics.WebUI.UltraWebGrid.AllowUpdate.No;

                        string dict = m_documentList.Dictionary(col.BaseColumnName);
                        if (dict.Trim() != "")
                        {
                            string[] st = dict.Split('@');
                            Hashtable ht = new Hashtable();
                            foreach (string s in st)
                            {
                                string[] dd = s.Split('#');
                                ht.Add(dd[1], dd[0]);
                            }
                            // When the cell text matches a key, the image becomes the cell's
                            // centred, non-repeating background and the text is cleared so only
                            // the image shows. Values with no match keep their text.
                            if (ht.ContainsKey(row.Cells.FromKey(col.BaseColumnName).Text))
                            {
                                row.Cells.FromKey(col.BaseColumnName).Style.CustomRules = "Background-repeat:no-repeat;background-position-x:center;z-index=-100";
                                row.Cells.FromKey(col.BaseColumnName).Style.BackgroundImage = ht[row.Cells.FromKey(col.BaseColumnName).Text].ToString();
                                row.Cells.FromKey(col.BaseColumnName).Text = "";
                            }
                        }
                    }
                }
                // Row styling applies only when the grid has an AccessRights cell with a non-null
                // value.
                if (row.Cells.FromKey("AccessRights") != null)
                {
                    object rights = row.Cells.FromKey("AccessRights").Value;
                    if (rights != null)
                    {
                        Int32 iRights = Convert.ToInt32(rights);
                        // Rows whose rights value lacks bit 2 are shown in gray italics. A value
                        // of 5 gives 5 & 2 = 0 and is grayed; 6 gives 2 and keeps the normal
                        // style.
                        if ((iRights & 2) == 0)
                        {
                            row.Style.ForeColor = System.Drawing.Color.Gray;
                            row.Style.Font.Italic = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Ошибка при uwg_InitializeRow() \r\n[{0}]", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }

        }
    }
}
