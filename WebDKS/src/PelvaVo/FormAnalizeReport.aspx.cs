/*
 * Shows an analysis grid for one table and row code picked from drop-down lists, and writes the
 * same grid to an Excel file on the server. On the first request Page_Load reads the query string
 * into fields. InitDataForDefineRow then loads the table and row lists, from the cache on a
 * redirect, and builds the encoded m_rowDatas string. InitWebForm styles the controls and emits
 * hidden fields carrying that string. InitGrid queries RN_WEB_GET_ANALIZ and binds, titles and
 * colors the grid, and SetupExcelExport exports the bound grid under a header block. Each step
 * reads fields the previous ones set, so the order matters, and postbacks run none of it.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data;
using Infragistics.WebUI.UltraWebGrid.ExcelExport;
using Infragistics.WebUI.UltraWebGrid;
using WebDKS;

namespace PelvaVo
{
    public partial class FormAnalizeReport: System.Web.UI.Page
    {
        #region private fields
        private bool m_redirect = false, m_is14form=false;
        /// <summary>
        /// These hold query-string values, the encoded code list for the client and the captions
        /// used in the Excel header.
        /// </summary>
        private string m_link, m_rn, m_rowDatas, m_codeTable, m_codeRow, m_textTableName, m_textCodeRow,m_kbk;
        #endregion
        protected void Page_Load(object sender, EventArgs e)
        {
            m_link = Request.QueryString["link"];
            m_rn = Request.QueryString["rn"];
            m_codeTable = Request.QueryString["tb"];
            m_codeRow = Request.QueryString["rw"];
            m_kbk = Request.QueryString["kbk"];
            // The "redirect" value is compared with 1 through Utils.IsStringsEqual; it chooses
            // between cached lists and the requested table and row (true) or a fresh query and the
            // first table and row (false).
            m_redirect = Utils.IsStringsEqual(Request.QueryString["redirect"], 1);
            if (!IsPostBack)
            {
                // The lists must be filled first, because InitWebForm selects dlTables.Items[0]
                // and InitGrid reads the list items and the field defaults set here.
                InitDataForDefineRow();
                InitWebForm();
                InitGrid();
                // Export needs the bound grid and the captions InitGrid set, so it must run last.
                SetupExcelExport();
            }
        }

        /// <summary>
        /// Экранирование значения для подстановки в текст SQL-команды в кавычках
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubling each single quote keeps a value inside its quoted SQL literal, e.g. O'Neil
            // becomes O''Neil; null turns into an empty literal.
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Инициализируем вебформу
        /// </summary>
        private void InitWebForm()
        {
            Logger.INFO("Инициализация вебформы анализа строк");
            // The grid is read-only with single-row selection, and its page size and rows range of
            // 10000 show up to that many rows at once.
            uwg.Browser = BrowserLevel.Xml;
            uwg.DisplayLayout.SelectTypeColDefault = SelectType.NotSet;
            uwg.DisplayLayout.SelectTypeRowDefault = SelectType.Single;
            uwg.DisplayLayout.LoadOnDemand = LoadOnDemand.NotSet;
            uwg.DisplayLayout.TableLayout = TableLayout.Auto;
            uwg.DisplayLayout.AllowColSizingDefault = AllowSizing.Free;
            uwg.DisplayLayout.AllowColumnMovingDefault = AllowColumnMoving.OnServer;
            uwg.DisplayLayout.CellClickActionDefault = CellClickAction.RowSelect;
            uwg.DisplayLayout.AllowUpdateDefault = AllowUpdate.No;
            uwg.DisplayLayout.JavaScriptFileName = "KS_scripts/IG/ig_WebGrid.js";
            uwg.DisplayLayout.JavaScriptFileNameCommon = "KS_scripts/IG/ig_shared.js";
            uwg.DisplayLayout.AllowSortingDefault = AllowSorting.No;
            uwg.DisplayLayout.HeaderClickActionDefault = HeaderClickAction.SortMulti;
            uwg.DisplayLayout.Images.ImageDirectory = "KS_Images/IG";
            uwg.DisplayLayout.Pager.PageSize = 10000;
            uwg.DisplayLayout.RowsRange = 10000;
            FontUnit fu = FontUnit.Point(8);
            uwg.Font.Size = fu; uwg.Font.Name = "Verdana";
            uwg.DisplayLayout.FrameStyle.Font.Size = fu;
            uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
            uwg.DisplayLayout.HeaderStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
            uwg.DisplayLayout.RowStyleDefault.Font.Size = fu;
            uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";
            // The lists call client script functions on change; nothing in this page posts back on
            // change.
            dlTables.Attributes["onchange"] = "RA_TableChange(); return false";
            dlRows.Attributes["onchange"] = "RA_RowChange(); return false";
            dlKbk.Attributes["onchange"] = "RA_KbkChange(); return false";
            dlTables.Width = Unit.Pixel(250);
            dlRows.Width = Unit.Pixel(250);
            dlKbk.Width = Unit.Pixel(500);
            dlTables.SelectedValue = (dlTables.Items[0] == null ? dlTables.SelectedValue : dlTables.Items[0].Value);
            // hrd carries the codes of every table, while dlRows holds only one table's codes, so
            // the client side has the full table-to-code map.
            RegisterHiddenField("hrn", m_rn);
            RegisterHiddenField("hlink", m_link);
            RegisterHiddenField("hrd", m_rowDatas);
            btClose.Attributes["onclick"] = "window.close(); return false;";
            btToExcel.Attributes["onclick"] = "OpenExcelFormat(); return false;";
            Logger.DEBUG("Завершена инициализация вебформы анализа строк");
        }

        /// <summary>
        /// Инициализация начальных данных для отбора таблиц и для отбора строк.
        /// </summary>
        private void InitDataForDefineRow()
        {
            try
            {
                //получаем таблицы которые для отсмотра

                DataSet ds = null;
                if (m_redirect)
                {
                    // The cache key includes m_rn, so a redirect reuses the data set stored by an
                    // earlier load with the same rn.
                    ds = WSCache.Get("RA_DataRows" + m_rn) as DataSet;
                }
                // When there is no redirect, or the cache entry is missing, the lists are queried
                // again and the cache entry is overwritten.
                if (ds == null)
                {
                    string cmdText = string.Format("RN_WEB_GET_ANALIZ @lsf='{0}'", SqlText(m_link));
                    ds = SQLCommon.ExecuteDataSet(cmdText);
                    // Two tables are table names and row codes; a third, optional table is the
                    // list for dlKbk.
                    if (ds == null || (ds.Tables.Count != 2 && ds.Tables.Count != 3))
                        throw new Exception(string.Format("Не определены данные для отбора таблиц и строк [{0}] is null или неполные", cmdText));
                    //сложили в кэш
                    WSCache.Set(ds, "RA_DataRows" + m_rn);
                }

                DataTable tnames = ds.Tables[0];
                DataTable trows = ds.Tables[1];
                if (ds.Tables.Count == 3)
                {
                    dlKbk.Visible = true;
                    lbKbk.Visible = true;
                    DataTable dtKbk = ds.Tables[2];
                    for (int i = 0; i < dtKbk.Rows.Count; i++)
                    {
                        // Column 0 of the third table is the shown text and column 1 is the value.
                        dlKbk.Items.Add(new ListItem(dtKbk.Rows[i][0].ToString(), dtKbk.Rows[i][1].ToString()));
                    }
                    m_is14form = true;
                }

                // строка состоит из блоков <tb_id>#<код1>|<код2>|<код3>...|<кодn>|
                // блоки разделяются знаком "@"
                m_rowDatas = "";
                for (int i = 0; i < tnames.Rows.Count; i++)
                {
                    string rname = string.Format("{0}", tnames.Rows[i]["name"]);
                    string lt = string.Format("{0}", tnames.Rows[i]["link_table"]);
                    dlTables.Items.Add(new ListItem(rname, lt));

                    // Row codes are matched to the current table through the link_table column.
                    DataRow[] names = trows.Select(string.Format("link_table={0}", lt));
                    if (names != null)
                    {
                        StringBuilder sb = new StringBuilder("");
                        // && binds tighter than ||, so fl is true for the first table without a
                        // redirect, or for the table named by "tb" on a redirect, and dlRows gets
                        // that one table's codes.
                        bool fl = !m_redirect && i == 0 || m_redirect && Utils.IsStringsEqual(lt, m_codeTable);
                        for (int j = 0; j < names.Length; j++)
                        {
                            string code = names[j]["code"].ToString().Trim();
                            sb.AppendFormat("{0}|", code);
                            if (fl)
                            {
                                dlRows.Items.Add(new ListItem(code));
                            }
                        }
                        m_rowDatas += string.Format("{0}#{1}@", lt, sb.ToString());
                    }
                }

                // These defaults fill only values missing from the query string, using the first
                // list item.
                if (m_codeTable == null)
                {
                    m_codeTable = dlTables.Items[0].Value;
                }
                if (m_codeRow == null && dlRows.Items.Count > 0)
                {
                    m_codeRow = dlRows.Items[0].Value;
                }
                // dlKbk holds items only when the third table was read, which is the only case
                // that sets m_is14form.
                if(m_kbk == null && m_is14form)
                {
                    m_kbk = dlKbk.Items[0].Value;
                }
            }
            catch (Exception ex)
            {
                string errmsg = string.Format("Ошибка InitDataForDefineRow() [{0}]", ex.Message);
                // The new exception carries only the original message text, prefixed with the
                // method name.
                throw(new Exception(errmsg));
            }
        }

        /// <summary>
        /// Инициализация и сбор данных которые будут выглядеть в INF.GRID
        /// </summary>
        private void InitGrid()
        {
            // Without a redirect the first table and first row code are always used, whatever "tb"
            // and "rw" say; with one, the query string values are selected in all three lists.
            if (!m_redirect)
            {
                m_codeTable = (dlTables.Items == null || dlTables.Items.Count == 0 ? "" : dlTables.Items[0].Value);
                m_codeRow = (dlRows.Items == null || dlRows.Items.Count == 0 ? "" : dlRows.Items[0].Value);
            }
            else
            {
                m_codeTable = Request.QueryString["tb"];
                m_codeRow = Request.QueryString["rw"];
                dlTables.SelectedValue = m_codeTable;
                dlRows.SelectedValue = m_codeRow;
                dlKbk.SelectedValue = m_kbk;
            }

            m_textTableName = (dlTables.SelectedItem == null ? "" : dlTables.SelectedItem.Text);
            m_textCodeRow = (dlRows.SelectedItem == null ? "" : dlRows.SelectedItem.Text);
            // "не определена" replaces an empty caption, and the Excel header shows it.
            m_textTableName = (Utils.IsStringEmpty(m_textTableName) ? "не определена" : m_textTableName);
            m_textCodeRow = (Utils.IsStringEmpty(m_textCodeRow) ? "не определена" : m_textCodeRow);

            // With no table or row code the grid stays empty and no data query runs, but
            // SetupExcelExport still exports the empty grid.
            if (Utils.IsStringEmpty(m_codeTable) || Utils.IsStringEmpty(m_codeRow))
            {
                uwg.DataSource = null;
                return;
            }
            string cmdText;
            if (m_is14form)
            {
                // Only the m_is14form case passes m_kbk as @shifr.
                cmdText = string.Format("exec RN_WEB_GET_ANALIZ @lsf='{0}', @link_table='{1}',@code='{2}',@shifr='{3}'", SqlText(m_link), SqlText(m_codeTable), SqlText(m_codeRow), SqlText(m_kbk));
            }
            else
            {
                cmdText = string.Format("exec RN_WEB_GET_ANALIZ @lsf='{0}', @link_table='{1}',@code='{2}'", SqlText(m_link), SqlText(m_codeTable), SqlText(m_codeRow));
            }

            DataSet ds = SQLCommon.ExecuteDataSet(cmdText);
            if (ds == null)
            {
                throw (new Exception("RN_WEB_GET_ANALIZ не вернул данные (ds==null)"));
            }
            // The result must have at least three tables: data rows, column descriptions and cell
            // colors.
            if (ds.Tables.Count < 3)
            {
                throw (new Exception("RN_WEB_GET_ANALIZ не вернул данные (ds.Tables.Count < 3)"));
            }

            //строим грид
            DataTable dt = ds.Tables[0];
            DataTable columns = ds.Tables[1];
            DataTable colors = ds.Tables[2];

            uwg.DataSource = dt;
            uwg.DataBind();

            //пробегаемся по всем колонкам грида убираем пустые колонки и переопределяем заголовки
            foreach (UltraGridColumn col in uwg.Columns)
            {
                if (col != null)
                {
                    // A grid column with no FIELD_DATA match is hidden; otherwise the first
                    // match's TITLE becomes its caption.
                    DataRow[] rs = columns.Select(string.Format("FIELD_DATA='{0}'", col.BaseColumnName));
                    if (rs.Length == 0)
                    {
                        col.Hidden = true;
                    }
                    else
                    {
                        col.Header.Caption = string.Format("{0}", rs[0]["TITLE"]);
                    }
                }
            }

            // Color rows line up with grid rows by position, and a cell gets a color only when the
            // colors table has a column with the same name as the grid column's source field.
            for (int r = 0; r < colors.Rows.Count; r++)
            {
                DataRow row = colors.Rows[r];
                UltraGridRow urow = uwg.Rows[r];
                for (int c = 0; c < uwg.Columns.Count; c++)
                {
                    string colName = urow.Cells[c].Column.BaseColumnName;
                    if (colors.Columns.Contains(colName))
                    {
                        // The integer is read as a packed ARGB value, e.g. -65536 (0xFFFF0000)
                        // gives opaque red.
                        int color = Convert.ToInt32(row[colName]);
                        urow.Cells[c].Style.BackColor = System.Drawing.Color.FromArgb(color);
                    }
                }
            }
        }

        /// <summary>
        /// Настройка выгрузки грида в эксель
        /// </summary>
        private void SetupExcelExport()
        {
            UserID uid = UserID.Current;
            DateTime dt = DateTime.Now; //будем использовать DateTime.Second в имени файла экселя
            //чтобы при каждой новой выгрузке многопоточной работы не было
            string filename = string.Format("{0}_{1}{2}{3}.xls", uid.Name, dt.Hour, dt.Minute, dt.Second);
            string dirname = UserID.TempSubFolder("AnalizedSvod");

            UltraWebGridExcelExporter myExporter = new UltraWebGridExcelExporter("exex");
            Infragistics.Documents.Excel.Workbook myXLWorkbook = new Infragistics.Documents.Excel.Workbook(Infragistics.Documents.Excel.WorkbookPaletteMode.StandardPalette);
            myXLWorkbook.Worksheets.Add("Лист1");
            // The grid is written from zero-based row 5, leaving rows 0–4 free for the header
            // block.
            myXLWorkbook = myExporter.Export(uwg, myXLWorkbook.Worksheets[0], 5, 0);

            Infragistics.Documents.Excel.Worksheet ws = myXLWorkbook.Worksheets[0];
            int j = 1;
            // Column 1 of rows 1–4 is set to bold, left-aligned text; rows 1–3 then get the date,
            // table and row captions, and row 4 stays empty.
            for (int i = 1; i <= 4; i++)
            {
                ws.Rows[i].Cells[j].CellFormat.Font.Bold = Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
                ws.Rows[i].Cells[j].CellFormat.Alignment = Infragistics.Documents.Excel.HorizontalCellAlignment.Left;
                ws.Rows[i].Cells[j].CellFormat.FillPattern = Infragistics.Documents.Excel.FillPatternStyle.None;
                ws.Rows[i].Cells[j].CellFormat.FillPatternBackgroundColor = System.Drawing.Color.Red;
                ws.Rows[i].Cells[j].CellFormat.FillPatternForegroundColor = System.Drawing.Color.Green;
            }
            ws.Rows[1].Cells[j].Value = "Анализ сводного отчета на: " + DateTime.Now.ToShortDateString();
            ws.Rows[2].Cells[j].Value = "Таблица : " + m_textTableName;
            ws.Rows[3].Cells[j].Value = "Строка : " + m_textCodeRow;

            // The file is written while the page loads, before the Excel button is pressed; the
            // button only runs client script.
            Infragistics.Documents.Excel.BIFF8Writer.WriteWorkbookToFile(myXLWorkbook, string.Format("{0}\\{1}", dirname, filename));

            //прорисовываем скрытую ссылку на указание, откуда грузить этот экселевский файл
            {
                // The hidden field gives client script the web address of the file in the same
                // temp subfolder it was written to.
                string serverProtocol = string.Format("{0}TEMP/AnalizedSvod/{1}", uid.RealServerAddress, filename);
                Utils.CreateHiddenField("urlProtocol", serverProtocol, this.Page.Controls);
            }
        }
    }
}
