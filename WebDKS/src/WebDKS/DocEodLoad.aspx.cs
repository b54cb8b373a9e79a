/*
 * Lets a logged-in user upload a form file, analyze it in SQL Server, choose which tables and
 * columns to keep, and then hand off to ImportFile.aspx. The analysis handler saves the upload
 * into a per-session temp folder. It reads the file twice, once as code page 1251 and once as 866,
 * and builds an insert batch for each into the connection-scoped #tabImport table. It runs the
 * batch for the guessed encoding and, if the database finds nothing, tries the other one. The
 * chosen encoding is kept in WSCache under "ImportFileSelectedCodePageIndex" and the analyzed file
 * name in ViewState["cached"]; the save handler reads both, together with the grids' checkboxes,
 * to build the redirect query.
 */
namespace WebDKS
{
    using Infragistics.WebUI.UltraWebGrid;
    using ICSharpCode.SharpZipLib.Zip;
    using System;
    using System.IO;
    using System.Configuration;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using System.Data;
    using System.Data.SqlClient;
    using Microsoft.ApplicationBlocks.Data;
    

    /// <summary>
    /// Загрузка документов viaEOD
    /// </summary>
    public class DocEodLoad : System.Web.UI.Page
    {
        protected HtmlInputFile UploadedFile;
        protected Button btnSave;
        protected Button btnAnalyze;
        protected Button btnHihSave;
        protected Button btnHihAnalyze;
        protected CheckBox exTotal;
        protected Label lbInfo;
        protected Label lblCodePage;
        protected DropDownList ddlCodePage;
        protected UltraWebGrid uwgTables;
        protected UltraWebGrid uwgColumns;
        protected HtmlForm Save;

        protected string SiteUrl;
        protected string SitePath;

        private bool IsAutoAnalyze
        {
            // string.Equals on two strings is ordinal and case-sensitive, so only the exact value
            // "true" turns auto-analysis on; a missing key gives null and so false.
            get { return string.Equals(ConfigurationManager.AppSettings["autoAnalyzeImport"], "true"); }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Anonymous requests get 403 before any controls are wired or paths computed.
            if (UserID.Current == null)
            {
                Response.StatusCode = 403;
                Response.End();
                return;
            }

            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // In auto mode the analyze button is hidden and the analysis starts as soon as the
            // file input changes; otherwise it starts when the button is clicked.
            if (IsAutoAnalyze)
            {
                btnAnalyze.Style[HtmlTextWriterStyle.Visibility] = "hidden";
                UploadedFile.Attributes["onchange"] = "DocEodLoad_DoAnalyze(); return false;";
            }
            else
            {
                btnAnalyze.Attributes["onclick"] = "DocEodLoad_DoAnalyze(); return false;";
            }

            // The server-side handler buttons are hidden with CSS rather than Visible = false, so
            // they are still rendered and can post back.
            btnHihAnalyze.Style[HtmlTextWriterStyle.Visibility] = "hidden";
            btnSave.Attributes["onclick"] = "DocEodLoad_DoDownLoad(); return false;";
            btnHihSave.Style[HtmlTextWriterStyle.Visibility] = "hidden";

            // Keeps everything before the last '/' of the request URL, so a page address ending in
            // /app/DocEodLoad.aspx yields the address up to /app.
            SiteUrl = Request.Url.ToString().Substring(0, Request.Url.ToString().LastIndexOf("/", StringComparison.Ordinal));
            SitePath = string.Format("{0}\\eod\\{1}\\upload", UserID.TempFolder, Session.SessionID);
        }

