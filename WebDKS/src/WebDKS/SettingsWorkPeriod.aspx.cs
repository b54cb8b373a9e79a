/*
 * Edits a user's display settings and viewing period, plus the rows of RT_VIEW_WEB_BOSS on an
 * Organisations tab. The first request loads the settings from UserID and the period from
 * RN_GET_VIEW_PERIOD, and view state is kept in Session instead of the page. Clicking the
 * Organisations tab binds the grid, caches the table for paging and caches the list of shown field
 * names. BtnSaveClick then uses that list to copy added or changed grid rows into a temporary
 * table and runs RT_WEB_SAVE_DICT_PRINT. Without a prior tab click, saving stores only the
 * settings and the period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using Infragistics.WebUI.UltraWebGrid;
using Infragistics.WebUI.UltraWebTab;

namespace WebDKS
{
    public class SettingsWorkPeriod : Page
    {
        protected CheckBox CbxAutoWork;
        protected Label Label6;
        protected CheckBox cbxAllPeriods;
        protected Infragistics.WebUI.WebDataInput.WebNumericEdit wneYear;
        protected Button btnUp;
        protected System.Web.UI.WebControls.DropDownList ddlPrd;
        protected Button btnDown;
        protected Label Label5;
        protected Label Label1;
        protected TextBox docsInDocList;
        protected Label Label2;
        protected TextBox docsInDictionary;
        protected Label Label3;
        protected TextBox docsInEditReport;
        protected Label Label4;
        protected TextBox rowHeightInEditReport;
        protected CheckBox nstNumberingRow;
        protected Button btnSave;
        protected Button btnClose;
        protected Infragistics.WebUI.UltraWebGrid.UltraWebGrid uwg;
        protected Button btOrgSave;
        protected Button btOrgClose;
        protected Infragistics.WebUI.UltraWebTab.UltraWebTab UltraWebTab1;
        protected HtmlForm Form1;

        /// <summary>
        /// Returns the handler of the current request as a Page, or null when that handler is not a
        /// Page.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                return HttpContext.Current.Handler as Page;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // The close buttons close the window on the client and return false so no postback
            // happens; each number box calls TestValueDiP with its own index, 0 to 3, on change.
            btnClose.Attributes["onclick"] = "window.close(); return false";
            btOrgClose.Attributes["onclick"] = "window.close(); return false";
            docsInDocList.Attributes["onchange"] = "return TestValueDiP(0)";
            docsInDictionary.Attributes["onchange"] = "return TestValueDiP(1)";
            docsInEditReport.Attributes["onchange"] = "return TestValueDiP(2)";
            rowHeightInEditReport.Attributes["onchange"] = "return TestValueDiP(3)";

            // Values are loaded only on the first request, so user edits that are posted back are
            // not overwritten before the click handlers read them.
            if (!IsPostBack)
            {
                loadSettingsData();
            }
        }

        private void loadSettingsData()
        {
            docsInDocList.Text = UserID.DocsInDocList().ToString();
            docsInDictionary.Text = UserID.DocsInDictionary().ToString();
            docsInEditReport.Text = UserID.DocsInEditReport().ToString();
            rowHeightInEditReport.Text = UserID.RowHeightInEditReport().ToString();
            nstNumberingRow.Checked = UserID.NumberingRows;
            // Fallback values used when the period query fails.
            int year = 2007;
            int month = 1;
            bool allmonth = true;
            try
            {
                // Runs RN_GET_VIEW_PERIOD with three output parameters and selects them back as
                // one row, read below as year, period and all-periods flag in columns 0, 1 and 2.
                DataSetInfo info = SQLCommon.ExecuteDataSetByDataReader("declare @iYear int, @iPeriod int, @bAllPeriod bit " +
                                                                            "exec RN_GET_VIEW_PERIOD " +
                                                                                "@iYear output " +
                                                                                ", @iPeriod output " +
                                                                                ", @bAllPeriod  output " +
                                                                            "select @iYear, @iPeriod, @bAllPeriod ");
                if (info == null)
                    throw new Exception("Сервер не вернул данные.");
                if (info.Data == null)
                    throw new Exception("Сервер не вернул данные.");
                if (info.Data.Tables.Count == 0)
                    throw new Exception("Сервер не вернул данные.");
                if (info.Data.Tables[0].Rows.Count == 0)
                    throw new Exception("Сервер не вернул данные.");

                year = Convert.ToInt32(info.Data.Tables[0].Rows[0][0].ToString().Trim());
                month = Convert.ToInt32(info.Data.Tables[0].Rows[0][1].ToString().Trim());
                allmonth = Convert.ToBoolean(info.Data.Tables[0].Rows[0][2].ToString().Trim());

                wneYear.Value = year;
                // The period number is used directly as the dropdown index, and BtnSaveClick
                // writes SelectedIndex back as @iPeriod, so the items must be ordered to match
                // period numbers.
                ddlPrd.SelectedIndex = month;
                cbxAllPeriods.Checked = allmonth;
            }
            catch (Exception)
            {
                // Any failure lands here, a failed conversion included; locals assigned before the
                // failure keep their new value, so a year that was read followed by a bad period
                // shows that year with period 1.
                wneYear.Value = year;
                ddlPrd.SelectedIndex = month;
                cbxAllPeriods.Checked = allmonth;
            }
        }

        /// <summary>
        /// View state is read from and written to the session key SettingsWorkPeriodState instead
        /// of a hidden field; Session.Add replaces the previous value on each save.
        /// </summary>
        protected override object LoadPageStateFromPersistenceMedium()
        {
            object obj = Session["SettingsWorkPeriodState"];
            return obj;
        }

        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            Session.Add("SettingsWorkPeriodState", viewState);
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();

            base.OnInit(e);
        }

        private void InitializeComponent()
        {
        }

        protected void BtnSaveClick(object sender, EventArgs e)
        {
            UserID.SaveSettingsDocsInPage(docsInDocList.Text.Trim(), docsInDictionary.Text.Trim(), docsInEditReport.Text.Trim(), rowHeightInEditReport.Text.Trim(), nstNumberingRow.Checked ? "1" : "0");

            // All three values are integers, with the flag as 1 or 0, and are formatted straight
            // into the procedure call.
            string query = string.Format("RN_SET_VIEW_PERIOD @iYear={0},@iPeriod={1},@bAllPeriod={2}",
                Convert.ToInt32(wneYear.Value), //0
                ddlPrd.SelectedIndex, //1
                cbxAllPeriods.Checked ? 1 : 0);//2
            SQLCommon.ExecuteNonQuery(query);

            // One connection serves the whole sequence because #RT_VIEW_WEB_BOSS is a SQL Server
            // local temporary table, visible only to the session that created it, both to the
            // inserts and to RT_WEB_SAVE_DICT_PRINT.
            using (SqlConnection connection = SQLCommon.NewSqlConnection())
            {
                // The field list exists only after the Organisations tab was opened; without it
                // the grid rows are not saved.
                List<string> visibleFieldNames = WSCache.Get("RT_VIEW_WEB_BOSS") as List<string>;
                if (visibleFieldNames != null)
                {
                    SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#RT_VIEW_WEB_BOSS'");
                    string createStatement = "create table #RT_VIEW_WEB_BOSS(link int,";
                    // Each shown field becomes a varchar(254) column after link; for fields A and
                    // B the statement is "create table #RT_VIEW_WEB_BOSS(link int,A varchar(254),B
                    // varchar(254))" once the trailing comma is trimmed.
                    createStatement = visibleFieldNames.Aggregate(createStatement, (current, visibleField) => current + visibleField + " varchar(254),");
                    SQLCommon.ExecuteNonQuery(connection, createStatement.TrimEnd(',') + ")");

                    foreach (UltraGridRow row in uwg.Rows)
                    {
                        // Only rows the grid marks as added or modified are copied; unchanged rows
                        // are left out.
                        if (row.DataChanged == DataChanged.Added || row.DataChanged == DataChanged.Modified)
                        {
                            string columnNames = "link, ";
                            // Every value, link included, is written as a quoted literal with
                            // single quotes doubled, so a'b is inserted as 'a''b'.
                            string columnsValues = string.Format("'{0}',", GetCellValue(row, "link").Replace("'", "''"));
                            foreach (string visibleField in visibleFieldNames)
                            {
                                columnNames += visibleField + ",";
                                columnsValues += string.Format("'{0}',", GetCellValue(row, visibleField).Replace("'", "''"));
                            }

                            SQLCommon.ExecuteNonQuery(connection,
                                                      string.Format("insert into #RT_VIEW_WEB_BOSS({0}) values({1})",
                                                                    columnNames.TrimEnd(','),
                                                                    columnsValues.TrimEnd(',')));

                        }
                    }

                    // A failure of the save procedure is logged and swallowed, so the temporary
                    // table is still dropped afterwards.
                    try
                    {
                        SQLCommon.ExecuteNonQuery(connection, "exec dbo.RT_WEB_SAVE_DICT_PRINT");
                    }
                    catch (Exception)
                    {
                        Logger.ERROR("Ошибка сохранения должностных лиц");
                    }

                    SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#RT_VIEW_WEB_BOSS'");
                }
            }
            // Registers an empty client-side array named closeWindow in the response page.
            ClientScript.RegisterArrayDeclaration("closeWindow", "");
        }

        protected void UltraWebTab1TabClick(object sender, WebTabEvent e)
        {
            // Only the Organisations tab loads data; other tabs do nothing here.
            if (e.Tab.Key == "Organisations")
            {
                try
                {
                    var data = SQLCommon.ExecuteDataSet("SELECT * from RT_VIEW_WEB_BOSS").Tables[0];
                    // The full table is cached under VIEW_WEB_BOSS so UwgPageIndexChanged can
                    // rebind it without another query.
                    WSCache.Set(data, "VIEW_WEB_BOSS");
                    uwg.DataSource = data;
                    uwg.DataBind();
                    uwg.DisplayLayout.HeaderStyleDefault.Wrap = true;
                    uwg.DisplayLayout.HeaderStyleDefault.Height = 58;
                    uwg.DisplayLayout.UseFixedHeaders = true;
                    
                    uwg.Columns.FromKey("link").Hidden = true;

                    // Column metadata is filtered to fields whose VISIBLE mask has the 2 or the 32
                    // bit set.
                    var table =
                        SQLCommon.ExecuteDataTable("WEB_GET_DOC_FIELD_COLUMNS @obj_code = 'RT_VIEW_WEB_BOSS', @prop_list = 'FIELD_DATA,TITLE,EDITABLE,VISIBLE', @cClass = '', @cWhere = 'VISIBLE & 2 > 0 OR VISIBLE & 32 > 0'");

                    var visibleFieldNames = new List<string>();
                    foreach (DataRow row in table.Rows)
                    {
                        var fieldData = row["FIELD_DATA"].ToString();
                        // Metadata fields absent from the loaded table are ignored, so the cached
                        // field list holds only columns the grid has.
                        if (data.Columns.Contains(fieldData))
                        {
                            visibleFieldNames.Add(fieldData);

                            uwg.Columns.FromKey(fieldData).HeaderText = row["TITLE"].ToString();

                            // object.Equals needs the cell to hold the string "1"; any other
                            // value, including a numeric 1, makes the column read-only at width
                            // 160 instead of editable at width 120.
                            if (Equals(row["EDITABLE"], "1"))
                            {
                                uwg.Columns.FromKey(fieldData).AllowUpdate = AllowUpdate.Yes;
                                uwg.Columns.FromKey(fieldData).Width = 120;
                            }
                            else
                            {
                                uwg.Columns.FromKey(fieldData).AllowUpdate = AllowUpdate.No;
                                uwg.Columns.FromKey(fieldData).Width = 160;
                            }
                        }
                    }
                    // This list drives the temporary table layout in BtnSaveClick.
                    WSCache.Set(visibleFieldNames, "RT_VIEW_WEB_BOSS");
                }
                catch (Exception)
                {
                    // Any failure, including a missing link column, is only logged, and the grid
                    // keeps whatever was set before the failure.
                    Logger.ERROR("Отсутствует информация о доступных организациях");
                }
            }
        }

        private static string GetCellValue(UltraGridRow row, string key)
        {
            // A cell whose text form is "Cell" is treated as empty, so that value is inserted as
            // an empty string.
            string result = row.Cells.FromKey(key).ToString();
            return string.Equals(result, "Cell") ? string.Empty : result;
        }

        protected void BtnUpClick(object sender, EventArgs e)
        {
            // Moves to the previous item and stops at the first; BtnDownClick moves forward and
            // stops at the last.
            if (ddlPrd.SelectedIndex > 0)
                ddlPrd.SelectedIndex -= 1;
        }

        protected void BtnDownClick(object sender, EventArgs e)
        {
            if (ddlPrd.SelectedIndex < ddlPrd.Items.Count - 1)
                ddlPrd.SelectedIndex += 1;
        }

        protected void UwgUpdateRow(object sender, RowEventArgs e)
        {
            // Any grid row update enables the organisation save button.
            btOrgSave.Enabled = true;
        }
        protected void UwgPageIndexChanged(object sender, PageEventArgs e)
        {
            // Reads the table cached by the Organisations tab load instead of querying again.
            uwg.DisplayLayout.Pager.CurrentPageIndex = e.NewPageIndex;
            var key = WSCache.Get("VIEW_WEB_BOSS") as DataTable;
            uwg.DataSource = key;
            uwg.DataBind();
        }

        protected void UwgInitializeLayout(object sender, LayoutEventArgs e)
        {
            // Paging shows 15 rows per page, with previous and next captions.
            e.Layout.Pager.AllowPaging = true;
            e.Layout.Pager.StyleMode = PagerStyleMode.Normal;
            e.Layout.Pager.PrevText = "Предыдущая страница";
            e.Layout.Pager.NextText = "Следующая страница";
            e.Layout.Pager.PageSize = 15;
        }
    }
}
