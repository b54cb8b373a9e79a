/*
 * Shows a control protocol either in an Infragistics grid or as HTML, and saves an Excel copy
 * whose URL goes into the hidden field urlProtocol. Page_Load takes its data from one of three
 * sources: a cached dataset when mks=1, RN_GET_MAP_INFO when map=1, or otherwise a stored
 * procedure run over a temp table #ftf_docslinks filled with cached link ids. A result whose three
 * columns end in one captioned html is written to an .xls file. Other results get new column
 * names, are bound to the grid and are exported. The grid event handlers read ProtocolsData and
 * columnNameToBig, which Page_Load fills first.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using Infragistics.WebUI.UltraWebGrid;
using Infragistics.WebUI.UltraWebGrid.ExcelExport;

using System.Web.UI.WebControls;
using System.Drawing;
using System.Data.SqlClient;

namespace WebDKS
{
public partial class Message : System.Web.UI.Page
{

    /// <summary>
    /// Result for the current request. Page_Load sets it before binding, and PrepareProtocolData,
    /// ProcessHtmlData and the grid handlers all read it without a null check.
    /// </summary>
    DataSet ProtocolsData;

    /// <summary>
    /// Toolbar button that InitToolBar matches by code. Its sqlProc names the procedure to run, and
    /// it stays null when no button matches.
    /// </summary>
    private ToolbarButton tbButton;
    private string stButton;
    private string stRandom;
    private string tipDoc;
    private string linksIN;
    private string linksKS;
    private string callerRN;
    private string docCode = "";
   
    /// <summary>
    /// New name of the column that was named res or cdoc before renaming; uwg_InitializeLayout
    /// widens that column to 700 pixels.
    /// </summary>
    private string columnNameToBig = "";
    
    protected void Page_Load(object sender, EventArgs e)
    {
        Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        // Start time in milliseconds, used for the duration logged on the mks path and after
        // RO_WEB_CHECK_KS.
        Session["Message_Aspx"] = Environment.TickCount;

        // InitWebForm runs after this on every path and resets most of these values, switching
        // TableLayout to Auto; AllowSortingDefault is set only here.
        uwg.Browser = Infragistics.WebUI.UltraWebGrid.BrowserLevel.Xml;
        uwg.DisplayLayout.LoadOnDemand = LoadOnDemand.Manual;
        uwg.DisplayLayout.SelectTypeColDefault = Infragistics.WebUI.UltraWebGrid.SelectType.NotSet;
        uwg.DisplayLayout.SelectTypeRowDefault = Infragistics.WebUI.UltraWebGrid.SelectType.Single;
        uwg.DisplayLayout.AllowColumnMovingDefault = Infragistics.WebUI.UltraWebGrid.AllowColumnMoving.OnServer;
        uwg.DisplayLayout.CellClickActionDefault = Infragistics.WebUI.UltraWebGrid.CellClickAction.RowSelect;
        uwg.DisplayLayout.AllowUpdateDefault = Infragistics.WebUI.UltraWebGrid.AllowUpdate.No;
        uwg.DisplayLayout.AllowSortingDefault = Infragistics.WebUI.UltraWebGrid.AllowSorting.Yes;
        uwg.DisplayLayout.HeaderClickActionDefault = Infragistics.WebUI.UltraWebGrid.HeaderClickAction.NotSet;
        uwg.DisplayLayout.AllowColSizingDefault = Infragistics.WebUI.UltraWebGrid.AllowSizing.Free;
        uwg.DisplayLayout.TableLayout = Infragistics.WebUI.UltraWebGrid.TableLayout.Fixed;

        uwg.DisplayLayout.JavaScriptFileName = "ks_scripts/ig/ig_WebGrid.js";
        uwg.DisplayLayout.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";
        // The mks=1 path reads its data and column names from the cache under mksData and
        // mksColNames, not from the database.
        if (Utils.IsStringsEqual(Request.QueryString["mks"], "1"))
        {
            InitWebForm();

            btClose.Attributes["onclick"] = "window.close(); return false;";
            btToExcel.Attributes["onclick"] = "OpenExcelFormat(); return false;";

            RegisterHiddenField("isMKS", "1");
            ProtocolsData = WSCache.Get("mksData") as DataSet;
            // An empty dataset leaves the grid unbound and returns before the duration is logged.
            if (ProtocolsData.Tables.Count == 0) return;
            if (ProtocolsData.Tables[0].Columns.Count == 3 &&
                ProtocolsData.Tables[0].Columns[2].Caption.ToLower() == "html")
            {
                uwg.Visible = false;
                ProcessHtmlData(ProtocolsData.Tables[0]);
            }
            else
            {
                string stColNames = WSCache.Get("mksColNames") as string;
                PrepareProtocolData(stColNames);
                uwg.DataSource = ProtocolsData.Tables[0];
                uwg.DataBind();
                SetupExcelExport();
            }
            if (Session["Message_Aspx"] != null)
            {
                int d = (int)Session["Message_Aspx"];
                // TickCount is in milliseconds: a start of 1000 and a current value of 3500 log
                // 2.5 seconds between the <DURATION> markers.
                double timeSpan = (Environment.TickCount - d) / 1000D;
                Logger.INFO("Выполнено МДКС <DURATION>" + timeSpan + "<DURATION>");
                Session.Remove("Message_Aspx");
            }
            return;
        }
        if (Utils.IsStringsEqual(Request.QueryString["map"], "1"))
        {
            InitWebForm();

            btClose.Attributes["onclick"] = "window.close(); return false;";
            btToExcel.Attributes["onclick"] = "OpenExcelFormat(); return false;";
            // With no mode the procedure is called without arguments. Otherwise mode is passed as
            // a quoted literal with its single quotes doubled.
            string mode = Request.QueryString["mode"];
            string sql = string.IsNullOrEmpty(mode)
                ? "exec RN_GET_MAP_INFO "
                : string.Format("exec RN_GET_MAP_INFO '{0}'", mode.Replace("'", "''"));
            ProtocolsData = SQLCommon.ExecuteDataSet(sql);

            // The second result table holds the &-separated column names in its first cell, and
            // the first table holds the rows to show.
            PrepareProtocolData(ProtocolsData.Tables[1].Rows[0][0].ToString());
            uwg.DataSource = ProtocolsData.Tables[0];
            uwg.DataBind();
            SetupExcelExport();
            return;
        }
        DefineRequestParameters();
        InitToolBar();
        InitWebForm();
        // Only reporttable may go on without a matched toolbar button. Other requests stop here
        // with an unbound grid.
        if (tbButton == null && !String.Equals(tipDoc, "reporttable"))
            return;
        UserID Uid = UserID.GetUID();
        // reporttable always runs RO_WEB_CHECK_KS, and every other type runs the matched button's
        // procedure.
        string storedProcedureName = String.Equals(tipDoc, "reporttable") ? "RO_WEB_CHECK_KS" : this.tbButton.sqlProc;
        string linksRND = WSCache.Get("Links_" + stRandom) as string;

        // The cached value is a comma-separated id list; entries that do not parse as int after
        // trimming are skipped, so "12, x,7" inserts 12 and 7.
        string[] arLinks = linksRND.Split(',');

        // One batch creates the temp table and then holds one insert per id, e.g. "create table
        // #ftf_docslinks (link int) insert #ftf_docslinks (link) select 12".
        string sqlForDocsLinks = string.Format(
            "create table {0} (link int)"
            , "#ftf_docslinks");
        foreach (string stLink in arLinks)
        {
            int link;
            if (int.TryParse(stLink.Trim(), out link))
                sqlForDocsLinks += string.Format(" insert {0} (link) select {1}"
                    , "#ftf_docslinks", link);
        }


        // A # temp table exists only within its connection's session, so the batch and the stored
        // procedure must run on this same conn.
        using (SqlConnection conn = SQLCommon.NewSqlConnection())
        {
        SqlCommand cmd = new SqlCommand(sqlForDocsLinks, conn);
        cmd.CommandTimeout = UserID.CmdTimeout;
        try
        {
            cmd.ExecuteNonQuery();
        }
        catch (SqlException ex)
        {
            // Each SQL error's message, line, source and procedure are gathered and appended to
            // HelpLink together with the batch text before the exception is rethrown.
            String sqlErrStr = "";
            foreach (SqlError err in ex.Errors)
                sqlErrStr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>", err.Message, err.LineNumber, err.Source, err.Procedure);
            ex.HelpLink += string.Format("<br>Ошибка создания таблицы с линками. {0}.<br>{1}", cmd.CommandText, sqlErrStr);
            throw ex;
        }
        catch (Exception ex)
        {
            ex.HelpLink += string.Format("<br>Ошибка создания таблицы с линками. {0}", ex.Message);
            throw ex;
        }
        cmd = new SqlCommand(storedProcedureName, conn);
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandTimeout = UserID.CmdTimeout;
        cmd.Parameters.Add(new
            SqlParameter("@varKStableName", SqlDbType.VarChar, 100));
        cmd.Parameters["@varKStableName"].Direction = ParameterDirection.Input;
        // The procedure gets the temp table's name, not the ids themselves.
        cmd.Parameters["@varKStableName"].Value = "#ftf_docslinks";
        cmd.Parameters.Add(new
            SqlParameter("@varDocCode", SqlDbType.VarChar, 100));
        cmd.Parameters["@varDocCode"].Direction = ParameterDirection.Input;
        cmd.Parameters["@varDocCode"].Value = docCode;
        // Output parameter that returns the &-separated column names for the result; it is read
        // after Fill.
        cmd.Parameters.Add("@cText", System.Data.SqlDbType.VarChar, 2500);
        cmd.Parameters["@cText"].Direction = System.Data.ParameterDirection.Output;

        // @cTables is added only for edittree with a non-empty linksIN, and a trailing comma is
        // trimmed, so "a,b," is sent as "a,b".
        if (tipDoc == "edittree" && !string.IsNullOrEmpty(linksIN))
        {
            cmd.Parameters.Add(new SqlParameter("@cTables", SqlDbType.VarChar, 1000));
            cmd.Parameters["@cTables"].Direction = ParameterDirection.Input;
            cmd.Parameters["@cTables"].Value = linksIN.TrimEnd(',');
        }
        // @varKScSelectKS is sent only when linksKS is non-empty, with trailing commas trimmed the
        // same way.
        if (!string.IsNullOrEmpty(linksKS))
        {
            cmd.Parameters.Add(new SqlParameter("@varKScSelectKS", SqlDbType.VarChar, 100));
            cmd.Parameters["@varKScSelectKS"].Direction = ParameterDirection.Input;
            cmd.Parameters["@varKScSelectKS"].Value = linksKS.TrimEnd(',');
        }
        
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            try
            {
                ProtocolsData = new DataSet();
                da.Fill(ProtocolsData);
                // A procedure that returns no result set is treated as an error.
                if (ProtocolsData.Tables.Count == 0) throw new Exception("Сервер не вернул данные");

                if (ProtocolsData.Tables[0].Columns.Count == 3
                    && ProtocolsData.Tables[0].Columns[2].Caption.ToLower() == "html")
                {
                    uwg.Visible = false;
                    ProcessHtmlData(ProtocolsData.Tables[0]);
                }
                else
                {
                    // Output parameter values become readable once Fill has consumed every result
                    // set and closed the reader.
                    string stColNames = cmd.Parameters["@cText"].Value.ToString();
                    PrepareProtocolData(stColNames);
                    uwg.DataSource = ProtocolsData.Tables[0];
                    uwg.DataBind();
                    SetupExcelExport();
                }
            }
            catch (SqlException ex)
            {
                String sqlErrStr = "";
                foreach (SqlError err in ex.Errors)
                    sqlErrStr += string.Format("Message: {0} LineNumber: {1}  Source: {2} Procedure: {3} <br>"
                        , err.Message, err.LineNumber, err.Source, err.Procedure);

                ex.HelpLink += string.Format("<br>Ошибка выполнения пакетной операции. {0} - ({1})."
                    , cmd.CommandText, sqlErrStr);
                throw ex;
            }
            catch (Exception ex)
            {
                ex.HelpLink += string.Format("<br>Ошибка выполнения пакетной операции. {0}. {1}"
                    , cmd.CommandText, ex.Message);
                throw ex;
            }
        }
        // Duration is logged only for RO_WEB_CHECK_KS, not for toolbar-button procedures.
        if (Session["Message_Aspx"] != null && storedProcedureName == "RO_WEB_CHECK_KS")
        {
            int d = (int)Session["Message_Aspx"];
            double timeSpan = (Environment.TickCount - d) / 1000D;
            Logger.INFO("Выполнено КС <DURATION>" + timeSpan + "<DURATION>");
            Session.Remove("Message_Aspx");
        }
    }

    /// <summary>
    /// Writes every html row of ProtocolsData.Tables[0] to a new &lt;ticks&gt;.xls file in
    /// windows-1251 under TempFolder\protocols\&lt;session&gt;\, copies the body lines into
    /// Literal1 and publishes the file's URL in urlProtocol.
    /// </summary>
    private void ProcessHtmlData(DataTable dt)
    {
        DirectoryInfo di = new DirectoryInfo(UserID.TempFolder + @"\protocols\" + Session.SessionID);
        if (!di.Exists) di.Create();
        DateTime now = DateTime.Now;
        string fileName = now.Ticks + ".xls";
        string path = di.FullName + @"\" + fileName;
        Stream fs = new FileStream(path, FileMode.Create);
        StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.GetEncoding("windows-1251"));
        // bo marks that the loop is inside the body, and the <BODY> and </BODY> lines themselves
        // are not copied. The lines <BODY>, a, b, </BODY> add "ab" to Literal1, with no separator
        // between lines.
        bool bo = false;
        foreach (DataRow dr in ProtocolsData.Tables[0].Rows)
        {
            string s = dr["html"].ToString();
            sw.WriteLine(s);
            if (s.Contains("<BODY>")) bo = true;
            else
            {
                if (s.Contains("</BODY>")) bo = false;
                if (bo) Literal1.Text += s;
            }
        }
        sw.Close();
        string urlProtocol = UserID.GetUID().RealServerAddress + @"TEMP/protocols/" + Session.SessionID + "/" + fileName;

        Utils.CreateHiddenField("urlProtocol", urlProtocol, Page.Controls);
    }

    /// <summary>
    /// Renames columns by position from the &amp;-separated list, remembers which new name replaced
    /// res or cdoc, then removes uppercase &lt;B&gt; from every string cell. "Doc&amp;Result" over
    /// the columns cdoc and res gives Doc and Result, and columnNameToBig ends as Result because
    /// the later match wins. A list with more names than columns fails with an index error.
    /// </summary>
    private void PrepareProtocolData(string stColNames)
    {
        string[] cnames = stColNames.Split("&".ToCharArray()[0]);
        int i;
        for (i = 0; i < cnames.Length; ++i)
        {
            if (ProtocolsData.Tables[0].Columns[i].ColumnName.ToLower() == "res" ||
                ProtocolsData.Tables[0].Columns[i].ColumnName.ToLower() == "cdoc")
            {
                columnNameToBig = cnames[i];
            }
            ProtocolsData.Tables[0].Columns[i].ColumnName = cnames[i];
        }
        foreach (DataColumn dc in ProtocolsData.Tables[0].Columns)
        {
            if (dc.DataType == typeof(string))
            {
                foreach (DataRow dr in ProtocolsData.Tables[0].Rows)
                {
                    // DBNull is not null, so a DBNull string cell is rewritten as an empty string.
                    // Lowercase <b> is left for uwg_InitializeRow to handle.
                    if (dr[dc] != null) dr[dc] = dr[dc].ToString().Replace("<B>", "");
                }
            }
        }
    }

    /// <summary>
    /// Request[...] searches the query string, form, cookies and server variables in turn, so these
    /// values can come from any of them.
    /// </summary>
    private void DefineRequestParameters()
    {
        this.stButton = Request["bt"];
        this.stRandom = Request["random"];
        this.tipDoc = Request["tipdoc"];
        this.linksIN = Request["linksIN"];
        this.linksKS = Request["linksKS"];
        this.callerRN = Request["callerrn"];
    }

    private void InitToolBar()
    {
        // The calling list or tree is taken from the cache by callerRN, and the first button whose
        // Code equals bt is used.
        if (tipDoc == "doclist")
        {
            DocumentList docList = WSCache.Get("documentList" + callerRN) as DocumentList;
            docCode = docList.Properties.Code;
            foreach (ToolbarButton tb in docList.toolBar.Buttons)
            {
                if (tb.Code == stButton)
                {
                    tbButton = tb;
                    break;
                }
            }
        }

        if (tipDoc == "edittree")
        {
            DocumentTree docTree = WSCache.Get("DocumentTree" + callerRN) as DocumentTree;
            docCode = docTree.properties.Code;
            foreach (ToolbarButton tb in docTree.toolBar)
            {
                if (tb.Code == stButton)
                {
                    tbButton = tb;
                    break;
                }
            }
        }

        btClose.Attributes["onclick"] = "window.close(); return false;";
        btToExcel.Attributes["onclick"] = "OpenExcelFormat(); return false;";

        // With no matched button the Excel button is hidden, except for reporttable.
        if (tbButton == null && !String.Equals(tipDoc, "reporttable"))
        {
            btToExcel.Visible = false;
        }
    }

    /// <summary>
    /// Grid look shared by all three paths: single-row selection on click, no editing, free column
    /// sizing and Verdana 8pt for the grid, frame, headers and rows.
    /// </summary>
    private void InitWebForm()
    {
        uwg.Browser = Infragistics.WebUI.UltraWebGrid.BrowserLevel.Xml;
        uwg.DisplayLayout.LoadOnDemand = LoadOnDemand.Manual;
        uwg.DisplayLayout.SelectTypeColDefault = Infragistics.WebUI.UltraWebGrid.SelectType.NotSet;
        uwg.DisplayLayout.SelectTypeRowDefault = Infragistics.WebUI.UltraWebGrid.SelectType.Single;
        uwg.DisplayLayout.AllowColumnMovingDefault = Infragistics.WebUI.UltraWebGrid.AllowColumnMoving.OnServer;
        uwg.DisplayLayout.CellClickActionDefault = Infragistics.WebUI.UltraWebGrid.CellClickAction.RowSelect;
        uwg.DisplayLayout.AllowUpdateDefault = Infragistics.WebUI.UltraWebGrid.AllowUpdate.No;
        uwg.DisplayLayout.AllowColSizingDefault = Infragistics.WebUI.UltraWebGrid.AllowSizing.Free;
        uwg.DisplayLayout.HeaderClickActionDefault = Infragistics.WebUI.UltraWebGrid.HeaderClickAction.NotSet;
        uwg.DisplayLayout.TableLayout = Infragistics.WebUI.UltraWebGrid.TableLayout.Auto;
        uwg.DisplayLayout.RowSelectorStyleDefault.HorizontalAlign = HorizontalAlign.Center;
        uwg.DisplayLayout.RowSelectorStyleDefault.Padding.Left = 0;
        // Путь к клиентскому скрипту, предоставляемому вместе с продуктом 
        uwg.DisplayLayout.JavaScriptFileName = "ks_scripts/ig/ig_WebGrid.js";

        // Путь к общему клиентскому скрипту
        uwg.DisplayLayout.JavaScriptFileNameCommon = "ks_scripts/ig/ig_shared.js";

        FontUnit fu = FontUnit.Point(8);
        uwg.Font.Size = fu;
        uwg.Font.Name = "Verdana";

        uwg.DisplayLayout.FrameStyle.Font.Size = fu;
        uwg.DisplayLayout.FrameStyle.Font.Name = "Verdana";
        uwg.DisplayLayout.HeaderStyleDefault.Font.Size = fu;
        uwg.DisplayLayout.HeaderStyleDefault.Font.Name = "Verdana";
        uwg.DisplayLayout.RowStyleDefault.Font.Size = fu;
        uwg.DisplayLayout.RowStyleDefault.Font.Name = "Verdana";
    }

    /// <summary>
    /// Exports the bound grid to sheet Лист1 at row offset 3 and column 0, formats a title area,
    /// saves the workbook in BIFF8 format under TempSubFolder("Protocols") and publishes its URL in
    /// urlProtocol.
    /// </summary>
    private void SetupExcelExport()
    {
        UserID uid = UserID.Current;
        DateTime now = DateTime.Now;
        // Time parts are not zero-padded, so user name A at 9:05:07 gives A_957.xls.
        string fileName = string.Format("{0}_{1}{2}{3}.xls", uid.Name, now.Hour, now.Minute, now.Second);
        string stPath = UserID.TempSubFolder("Protocols");

        UltraWebGridExcelExporter UltraWebGridExcelExporter = new UltraWebGridExcelExporter("exex");

        Infragistics.Documents.Excel.Workbook wb =
            new Infragistics.Documents.Excel.Workbook(Infragistics.Documents.Excel.WorkbookPaletteMode.StandardPalette);
        wb.Worksheets.Add("Лист1");
        wb = UltraWebGridExcelExporter.Export(uwg, wb.Worksheets[0], 3, 0);
        Infragistics.Documents.Excel.Worksheet ws = wb.Worksheets[0];
        int colIndexForTitle = 1;
        // Rows 1 and 2 of column 1 get bold, left-aligned formatting with no fill pattern.
        for (int rowIndexForTitle = 1; rowIndexForTitle <= 2; rowIndexForTitle++)
        {
            ws.Rows[rowIndexForTitle].Cells[colIndexForTitle].CellFormat.Font.Bold = Infragistics.Documents.Excel.ExcelDefaultableBoolean.True;
            ws.Rows[rowIndexForTitle].Cells[colIndexForTitle].CellFormat.Alignment = Infragistics.Documents.Excel.HorizontalCellAlignment.Left;
            ws.Rows[rowIndexForTitle].Cells[colIndexForTitle].CellFormat.FillPattern = Infragistics.Documents.Excel.FillPatternStyle.None;
            ws.Rows[rowIndexForTitle].Cells[colIndexForTitle].CellFormat.FillPatternBackgroundColor = System.Drawing.Color.Red;
            ws.Rows[rowIndexForTitle].Cells[colIndexForTitle].CellFormat.FillPatternForegroundColor = System.Drawing.Color.Green;
        }
        // Only row 1 gets title text; row 2 keeps just the formatting.
        ws.Rows[1].Cells[colIndexForTitle].Value = "Протокол контроля на: " + DateTime.Now.ToShortDateString();
        Infragistics.Documents.Excel.BIFF8Writer.WriteWorkbookToFile(wb, string.Format("{0}\\{1}", stPath, fileName));
        string urlProtocol = string.Format(@"{0}{1}{2}", uid.RealServerAddress, "TEMP/Protocols/", fileName);

        Utils.CreateHiddenField("urlProtocol", urlProtocol, Page.Controls);
    }

    protected override void OnInit(EventArgs e)
    {
        InitializeComponent();
        base.OnInit(e);
    }

    /// <summary>
    /// Attaches the three grid handlers. OnInit calls this before base.OnInit, so they are in place
    /// before the page loads and the grid binds.
    /// </summary>
    private void InitializeComponent()
    {
        uwg.InitializeRow += new InitializeRowEventHandler(uwg_InitializeRow);
        uwg.InitializeLayout += new InitializeLayoutEventHandler(uwg_InitializeLayout);
        uwg.InitializeDataSource += new InitializeDataSourceEventHandler(uwg_InitializeDataSource);
    }

    /// <summary>
    /// Hands the grid the first table whenever it asks for data. An empty dataset leaves the data
    /// source as it is.
    /// </summary>
    private void uwg_InitializeDataSource(object sender, UltraGridEventArgs e)
    {
        if (ProtocolsData.Tables.Count == 0) return;
        uwg.DataSource = ProtocolsData.Tables[0];
    }

    /// <summary>
    /// Page size and RowsRange are one more than the row count, so every row fits on one page: 40
    /// rows give 41.
    /// </summary>
    private void uwg_InitializeLayout(object sender, LayoutEventArgs e)
    {
        if (ProtocolsData.Tables.Count == 0) return;
        e.Layout.Pager.AllowPaging = true;
        e.Layout.Pager.PageSize = ProtocolsData.Tables[0].Rows.Count + 1;
        e.Layout.RowsRange = ProtocolsData.Tables[0].Rows.Count + 1;
        foreach (UltraGridColumn ugc in uwg.Columns)
        {
            // Only the first column whose base name equals columnNameToBig is widened. Nothing
            // changes when no res or cdoc column was renamed.
            if (ugc.BaseColumnName == this.columnNameToBig)
            {
                ugc.Width = System.Web.UI.WebControls.Unit.Pixel(700);
                break;
            }
        }
    }

    /// <summary>
    /// Looks for &lt;b&gt; and a red font tag in each cell's lowercased text, makes the cell bold
    /// or red, and strips the opening tag. The font-tag removal is case-sensitive and matches only
    /// the exact lowercase tag, and closing tags stay in the text.
    /// </summary>
    private void uwg_InitializeRow(object sender, RowEventArgs e)
    {
        UltraGridRow ugr = e.Row;
        foreach (UltraGridColumn ugc in uwg.Columns)
        {
            UltraGridCell ugcell = ugr.Cells.FromKey(ugc.BaseColumnName);
            if (ugcell != null && ugcell.Text != null)
            {
                string s = ugcell.Text.ToLower();
                if (s.IndexOf("<b>") != -1)
                {
                    ugcell.Style.Font.Bold = true;
                    ugcell.Text = ugcell.Text.Replace("<b>", "").Replace("<B>", "");
                }
                if (s.IndexOf("<font color=\"#ff0000\"") != -1)
                {
                    ugcell.Style.ForeColor = System.Drawing.Color.Red;
                    ugcell.Text = ugcell.Text.Replace("<font color=\"#ff0000\">", "");
                }
            }
        }
    }
}
}
