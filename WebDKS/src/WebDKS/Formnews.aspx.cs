/*
 * Shows one of two grids, chosen by the "page" query value: page 0 lists rows of the REPORT_NEWS_1
 * document list with attached-file links, and page 1 lists REPORT_MUST rows with links to report
 * editing pages. Each request binds the chosen list into uwg, applies grid defaults and per-list
 * adjustments, rewrites the link column and stores the DocumentList in WSCache. SaveGridSettings
 * later reads both cached lists back, so each page must have been rendered before grid settings
 * can be saved. The Prev and Next buttons step through login, page 0, page 1 and Navigator.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using AjaxPro;
using Infragistics.WebUI.UltraWebGrid;
using WebDKS;

namespace WebDKS
{
    public class FormNews : System.Web.UI.Page
    {
        /// <summary>
        /// Toolbar code passed to Toolbar.CreateToolBar on both pages.
        /// </summary>
        private const string M_CODE = "REPORT_NEWS";

        protected Label lbDate;
        protected PlaceHolder phToolBar;
        protected Label title;
        protected HtmlTableRow titleNewsRow;

        protected UltraWebGrid uwg;
        protected HtmlTableCell container;
        protected HtmlTableRow GridNewsRow;

		protected Button btPrev;
        protected Button btNext;

        protected HtmlAnchor Calendar;
        protected HtmlForm Form1;

        /// <summary>
        /// Page number from the request; 0 selects news and 1 selects reports.
        /// </summary>
        private int m_page;

        /// <summary>
        /// Both lists are built on every load, whichever page is shown; InitWebForm also reads the
        /// close code from m_dlNews.
        /// </summary>
        private DocumentList m_dlNews;
        private DocumentList m_dlReports;

        /// <summary>
        /// Загрузка страницы
        /// </summary>
        /// <param name="sender">Объект отправитель</param>
        /// <param name="e">Событие</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            Page.EnableViewState = false;

            AjaxPro.Utility.RegisterTypeForAjax(typeof(FormNews));
            AjaxPro.Utility.RegisterTypeForAjax(typeof(ProcessDocumentList));

            string pagestr = Request["page"];
            // A missing or non-numeric value leaves m_page at 0, so the news page is the default.
            int.TryParse(pagestr, out m_page);

            m_dlNews = new DocumentList("REPORT_NEWS_1", DocumentList.CreateMode.WithTableInfo);
            m_dlReports = new DocumentList("REPORT_MUST", DocumentList.CreateMode.WithTableInfo);

            switch (m_page)
            {
                case 0:
                    // An empty news list sends the user straight to the reports page;
                    // Response.Redirect with one argument ends the current response, so the lines
                    // below do not run.
                    if (m_dlNews.Source.Rows.Count == 0)
                    {
                        Response.Redirect("FormNews.aspx?page=1");
                    }

                    // The title comes from TAB_NAME in the first Info row only when Info exists,
                    // has rows and has that column; otherwise the label keeps its markup text.
                    if (m_dlNews.Info != null &&
                        m_dlNews.Info.Rows.Count!=0 &&
                        m_dlNews.Info.Columns.Contains("TAB_NAME"))
                        title.Text = string.Format("{0}", m_dlNews.Info.Rows[0]["TAB_NAME"]);

                    // Binding comes first because the grid setup and the link-column pass work on
                    // the bound columns and rows.
                    FillUltraWebGrids(uwg, m_dlNews);
                    InitUltraWebGrids(uwg, m_dlNews);
                    InitNewsHLinksWebGridColumns();
                    // Cached for SaveGridSettings under the key it reads back.
                    WSCache.Set(m_dlNews, "documentListNews");

                    break;
                case 1:
                    // An empty report list leaves this page for Navigator.aspx.
                    if (m_dlReports.Source.Rows.Count == 0) { Response.Redirect("Navigator.aspx"); }

                    if (m_dlReports.Info != null &&
                        m_dlReports.Info.Rows.Count != 0 &&
                        m_dlReports.Info.Columns.Contains("TAB_NAME"))
                        title.Text = string.Format("{0}", m_dlReports.Info.Rows[0]["TAB_NAME"]);

                    FillUltraWebGrids(uwg, m_dlReports);
                    InitUltraWebGrids(uwg, m_dlReports);
                    InitReportsHLinksWebGridColumns();
                    WSCache.Set(m_dlReports, "documentListReports");
                    break;
                // Any other page number is only logged; no grid is bound, but InitWebForm still
                // runs.
                default:
                    Logger.ERROR("Недопустимый номер страницы новостей");
                    break;
            }

            InitWebForm();
        }

        private void InitWebForm()
        {
            Toolbar.CreateToolBar(M_CODE, phToolBar);

            // The close code comes from the news list even on the reports page.
            ClientScript.RegisterHiddenField("hiddenCloseCode", m_dlNews.CloseCode.ToLower());
            ClientScript.RegisterHiddenField("hrn", "News");
            // Echoes the current page number to the client in a hidden field, next to the fixed
            // hrn value.
            ClientScript.RegisterHiddenField("page", m_page.ToString());
            lbDate.Text = Utils.UserPeriodAndData;
        }

        /// <summary>
        /// Метод заполнения UltraWebGrid данными
        /// </summary>
        /// <param name="uwGrid"> Инфрагистиксовый грид</param>
        /// <param name="documentList"> Поставщик данных</param>
        private void FillUltraWebGrids(UltraWebGrid uwGrid, DocumentList documentList)
        {
            uwGrid.DataSource = documentList.Source;
            uwGrid.DataBind();
        }

        /// <summary>
        /// Инициализация колонки документов в новостном гриде
        /// </summary>
        private void InitNewsHLinksWebGridColumns()
        {
            foreach (UltraGridRow row in uwg.Rows)
            {
                // The add_file cell holds comma-separated file paths; spaces are removed and the
                // text lowercased before splitting, so "A.doc, B.doc" becomes the two entries
                // "a.doc" and "b.doc".
                string strHLinks = row.Cells.FromKey("add_file").Value.ToString().Replace(" ", "").ToLower();
                if (!Utils.IsStringEmpty(strHLinks))
                {
                    string[] array = strHLinks.Split(',');
                    string smallResult = "<table cellSpacing=0 width=100% height=100%><tr><td align=center>";
                    foreach (string str in array)
                    {
                        // Empty pieces, such as the one after a trailing comma, are skipped.
                        if (!Utils.IsStringEmpty(str))
                        {
                            string strTrimed = str.Trim();

                            // Leading and trailing backslashes are trimmed before the path is
                            // appended to the server address and new_rep/.
                            string linkLink = string.Format("{0}new_rep/{1}", UserID.Current.RealServerAddress, strTrimed.Trim('\\'));

                            // The URL is JavaScript-string encoded for the window.open literal and
                            // then HTML-attribute encoded because that literal sits inside the
                            // onclick attribute; the visible name is HTML encoded.
                            smallResult += @"<span onclick=""window.open('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(linkLink)) + @"')"" style='cursor: hand;color: #0000FF; font-weight: bold; text-decoration: underline' tooltip='Присоединенный файл'>" +
                                HttpUtility.HtmlEncode(strTrimed) + @"</span>";
                            smallResult += " , ";
                        }
                    }
                    // Each entry is followed by " , ", so trimming whitespace and then commas
                    // drops the final separator and leaves "</span> " at the end.
                    smallResult = smallResult.Trim().TrimEnd(',');
                    smallResult += "</td></tr></table>";
                    // Setting Text replaces the displayed cell content with the built table.
                    row.Cells.FromKey("add_file").Text = smallResult;
                }
            }            
        }

        /// <summary>
        /// Инициализация колонки отчетов
        /// </summary>
        private void InitReportsHLinksWebGridColumns()
        {
            // The loop below reads six columns, and each must exist; a missing one throws with its
            // key in the message.
            if (uwg.Columns.FromKey("hyperlink") == null)
            {
                throw new Exception("Нет колонки hyperlink");
            }
            if (uwg.Columns.FromKey("obj") == null)
            {
                throw new Exception("Нет колонки obj");
            }
            if (uwg.Columns.FromKey("link") == null)
            {
                throw new Exception("Нет колонки link");
            }
            if (uwg.Columns.FromKey("nm") == null)
            {
                throw new Exception("Нет колонки nm");
            }
            if (uwg.Columns.FromKey("code_form") == null)
            {
                throw new Exception("Нет колонки code_form");
            }
            if (uwg.Columns.FromKey("nodelink") == null)
            {
                throw new Exception("Нет колонки nodelink");
            }

            // Numbers links in row order: the first row with a nodelink value gets rn=1000001, the
            // next 1000002, and so on.
            int activLink = 1000000;
            foreach (UltraGridRow row in uwg.Rows)
            {
                string obj = row.Cells.FromKey("obj").Value.ToString().Replace(" ", "").ToLower();
                string link = HttpUtility.UrlEncode(row.Cells.FromKey("link").Value.ToString().Replace(" ", ""));
                string orgName = HttpUtility.UrlEncode(row.Cells.FromKey("nm").Value.ToString());
                string formCode = HttpUtility.UrlEncode(row.Cells.FromKey("code_form").Value.ToString().Replace(" ", ""));
                // Rows whose nodelink cell value is null get no target URL.
                if (row.Cells.FromKey("nodelink").Value != null)
                {
                    string nodeLink = HttpUtility.UrlEncode(row.Cells.FromKey("nodelink").Value.ToString().Replace(" ", ""));

                    activLink += 1;

                    string hyperLink = string.Empty;

                    // Same page selection as GetTaskHyperLink in Calendar; an unrecognised obj is
                    // logged and leaves hyperLink empty.
                    switch (obj)
                    {
                        case "report_forms_tables":
                            hyperLink = string.Format("DocTypeChooser.aspx?link={0}&LinkSF={1}&code={2}&fc={3}&rn={4}&ac={5}&nm={6}",
                                                      obj, link, nodeLink, formCode, activLink, 255, orgName);
                            break;
                        case "report_svod":
                            hyperLink = string.Format("EditReport.aspx?rs=1&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                                      activLink, obj, link, nodeLink, orgName);
                            break;
                        case "report_web_svod":
                            hyperLink = string.Format("EditReport.aspx?rs=0&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                                      activLink, obj, link, nodeLink, orgName);
                            break;
                        case "report_web_svod_atr":
                            hyperLink = string.Format("EditReport.aspx?rs=0&rn={0}&code={1}&link={2}&nodelink={3}&nm={4}",
                                                      activLink, obj, link, nodeLink, orgName);
                            break;
                        case "form14_edit":
                            hyperLink = string.Format("EditTree.aspx?link={0}&LinkSF={1}&code={2}&fc={3}&rn={4}&ac={5}&nm={6}",
                                                      obj, link, nodeLink, formCode, activLink, 255, orgName);
                            break;
                        default:
                            Logger.ERROR(string.Format("InitHLinksWebGridColumns() {0} :: {1} :: {2} :: {3} :: {4}", obj, link, orgName, formCode, nodeLink));
                            break;
                    }

                    // Escapes backslashes before quotes so the URL fits the single-quoted
                    // OpenNewWindow argument, then appends a call to the client function x.
                    row.Cells.FromKey("hyperlink")
                       .TargetURL = string.Format("javascript:OpenNewWindow('{0}');x();", hyperLink.Replace("\\", "\\\\").Replace("'", "\\'"));
                   
                }
            }
            
        }
        

        /// <summary>
        /// Инициализация UltraWebGrid'ов
        /// </summary>
        /// <param name="uwGrid">Инфрагистиксовый грид</param>
        /// <param name="documentList">Документ-лист грида</param>
        private void InitUltraWebGrids(UltraWebGrid uwGrid, DocumentList documentList)
        {
            uwGrid.Browser = BrowserLevel.Xml;

            uwGrid.Height = Unit.Percentage(100);

            uwGrid.DisplayLayout.LoadOnDemand = LoadOnDemand.NotSet;
            uwGrid.DisplayLayout.ScrollBarView = ScrollBarView.Both;
            uwGrid.DisplayLayout.ScrollBar = ScrollBar.Default;

            // Rows cannot be added, deleted or edited through the grid; sorting is allowed and
            // column moves are handled on the server.
            uwGrid.DisplayLayout.AllowAddNewDefault = AllowAddNew.No;
            uwGrid.DisplayLayout.AllowDeleteDefault = AllowDelete.No;
            uwGrid.DisplayLayout.AllowUpdateDefault = AllowUpdate.No;
            uwGrid.DisplayLayout.TableLayout = TableLayout.Fixed;

            uwGrid.DisplayLayout.AllowColumnMovingDefault = AllowColumnMoving.OnServer;
            uwGrid.DisplayLayout.AllowColSizingDefault = AllowSizing.Fixed;
            uwGrid.DisplayLayout.AllowSortingDefault = AllowSorting.Yes;

            uwGrid.DisplayLayout.HeaderClickActionDefault = HeaderClickAction.Default;

            uwGrid.DisplayLayout.RowsRange = 10000;
            uwGrid.DisplayLayout.ColWidthDefault = 50;

            uwGrid.DisplayLayout.Images.ImageDirectory = "KS_Images/IG";
            uwGrid.DisplayLayout.JavaScriptFileName = "KS_Scripts/IG/ig_WebGrid.js";
            uwGrid.DisplayLayout.JavaScriptFileNameCommon = "KS_Scripts/IG/ig_shared.js";

            uwGrid.DisplayLayout.FixedCellStyleDefault.Wrap = true;
            uwGrid.DisplayLayout.RowStyleDefault.Wrap = true;
            uwGrid.DisplayLayout.RowStyleDefault.Height = 22;
            uwGrid.DisplayLayout.RowHeightDefault = 22;

            // Per-list adjustments are applied after the shared defaults above.
            UWGwrapper.SetGridFont(uwGrid, FontUnit.Point(8), "Verdana");
            UWGwrapper.AdjustGridByDocList(uwGrid, documentList);
        }

        /// <summary>
        /// Сохранение настроек таблиц
        /// </summary>
        /// <param name="settsNews">Настройки таблицы новостей</param>
        /// <param name="settsReports">Настройки таблицы отчетов</param>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static void SaveGridSettings(string settsNews, string settsReports)
        {
            try
            {
                Logger.DEBUG(string.Format("AJAX::ФН, начало SaveGridSettings('{0}', '{1}')", settsNews, settsReports));

                // Both lists must already be in WSCache, each cached by its own render of page 0
                // or page 1; if either is missing the method throws.
                var dlNews = WSCache.Get("documentListNews") as DocumentList;
                var dlReports = WSCache.Get("documentListReports") as DocumentList;
                if (dlNews == null)
                {
                    throw new Exception("Не извлечен из сессии dlNews (null)");
                }
                if (dlReports == null)
                {
                    throw new Exception("Не извлечен из сессии dlReports (null)");
                }
                // The settings strings are stored unchanged on each list, and the lists are
                // written back under the same keys.
                dlNews.GridSettings = settsNews;
                dlReports.GridSettings = settsReports;

                WSCache.Set(dlNews, "documentListNews");
                WSCache.Set(dlReports, "documentListReports");

                Logger.DEBUG(string.Format("AJAX::ФН, закончено SaveGridSettings('{0}', '{1}')", settsNews, settsReports));
            }
            catch (Exception e)
            {
                // Every failure is logged and rethrown as a new exception that carries the
                // original message, so the AJAX caller receives an error.
                string err = string.Format("Ошибка при сохранении настроек таблиц \r\n[{0}]", e.Message);
                Logger.ERROR(err);
                throw new Exception(err);
            }
        }

		/// <summary>
		/// Click handlers run after Page_Load, so m_page already holds the requested page: Prev
		/// from page 0 goes to login.aspx, and from any other page to page 0.
		/// </summary>
		protected void btPrev_Click(object sender, EventArgs e)
		{
            Response.Redirect(m_page == 0 ? "login.aspx" : "FormNews.aspx?page=0");			
		}

        /// <summary>
        /// Next from page 1 goes to Navigator.aspx, and from any other page to page 1.
        /// </summary>
        protected void btNext_Click(object sender, EventArgs e)
        {
            Response.Redirect(m_page == 1 ? "Navigator.aspx" : "FormNews.aspx?page=1");
        }
    }
}