        /// <summary>
        /// Симуляция нажатия на кнопку события анализа для IE.
        /// </summary>
        protected void btnHihAnalyze_Click(object sender, EventArgs e)
        {
            if (UploadedFile != null && UploadedFile.PostedFile != null)
            {
                HttpPostedFile theFile = UploadedFile.PostedFile;
                // Кэширование файла.
                string tempFullPathName = cacheFile(theFile);
                // cacheFile has already shown the error and hidden the grids when it returns an
                // empty path.
                if (string.IsNullOrEmpty(tempFullPathName)) return;

                // The posted name can be a full client path with either separator; the last
                // segment is the bare file name, with quotes doubled for use inside SQL literals.
                string[] filepathArray = new Regex("\\\\|/").Split(theFile.FileName);
                string filename = filepathArray[filepathArray.GetUpperBound(0)];
                string sqlFileName = filename.Replace("'", "''");

                // анализ файла 
                StringBuilder sb = new StringBuilder();
                // The temp table is dropped and recreated at the start of each batch, so the retry
                // at the other encoding starts from an empty table; the identity column keeps the
                // file's line order.
                sb.Append("if (select object_id('tempdb..#tabImport')) is NOT NULL ");
                sb.Append("drop table #tabImport ");
                sb.Append("create table #tabImport(orders int IDENTITY(1, 1), txt varchar(8000), [FileName] varchar(128)) ");
                int codePage = 1251; // по умолчанию пробуем 1251
                StringBuilder cc1251 = new StringBuilder();

                // First pass: decodes as 1251 and decides the encoding from the first line only.
                // An XML declaration, a line starting with "#%" or the 1С header means 1251;
                // anything else means 866.
                using (StreamReader sr = new StreamReader(tempFullPathName, Encoding.GetEncoding(1251)))
                {
                    int counter = 1;
                    bool isXml = false;
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // определяем кодировку файла
                        if (counter++ == 1)
                        {
                            if (line.StartsWith("<?xml"))
                                isXml = true;
                            if (isXml || line.StartsWith("#%") || line.StartsWith("ТИПФОРМ=1С:СВОДОТЧЕТОВ"))
                                codePage = 1251;
                            else
                                codePage = 866;
                        }
                        // For XML input each line goes through Utils.SeparateXmlStringBy8000 and
                        // becomes one insert per piece; quotes are doubled before splitting.
                        if (isXml)
                        {
                            // запись в таблицу
                            var texts = Utils.SeparateXmlStringBy8000(line.Replace("'", "''"));
                            foreach (var txt in texts)
                            {
                                cc1251.Append(string.Format("insert into #tabImport (txt, [FileName]) values ('{0}', '{1}')\r\n", txt, sqlFileName));
                            }
                        }
                        else
                        {
                            cc1251.Append(string.Format("insert into #tabImport (txt, [FileName]) values ('{0}', '{1}')\r\n", line.Replace("'", "''"), sqlFileName));
                        }
                    }
                }

                string line2;
                // проверка кодировки по имени файла за записью в базу
                int prefCodePage;
                // When the request value does not parse to a non-zero number, the preferred
                // encoding comes from Utils.GetCodePageByFileName on the cached file.
                int.TryParse(Request[""], out prefCodePage);

                if (prefCodePage == 0)
                {
                    prefCodePage = Utils.GetCodePageByFileName(tempFullPathName);
                }

                StringBuilder cc866 = new StringBuilder();
                // Second pass: builds the 866 batch unconditionally, since either batch may be
                // needed, the first time or on the retry.
                using (StreamReader sr = new StreamReader(tempFullPathName, Encoding.GetEncoding(866)))
                {
                    // Читаем файл 
                    while ((line2 = sr.ReadLine()) != null)
                    {
                        cc866.Append(string.Format("insert into #tabImport (txt, [FileName]) values ('{0}', '{1}')\r\n", line2.Replace("'", "''"), sqlFileName));
                    }
                }

                // #tabImport is a local temp table, so the inserts and the procedure calls must
                // run on this one connection for the procedure to see it.
                using (SqlConnection conn = SQLCommon.NewSqlConnection())
                {
                    // Runs the batch that matches the guessed encoding; the procedure then returns
                    // tables (mode 0), their columns (mode 2) and a text description (mode 3).
                    SQLCommon.ExecuteNonQuery(conn, sb + (codePage == 1251 ? cc1251.ToString() : cc866.ToString())); // таблица формы

                    DataSet ds = SQLCommon.ExecuteDataSet(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 0");
                    DataSet dsc = SQLCommon.ExecuteDataSet(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 2"); // таблица колонок для ds
                    string eod = SQLCommon.ExecuteScalar(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 3");

                    // All three results empty means the file was not recognized in the guessed
                    // encoding, so the batch for the other encoding is tried.
                    if (ds.Tables.Count == 0 && dsc.Tables.Count == 0 && string.IsNullOrEmpty(eod))
                    {
                        SQLCommon.ExecuteNonQuery(conn, sb + (codePage == 866 ? cc1251.ToString() : cc866.ToString())); // таблица формы

                        ds = SQLCommon.ExecuteDataSet(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 0");
                        dsc = SQLCommon.ExecuteDataSet(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 2"); // таблица колонок для ds
                        eod = SQLCommon.ExecuteScalar(conn, "exec dbo.RA_IMPORT_FORM_SELECT_TABLES 3");

                        // The switch counts only if all three results are non-empty. Then both
                        // values take the other encoding; otherwise prefCodePage keeps its request
                        // or file-name value.
                        if (ds.Tables.Count > 0 && dsc.Tables.Count > 0 && !string.IsNullOrEmpty(eod))
                        {
                            codePage = (codePage == 866) ? 1251 : 866;
                            prefCodePage = codePage;
                        }
                    }
                    else
                    {
                        // A first-try success overrides any preference from the request or file
                        // name.
                        prefCodePage = codePage;
                    }

                    lblCodePage.Visible = true;
                    ddlCodePage.Visible = true;
                    ddlCodePage.Items.Clear();
                    // Indices 0 = undefined, 1 = 866, 2 = 1251; saveUploadedFile maps 1 and 2 back
                    // to the cp parameter.
                    ddlCodePage.Items.Add(new ListItem("Не определено"));
                    ddlCodePage.Items.Add(new ListItem("OEM(866)"));
                    ddlCodePage.Items.Add(new ListItem("CP1251(Windows)"));

                    // Example: first line "#%" gives codePage 1251. If that finds nothing, the 866
                    // retry returns tables but no description, and the file name suggested 866,
                    // then 866 ≠ 1251 and the user must pick the encoding by hand.
                    if (prefCodePage != codePage)
                    {
                        ddlCodePage.SelectedIndex = 0;
                        DisableImport();
                    }
                    else
                    {
                        switch (codePage)
                        {
                            case 866:
                                ddlCodePage.SelectedIndex = 1;
                                WSCache.Set(ddlCodePage.SelectedIndex, "ImportFileSelectedCodePageIndex");
                                break;
                            case 1251:
                                ddlCodePage.SelectedIndex = 2;
                                WSCache.Set(ddlCodePage.SelectedIndex, "ImportFileSelectedCodePageIndex");
                                break;
                            default:
                                ddlCodePage.SelectedIndex = 0;
                                DisableImport();
                                break;
                        }
                    }

                    // Evaluated again on the final results, so a file that failed in both
                    // encodings ends here before any grid is bound.
                    if (ds.Tables.Count == 0 && dsc.Tables.Count == 0 && string.IsNullOrEmpty(eod))
                    {
                        lbInfo.Text = "Ошибка анализа файла";
                        uwgTables.Visible = false;
                        uwgColumns.Visible = false;
                        // Clearing the marker makes a later save upload the file again instead of
                        // sending exclusion lists.
                        ViewState["cached"] = "";
                        return;
                    }

                    // lbInfo renders HTML, so line breaks in the description become <br>.
                    eod = eod == null ? string.Empty : eod.Replace("\n", "<br>");
                    lbInfo.Text = string.Format("<h3>Анализ файла {0} :</h3> {1}", filename, eod);

                    uwgTables.DataSource = ds;
                    uwgTables.DataBind();

                    // initUltraGrid runs after DataBind because the columns it configures are
                    // created from the bound data.
                    initUltraGrid(uwgTables);
                    uwgTables.DisplayLayout.ClientSideEvents.AfterRowActivateHandler = "ShowTableColumns";
                    uwgTables.Columns.FromKey("NAME").HeaderText = "Таблица";

                    uwgTables.Visible = true;
                    uwgTables.Rows[0].Activate();

                    uwgColumns.DataSource = dsc;
                    uwgColumns.DataBind();

                    initUltraGrid(uwgColumns);
                    uwgColumns.Columns.FromKey("NAME").HeaderText = "Колонка";
                    uwgColumns.Visible = true;

                    // Only the columns whose LINK_TABLE matches the first table stay visible; the
                    // client handler ShowTableColumns handles later row activations.
                    string lnkTable = uwgTables.Rows[0].Cells.FromKey("LINK_TABLE").ToString();
                    foreach (UltraGridRow ugRow in uwgColumns.Rows)
                    {
                        ugRow.Hidden = !String.Equals(lnkTable, ugRow.Cells.FromKey("LINK_TABLE").ToString());
                    }

                    // A non-empty marker tells saveUploadedFile that the grids hold an analysis
                    // whose checkboxes can be read.
                    ViewState["cached"] = filename;

                    if (IsAutoAnalyze)
                    {
                        // After an automatic analysis the input and button are locked, so a second
                        // file cannot change the analysis in place.
                        UploadedFile.Disabled = true;
                        btnAnalyze.Enabled = false;
                    }
                }
            }
            else
            {
                lbInfo.Text = "Ошибка загрузки файла";
                uwgTables.Visible = false;
                uwgColumns.Visible = false;
                ViewState["cached"] = "";
            }
        }

        /// <summary>
        /// Expects both grids to carry the CHECKED, ORDERS, LINK_COL and LINK_TABLE columns that
        /// the procedure returns.
        /// </summary>
        private static void initUltraGrid(UltraWebGrid uwg)
        {
            // CHECKED becomes an editable checkbox; saveUploadedFile treats the value "0" as
            // excluded.
            uwg.Columns.FromKey("CHECKED").Type = ColumnType.CheckBox;
            uwg.Columns.FromKey("CHECKED").Width = new Unit(40);
            uwg.Columns.FromKey("CHECKED").CellStyle.HorizontalAlign = HorizontalAlign.Center;
            uwg.Columns.FromKey("CHECKED").HeaderText = " ";
            uwg.Columns.FromKey("CHECKED").AllowUpdate = AllowUpdate.Yes;

            uwg.Columns.FromKey("ORDERS").Width = new Unit(40);
            uwg.Columns.FromKey("ORDERS").CellStyle.HorizontalAlign = HorizontalAlign.Center;
            uwg.Columns.FromKey("ORDERS").HeaderText = "№";

            // The link keys are hidden but kept, because they drive the column filtering and the
            // exclusion lists.
            uwg.Columns.FromKey("LINK_COL").Hidden = true;
            uwg.Columns.FromKey("LINK_TABLE").Hidden = true;
        }

        /// <summary>
        /// Симуляция нажатия на кнопку сохранения в IE.
        /// </summary>
        protected void btnHihSave_Click(object sender, EventArgs e)
        {
            saveUploadedFile();
        }

        private bool saveUploadedFile()
        {
            if (UploadedFile != null)
            {
                HttpPostedFile theFile = UploadedFile.PostedFile;
                string cachedFile = ViewState["cached"] as string;
                // The cached encoding index is read and cleared at once, so it is used for one
                // redirect only; a missing value or index 0 adds no cp parameter.
                object oCodePage = WSCache.Get("ImportFileSelectedCodePageIndex");
                WSCache.Set(null, "ImportFileSelectedCodePageIndex");
                var prefCodePage = string.Empty;
                if (oCodePage != null)
                    switch ((int)oCodePage)
                    {
                        case 1:
                            prefCodePage = "&cp=866";
                            break;
                        case 2:
                            prefCodePage = "&cp=1251";
                            break;
                    }

                // With an analysis present, every unchecked table and column contributes its link
                // key. For example, unchecked tables 5 and 7 build "5,7," which is trimmed to
                // "5,7".
                if (!string.IsNullOrEmpty(cachedFile))
                {
                    string newExcludedTables = "";
                    string newExcludedColumns = "";
                    foreach (UltraGridRow table in uwgTables.Rows)
                    {
                        if (String.Equals(table.Cells.FromKey("CHECKED").Value.ToString(), "0"))
                        {
                            newExcludedTables += string.Format("{0},", table.Cells.FromKey("LINK_TABLE").Value);
                        }
                    }

                    foreach (UltraGridRow table in uwgColumns.Rows)
                    {
                        if (String.Equals(table.Cells.FromKey("CHECKED").Value.ToString(), "0"))
                        {
                            newExcludedColumns += string.Format("{0},", table.Cells.FromKey("LINK_COL").Value);
                        }
                    }

                    // Response.Redirect(string) ends the response, so the return true below is not
                    // reached when the redirect goes through.
                    Response.Redirect("ImportFile.aspx?exT=" + (exTotal.Checked ? "1" : "0") + "&et=" + newExcludedTables.TrimEnd(',') + "&ec=" + newExcludedColumns.TrimEnd(',') + prefCodePage);
                }
                else
                {
                    // Without an analysis the file is cached now and only the total flag is
                    // passed; no exclusions or encoding are sent.
                    if (string.IsNullOrEmpty(cacheFile(theFile)))
                    {
                        lbInfo.Text = "Не удалось загрузить файл";
                        return false;
                    }
                    Response.Redirect("ImportFile.aspx?exT=" + (exTotal.Checked ? "1" : "0"));
                }
            }
            else
            {
                lbInfo.Text = "Не удалось обработать файл";
                return false;
            }

            return true;
        }

        private string cacheFile(HttpPostedFile theFile)
        {
            // Splits on backslash or slash because the posted name may be a full client path.
            Regex regex = new Regex("\\\\|/");

            // get filename
            String[] filepathArray = regex.Split(theFile.FileName);
            string filename = filepathArray[filepathArray.GetUpperBound(0)];

            if (string.IsNullOrEmpty(filename))
            {
                lbInfo.Text = "Файл не найден";
                uwgTables.Visible = false;
                uwgColumns.Visible = false;
                return "";
            }

            // The subfolder is the name up to the first dot: "report.v2.txt" is saved as
            // SitePath\report\report.v2.txt.
            int dotIndex = filename.IndexOf(".", StringComparison.Ordinal);
            string folder = dotIndex >= 0 ? filename.Substring(0, dotIndex) : filename;

            if (!Directory.Exists(string.Format("{0}\\{1}", SitePath, folder)))
            {
                // A failure to create the folder is only logged; SaveAs below is still attempted.
                try { Directory.CreateDirectory(string.Format("{0}\\{1}", SitePath, folder)); }
                catch (Exception ex) { Logger.ERROR("doc_eod_load cacheFile error: " + ex.Message); }
            }

            string tempFilename = string.Format("{0}\\{1}\\{2}", SitePath, folder, filename);
            UploadedFile.PostedFile.SaveAs(tempFilename);
            // The full path and bare name are published in WSCache so other steps can find the
            // upload without the posted file.
            WSCache.Set(tempFilename, "ImportFileFullName");
            WSCache.Set(filepathArray[filepathArray.Length - 1], "ImportFileName");
            return tempFilename;
        }


        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // The designer hook runs before base.OnInit, so its wiring exists before the base
            // class raises Init.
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

        protected void uwgTables_Click(object sender, ClickEventArgs e)
        {

        }


        protected void ddlCodePage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 ("Не определено") means no encoding, so import stays blocked until a real
            // one is picked.
            if (ddlCodePage.SelectedIndex == 0)
            {
                DisableImport();
                return;
            }

            EnableImport();
        }

        private void DisableImport()
        {
            // Along with disabling save, clears the cached index so a stale encoding is not sent
            // with the redirect.
            btnSave.Enabled = false;
            lblCodePage.ForeColor = System.Drawing.Color.Red;
            lblCodePage.Text = "Выберите кодировку: ";
            WSCache.Set(null, "ImportFileSelectedCodePageIndex");
        }

        private void EnableImport()
        {
            btnSave.Enabled = true;
            lblCodePage.ForeColor = System.Drawing.Color.Black;
            lblCodePage.Text = "Кодировка: ";
            // Stores the dropdown index (1 or 2) that saveUploadedFile turns into the cp query
            // parameter.
            WSCache.Set(ddlCodePage.SelectedIndex, "ImportFileSelectedCodePageIndex");
        }
    }
}
