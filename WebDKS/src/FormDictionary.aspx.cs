/*
 * Shows a paged, read-only dictionary grid in a popup and returns the rows the user marks to the
 * calling element. On first load, query-string arguments are collected into DictionaryParameters,
 * and the grid and toolbar are configured. The parameters are then cached under
 * "dictionaryParameters_" plus the rn query value. Postbacks and the AJAX methods (saving grid
 * layout, saving a filter, resolving marked rows) find that state again only through the rn key.
 * View state is also kept in the session per rn. The grid data always comes from a table file at
 * the parameters' path with "_f" appended, which the dynamic selection branch rewrites before the
 * grid binds it.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace WebDKS
{
    public partial class FormDictionary : System.Web.UI.Page
    {
        /// <summary>
        /// Becomes true in InitFiltersControl when at least one column of the stored filter has a
        /// non-empty value.
        /// </summary>
        public bool m_FilterON = false;
        /// <summary>
        /// Page count shown in the pager; InitFiltersControl sets it to at least 1.
        /// </summary>
        public int m_countPages = 0;
        /// <summary>
        /// Filled only on the first, non-postback load; postbacks and AJAX calls read the cached
        /// copy by rn instead.
        /// </summary>
        private DictionaryParameters param;
        /// <summary>
        /// Переопределяем сохранение состояния entry-а в сессию
        /// </summary>
        /// <returns></returns>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            //восстановка
            object obj = Session["GridState_" + Request.QueryString["rn"]];
            // The key includes rn, so several dictionary windows open in one session keep separate
            // view state.
            return obj;
        }
        /// <summary>
        /// запись состояния в сессию
        /// </summary>
        /// <param name="viewState"></param>
        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            //сохранение
            Session.Add("GridState_" + Request.QueryString["rn"], viewState);
        }
        /// <summary>
        /// Подготовка параметров для работы со справочником
        /// </summary>
        private void PrepareParameters()
        {
            this.param = new DictionaryParameters();
            // The dictionary code is required; an empty value throws below, after the other
            // arguments are read.
            param.m_dictionaryCode = Request.QueryString["dict"];
            param.m_control = Request.QueryString["control"];
            param.m_dictInfo = Request.QueryString["dictinfo"];
            param.m_val = Request.QueryString["value"];
            param.m_dap = Request.QueryString["dap"];
            param.m_rn = Request.QueryString["rn"];
            // fg=1 makes a fixed grid, which hides the marking tools and the return button in
            // InitWebForm.
            param.m_fixedGrid = Utils.IsStringsEqual(Request.QueryString["fg"], "1");
            // Only the dynamic selection dictionary takes the extra code, type, links, period and
            // status arguments.
            if (string.Equals(param.m_dictionaryCode, "dynsel"))
            {
                param.m_code = Request.QueryString["code"];
                param.m_type = Request.QueryString["type"];
                param.m_links = Request.QueryString["links"];
                param.m_periodType = Request.QueryString["period_type"];
                param.m_startPeriodDate = Request.QueryString["start_period_date"];
                param.m_startPeriodNumber = Request.QueryString["start_period_number"];
                param.m_endPeriodDate = Request.QueryString["end_period_date"];
                param.m_endPeriodNumber = Request.QueryString["end_period_number"];
                param.m_status = Request.QueryString["status"];
                // Trailing commas are removed from the link point list, so "3,7," becomes "3,7".
                param.m_linkPoints = Request.QueryString["linkPoints"].TrimEnd(',');
            }
            if (Utils.IsStringEmpty(param.m_dictionaryCode))
            {
                throw (new Exception("Не задан код справочника"));
            }
            // One connection is shared by both preparation steps and is disposed when they finish.
            using (System.Data.SqlClient.SqlConnection conn = SQLCommon.NewSqlConnection())
            {
                param.PrepareCallDictInfo(conn);
                param.PrepareSource(conn);
            }
        }
        /// <summary>
        /// Подготовка формы в первый раз
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // On postbacks the grid and its state come from the session view state and the cached
            // parameters, so nothing is rebuilt.
            if (this.IsPostBack)
            {
                return;
            }
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            AjaxPro.Utility.RegisterTypeForAjax(
                typeof(WebDKS.FormDictionary));
            // PrepareParameters must run first, because InitWebForm reads param. The cache entry
            // is written last, after the dynsel branch has updated the row file.
            PrepareParameters();
            InitWebForm();
            WSCache.Set(param, String.Format("dictionaryParameters_{0}", param.m_rn));
        }
        /// <summary>
        /// Подготовка формы с данными по справочнику
        /// </summary>
        private void InitWebForm()
        {
            // The client handlers named here are functions in the page's scripts; the grid calls
            // them by name.
            uwg.DisplayLayout.ClientSideEvents.AfterXmlHttpResponseProcessed = "Dictionary_AfterXmlHttpResponseProcessed";
            uwg.DisplayLayout.ClientSideEvents.XmlHTTPResponseHandler = "Grid_XmlHTTPResponseHandler";
            uwg.DisplayLayout.ClientSideEvents.KeyDownHandler = "Dictionary_KeyDownHandler";
            uwg.DisplayLayout.ClientSideEvents.AfterCellUpdateHandler = "Dictionary_AfterCellUpdate";
            uwg.DisplayLayout.ClientSideEvents.DblClickHandler = "Dictionary_DblClickHandler";
            uwg.DisplayLayout.Images.ImageDirectory = "KS_Images/IG";
            uwg.DisplayLayout.JavaScriptFileName = "KS_Scripts/IG/ig_WebGrid.js";
            uwg.DisplayLayout.JavaScriptFileNameCommon = "KS_Scripts/IG/ig_shared.js";
            uwg.DisplayLayout.ScrollBarView = Infragistics.WebUI.UltraWebGrid.ScrollBarView.Both;
            uwg.DisplayLayout.ScrollBar = Infragistics.WebUI.UltraWebGrid.ScrollBar.Always;
            uwg.Height = Unit.Percentage(100.0);
            // обработка событий по одному клику мыши на строке грида
            uwg.DisplayLayout.CellClickActionDefault = Infragistics.WebUI.UltraWebGrid.CellClickAction.RowSelect;
            uwg.DisplayLayout.AllowAddNewDefault = Infragistics.WebUI.UltraWebGrid.AllowAddNew.No;
            uwg.DisplayLayout.AllowDeleteDefault = Infragistics.WebUI.UltraWebGrid.AllowDelete.No;
            uwg.DisplayLayout.AllowUpdateDefault = Infragistics.WebUI.UltraWebGrid.AllowUpdate.No;
            uwg.DisplayLayout.TableLayout = Infragistics.WebUI.UltraWebGrid.TableLayout.Fixed;
            uwg.DisplayLayout.SelectTypeColDefault = Infragistics.WebUI.UltraWebGrid.SelectType.Single;
            uwg.DisplayLayout.AllowColumnMovingDefault = Infragistics.WebUI.UltraWebGrid.AllowColumnMoving.OnServer;
            uwg.DisplayLayout.AllowColSizingDefault = Infragistics.WebUI.UltraWebGrid.AllowSizing.Free;
            // XML browser level with XML load on demand makes the grid fetch rows through XML
            // requests instead of full postbacks.
            uwg.Browser = Infragistics.WebUI.UltraWebGrid.BrowserLevel.Xml;
            uwg.DisplayLayout.LoadOnDemand = Infragistics.WebUI.UltraWebGrid.LoadOnDemand.Xml;
            // Устанавливаем настройки страничного вывода
            uwg.DisplayLayout.Pager.AllowPaging = true;
            uwg.DisplayLayout.Pager.StyleMode = Infragistics.WebUI.UltraWebGrid.PagerStyleMode.PrevNext;
            uwg.DisplayLayout.AllowSortingDefault = Infragistics.WebUI.UltraWebGrid.AllowSorting.OnClient;
            uwg.DisplayLayout.HeaderClickActionDefault = Infragistics.WebUI.UltraWebGrid.HeaderClickAction.SortMulti;
            FontUnit fu = FontUnit.Point(8);
            uwg.Font.Size = fu;
            uwg.Font.Name = "Verdana";
            uwg.DisplayLayout.FrameStyle.Font.Size = fu;
            uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
            uwg.DisplayLayout.HeaderStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
            uwg.DisplayLayout.RowStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";
            // Client page codes: 1 next, 2 previous, 3 first, 4 last.
            btGoBack.Attributes["onclick"] = "Dictionary_GotoPage(2);return false;";
            btGoNext.Attributes["onclick"] = "Dictionary_GotoPage(1);return false;";
            btGoEnd.Attributes["onclick"] = "Dictionary_GotoPage(4);return false;";
            btGoBegin.Attributes["onclick"] = "Dictionary_GotoPage(3);return false;";
            goPage.Attributes["onKeyPress"] = "return Dictionary_PageKeyPressed();";
            btSave.Attributes["onclick"] = "Dictionary_SaveGridSettings();return false;";
            btFilter.Attributes["onclick"] = "Dictionary_SetFilter();return false;";
            btGoBack.ToolTip = "На предыдущую страницу";
            btGoNext.ToolTip = "На следующую страницу";
            btGoEnd.ToolTip = "На последнюю страницу";
            btGoBegin.ToolTip = "На первую страницу";
            btFilter.ToolTip = "Фильтрация";
            btSave.ToolTip = "Сохранить настройки таблицы";
            // The rn value is sent back in a hidden field, so client scripts can pass it to the
            // AJAX methods that look up the cached parameters.
            RegisterHiddenField("rn", param.m_rn);
            // Если задан фильтр по колонке - заполняем соответствующие управляющие элементы
            string stringFilter = DictionaryParameters.OldFilter(param.m_dictionaryCode, param.m_code).ToLower().Trim();
            RegisterHiddenField("hihFilter", stringFilter);
            InitFiltersControl(stringFilter);
            
            // Page count and current page are kept on the page only for scripts and are hidden;
            // the user sees pagesInfo.
            countPages.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
            currentPage.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
            RegisterHiddenField("hihDictionaryCode", param.m_dictionaryCode);
            if (!param.m_fixedGrid)
            {
                // hihLinks collects the uniqueid of each pre-checked row, each wrapped in commas.
                // For example, rows 5 and 9 give ",,,5,,9,".
                string hihLinks = ",,";
                if (string.Equals(param.m_dictionaryCode, "dynsel") && !param.m_fixedGrid)
                {
                    // The dynsel row file is loaded, its checked column is updated against the
                    // cached DynamicSelection filters, and it is saved back before the grid binds
                    // it.
                    DataTable tmpDT = Utils.TableData(param.m_path + "_f", false);
                    DynSelection ds = WSCache.Get("DynamicSelection") as DynSelection;
                    for (int i = 0; i < tmpDT.Rows.Count; i++)
                    {
                        DataRow row = tmpDT.Rows[i];
                        if (ds != null)
                        {
                            // В отдельно стоящем динамическом выборе НАДО смотреть в колонку "value" !!!
                            DataRow[] rows;
                            // PERIOD rows match on period_date. DEP and NAME_DEP match the
                            // filter's value column against outcode. Every other code matches
                            // value against code.
                            switch (this.param.m_code)
                            {
                                case "PERIOD":
                                    rows = ds.Filters.Select(String.Format("period_date='{0}'", row["period_date"]));
                                    break;
                                case "DEP":
                                case "NAME_DEP":
                                    rows = ds.Filters.Select(String.Format("{0}='{1}'", "value", row["outcode"]));
                                    break;
                                default:
                                    rows = ds.Filters.Select(String.Format("{0}='{1}'", "value", row["code"]));
                                    break;
                            }
                            // A row is checked only when exactly one filter row matches and that
                            // filter belongs to the current code (code_ap equal to m_code); zero
                            // or several matches uncheck it.
                            if (rows.Length == 1 && object.Equals(this.param.m_code, rows[0]["code_ap"]))
                            {
                                row["checked"] = "1";
                                hihLinks += "," + row["uniqueid"].ToString() + ",";
                            }
                            else
                            {
                                row["checked"] = "0";
                            }
                        }
                    }
                    // The file is saved even when no DynamicSelection is cached, in which case
                    // rows keep their old checked values.
                    DocumentFiles.SaveDTtoFile(tmpDT, param.m_path + "_f");
                }
                RegisterHiddenField("hihLinks", hihLinks);
                ibReturn.Attributes["onclick"] = "DoneCheckedRows(); return false;";
                btGalka.Attributes["onclick"] = "GridMarkerInverse('uwg'); return false;";
                btUnMark.Attributes["onclick"] = "GridMarkerCheckAll('uwg', 'false'); return false;";
                mGalka.JavaScriptFileNameCommon = @"ks_scripts/ig/ig_shared.js";
                mGalka.JavaScriptFilename = @"ks_scripts/ig/ig_webmenu.js";
                // The marking menu is rebuilt on each first load. Items 0 to 3 get their client
                // actions by index, so the order of the Add calls matters.
                mGalka.Items[0].Items.Clear();
                mGalka.Items[0].Items.Add("Отобрать все");
                mGalka.Items[0].Items[0].Style.BorderDetails.ColorTop = System.Drawing.Color.DimGray;
                mGalka.Items[0].Items[0].Style.BorderDetails.WidthTop = System.Web.UI.WebControls.Unit.Pixel(1);
                mGalka.Items[0].Items[0].Style.BorderDetails.StyleTop = BorderStyle.Solid;
                mGalka.Items[0].Items[0].TargetUrl = @"javascript: GridMarkerCheckAll('uwg', 'true')";
                mGalka.Items[0].Items.Add("От начала по выделенную");
                mGalka.Items[0].Items[1].TargetUrl = @"javascript: GridMarkerCheckBeginToCurrent('uwg')";
                mGalka.Items[0].Items.Add("От выделенной до конца");
                mGalka.Items[0].Items[2].TargetUrl = @"javascript: GridMarkerCheckCurrentToEnd('uwg')";
                mGalka.Items[0].Items.Add("Между отмеченными");
                mGalka.Items[0].Items[3].TargetUrl = @"javascript: GridMarkerCheckNearCurrent('uwg')";
            }
            else
            {
                // A fixed grid only allows picking a single row, so every multi-row marking
                // control is hidden.
                ibReturn.Visible = false;
                btGalka.Visible = false;
                btUnMark.Visible = false;
                mGalka.Visible = false;
            }
            // For the "grid" control the two values trade places: the elements-into list goes to
            // hihDFL and the return columns to hihElemInto.
            if (param.m_control == "grid")
            {
                RegisterHiddenField("hihDFL", param.m_elementsInto);
                RegisterHiddenField("hihElemInto", param.m_colToReturn);
            }
            else
            {
                RegisterHiddenField("hihDFL", param.m_colToReturn);
                RegisterHiddenField("hihElemInto", param.m_elementsInto);
            }
        }
        /// <summary>
        /// Строковое значение фильтра для грида - колонка011#значение011;колонкаNNN#значениеNNN;
        /// </summary>
        /// <param name="stringFilter">колонка#значение</param>
        private void InitFiltersControl(string stringFilter)
        {
            // Если задан фильтр по колонке - заполняем соответствующие управляющие элементы
            if (!Utils.IsStringEmpty(stringFilter))
            {
                // Example: "name#ab;code#;" trims to "name#ab;code#", splits into "name#ab" and
                // "code#"; the first has a value, so the filter counts as on. A pair like "code#"
                // with an empty value does not count.
                string strFilter = stringFilter.TrimEnd(';');
                string[] arrFilters = strFilter.Split(';');
                foreach (string sFilter in arrFilters)
                {
                    if (!Utils.IsStringEmpty(sFilter))
                    {
                        string[] arrfilter = sFilter.Split('#');
                        if (arrfilter.Length == 2 && arrfilter[1] != "")
                        {
                            m_FilterON = true;
                            break;
                        }
                    }
                }
            }
            cptFilter.Text = m_FilterON ? "Применен фильтр" : "";
            // Если нет - конфигурируем на отображение всех записей
            m_countPages = param.m_countPages == 0 ? 1 : param.m_countPages;
            currentPage.Text = "1";
            goPage.Text = "1";
            countPages.Text = m_countPages.ToString();
            pagesInfo.Text = String.Format("{0} из {1}", currentPage.Text, countPages.Text);
        }
        /// <summary>
        /// InitializeComponent runs on every request, so the grid's data source and layout handlers
        /// are attached on postbacks too.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.uwg.InitializeLayout += new Infragistics.WebUI.UltraWebGrid.InitializeLayoutEventHandler(this.uwg_InitializeLayout);
            this.uwg.InitializeDataSource += new Infragistics.WebUI.UltraWebGrid.InitializeDataSourceEventHandler(this.uwg_InitializeDataSource);
        }
        /// <summary>
        /// Восстановление настроек грида из файла
        /// </summary>
        /// <param name="dictionaryCode"></param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod]
        private string LoadGridSettings(string dictionaryCode)
        {
            // Reads the layout that SaveGridSettings writes; both use the user's temp folder,
            // LAYOUTS/DICTIONARY, and the dictionary code as the file name.
            return DocumentFiles.GetTextFromFile(UserID.TempFolder + "/LAYOUTS/DICTIONARY/" + dictionaryCode);
        }
        /// <summary>
        /// Сохранение установок грида
        /// </summary>
        /// <param name="laycolumns"></param>
        /// <param name="rn"></param>
        [AjaxPro.AjaxMethod]
        public void SaveGridSettings(string laycolumns, string rn)
        {
            try
            {
                // Parameters come from the cache by the rn the client sends, not from this page
                // instance, because AJAX calls don't run Page_Load.
                DictionaryParameters param = WSCache.Get(
                    String.Format("dictionaryParameters_{0}", rn)) as DictionaryParameters;
                DocumentFiles.SaveTextToFile(param.m_dictionaryCode,
                    UserID.TempFolder + "/LAYOUTS/DICTIONARY", laycolumns);
            }
            catch (Exception exc)
            {
                // The layout text is put into the new message to help diagnose the failure; the
                // inner exception is not kept, only its message.
                throw (new Exception(String.Format("Ошибка сохранения натроек \r\n[{1}] \r\n {0}", exc.Message, laycolumns)));
            }
        }
        /// <summary>
        /// Application:
        /// Сохранение фильтра в служебную директорию приложения.
        /// Intranet:
        /// Сохранение фильтра во временную директорию польователя
        /// </summary>
        [AjaxPro.AjaxMethod]
        public static void SaveFilter(string sFilter, string rn)
        {
            try
            {
                DictionaryParameters param = WSCache.Get(
                    String.Format("dictionaryParameters_{0}", rn)) as DictionaryParameters;
                // GetFileName keeps only the last path part of the code. The filter file is per
                // dictionary and per user, and also per code for dynsel, so each dynamic selection
                // field keeps its own filter.
                string fileName = String.Format("{0}_{1}", System.IO.Path.GetFileName(param.m_dictionaryCode), UserID.Current.Name);
                if (string.Equals(param.m_dictionaryCode, "dynsel"))
                {
                    fileName += String.Format("_{0}", System.IO.Path.GetFileName(param.m_code));
                }
                DocumentFiles.SaveTextToFile(fileName,
                    UserID.TempFolder + "/DICTIONARY/FILTER", sFilter);
                // After saving, FilterRecords is called with the cached parameters, so the new
                // filter is applied to the dictionary's records.
                DictionaryParameters.FilterRecords(param);
            }
            catch (Exception exc)
            {
                throw (new Exception(String.Format("Ошибка фильтрации \r\n {0}", exc.Message)));
            }
        }
        /// <summary>
        /// Определение выделенных записей для установки значения 
        /// в элементы заполняемые справочником.
        /// </summary>
        /// <param name="strLinks">Строка cодержит линки (рядов в гриде) для выделенных записей</param>
        /// <param name="rn">Случайный номер - получен от элемента</param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod]
        public static DataTable GetCheckedRows(string strLinks, string rn)
        {
            Logger.DEBUG(String.Format("Определение записей по линкам справочника [{0} :: {1}]", strLinks, rn));
            try
            {
                DictionaryParameters param = WSCache.Get(
                    String.Format("dictionaryParameters_{0}", rn)) as DictionaryParameters;
                if (param == null)
                {
                    throw (new Exception(String.Format("Не определены параметры справочника из сессии {0}", rn)));
                }
                DataTable returnDT;
                using (DataTable tmpDT = Utils.TableData(param.m_path + "_f", false))
                {
                    if (tmpDT == null)
                    {
                        throw (new Exception(String.Format("Не определены параметры справочника {0}", param.m_dictionaryCode)));
                    }
                    // The link string holds uniqueid values separated by commas; empty pieces from
                    // doubled or leading commas are skipped.
                    string[] links = strLinks.Split(',');
                    string tmpStr = "";
                    foreach (string str in links)
                    {
                        tmpStr += Utils.IsStringEmpty(str) ? "" : String.Format("uniqueid={0} OR ", str);
                    }
                    // A string with no ids (for example ",,") returns null and no table.
                    if (Utils.IsStringEmpty(tmpStr))
                    {
                        return null;
                    }
                    // The closing "false" ends the trailing "OR". Example: ",,,5,,9," gives
                    // "uniqueid=5 OR uniqueid=9 OR false".
                    tmpStr += "false";
                    // Clone copies only the schema; the matching rows are copied in as value
                    // arrays, so the result does not depend on the temporary table disposed below.
                    DataTable resultDT = tmpDT.Clone();
                    DataRow[] rows = tmpDT.Select(tmpStr);
                    foreach (DataRow row in rows)
                    {
                        resultDT.Rows.Add(row.ItemArray);
                    }
                    Logger.DEBUG(String.Format("Закончено определение записей по линкам справочника [{0} :: {1}]", strLinks, rn));
                    if (string.Equals(param.m_dictionaryCode, "dynsel"))
                    {
                        // For dynsel the chosen rows are also cached under "dynselFilterTable_"
                        // plus rn, in addition to being returned.
                        WSCache.Set(resultDT, String.Format("dynselFilterTable_{0}", param.m_rn));
                    }
                    returnDT = resultDT;
                }
                return returnDT;
            }
            catch (Exception e)
            {
                string errMess = String.Format("Ошибка определения записей по линкам справочника [{0} :: {1}] \r\n {2}",
                    strLinks, rn, e.Message);
                Logger.ERROR(errMess);
                // Every failure, including missing cached parameters or row file, is logged and
                // rethrown with the links and rn in the message.
                throw (new Exception(errMess));
            }
        }
        private void uwg_InitializeDataSource(object sender, Infragistics.WebUI.UltraWebGrid.UltraGridEventArgs e)
        {
            // The handler also runs on postbacks, so it finds the parameters by the rn in the
            // query string rather than the param field.
            string rn = Request.QueryString["rn"];
            DictionaryParameters param = WSCache.Get(
                String.Format("dictionaryParameters_{0}", rn)) as DictionaryParameters;
            using (DataTable table = Utils.TableData(param.m_path + "_f", false))
            {
                uwg.DataSource = table;
            }
        }
        /// <summary>
        /// Здесь - настройка грида - инициализация всех инструментов
        /// - поля возвращаем
        /// - поля в колонку ввода
        /// - загружаем ранее сохраненные настройки грида
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void uwg_InitializeLayout(object sender, Infragistics.WebUI.UltraWebGrid.LayoutEventArgs e)
        {
            string rn = Request.QueryString["rn"];
            DictionaryParameters param = WSCache.Get(
                                                    String.Format("dictionaryParameters_{0}", rn))
                as DictionaryParameters;
            
            // Обязательно страничный вывод
            e.Layout.Pager.AllowPaging = true;
            // The page size and the rows range both come from UserID.DocsInDictionary; the range
            // is one row larger than a page.
            uwg.DisplayLayout.Pager.PageSize = UserID.DocsInDictionary();
            // Для заголовка к странице
            uwg.DisplayLayout.RowsRange = UserID.DocsInDictionary() + 1;//всегда на единицу больше - для чистоты результата
            // Устанавливаем том, что в базе SQL-имена колонок являются регистрозависимыми
            foreach (Infragistics.WebUI.UltraWebGrid.UltraGridColumn column in uwg.Columns)
            {
                // Column names and keys are lower-cased here. The caption comes from m_titles by
                // the lower-cased name, and a column with no title gets an empty header.
                string columnName = column.BaseColumnName.ToLower();
                // Регистр имен колонок важен
                column.BaseColumnName = columnName;
                column.Key = columnName;
                column.Header.Caption = param.m_titles.ContainsKey(columnName) ? param.m_titles[columnName].ToString() : "";
            }
            // Saved layout is applied after keys are lower-cased, so stored settings match columns
            // by lower-case key. Hidden columns and the checkbox are set last, depending on
            // m_fixedGrid.
            string gridSettings = LoadGridSettings(param.m_dictionaryCode);
            UWGwrapper.SetGridSettings(uwg, gridSettings, null);
            UWGwrapper.SetHiddenColumnsAndCheckbox(uwg, param.m_fixedGrid);
        }
    }
}
