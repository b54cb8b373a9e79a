/*
 * Loads, runs and saves a user-defined analytics selection stored in report_analitics and its
 * child tables. For a saved link, the constructor reads the header row, the filter grid, the
 * chosen form/table/column links and the advanced setting. For link "0", it builds a default
 * selection from the user's current viewing period instead. Print and Save each rebuild the same
 * session temp tables on one SqlConnection, from the link string, the attribute string, the filter
 * grid and the advanced setting, and then call a report or save procedure on that connection. Both
 * take the filter grid, advanced setting and link from the instance cached under
 * "DynamicSelection", not from the instance they are called on.
 */
using System;
using System.Web;
using System.Data;
using System.Collections;
using System.Globalization;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Collections.Generic;





namespace WebDKS
{
    /// <summary>
    /// Marked serializable, so every field, including the Filters DataTable and all six ArrayLists,
    /// must hold serializable values for the object to serialize.
    /// </summary>
    [Serializable]
    public class DynSelection
    {
        /// <summary>
        /// Holds the selection's link (row key), not its name; "0" means a new, unsaved selection.
        /// Save replaces it on the cached instance with the link returned by the save procedure.
        /// </summary>
        private String m_link; // назавание описания сводного отчёта
        public String name; // назавание описания сводного отчёта
        public String comments; // комментарии
        public String period_type; // тип периода: 1 - весь год, 2 - поквартально, 4 - помесячно, 8 - между датами
        public String start_period_number; // номер периода начала сбора отчёта
        public String start_period_date; // дата начала сбора отчёта
        public String end_period_number; // номер периода конца сбора отчёта
        public String end_period_date; // дата конца сбора отчёта
        public String status; // 2 введены, 4 выверены, 8 сверены, 16 утверждены, 32 корректируются, 64 корректируются сложно, 128 ожидает выверки
        // 1 ввод продолжается, 255 = все статусы
        public String start_period_type; // тип периода: 1 - весь год, 2 - поквартально, 4 - помесячно, 8 - между датами
        public String end_period_type;// тип периода: 1 - весь год, 2 - поквартально, 4 - помесячно, 8 - между датами
        public String owner_login; // login владельца описания сводного отчёта
        /// <summary>
        /// Holds the advanced setting as "str_val|int_val", with "0|-1" as the default. Print and
        /// Save split it on '|' and read index 1, so a value with no '|' makes them throw
        /// IndexOutOfRangeException.
        /// </summary>
        public String AdvancedSettings;
        /// <summary>
        /// Save checks this pending command for "dyn_sel_copy" and clears it after use, so it
        /// affects only one save.
        /// </summary>
        public String Cmd;
        /// <summary>
        /// Both constructor branches set this to false; nothing in this class reads it.
        /// </summary>
        public bool NeedToUpdate;
        /// <summary>
        /// forms, tables and columns hold distinct link ids as strings. ArrayList.Contains compares
        /// with Equals, so "10" is matched by value and added once.
        /// </summary>
        public ArrayList forms;
        public ArrayList tables;
        public ArrayList columns;
        /// <summary>
        /// These are working copies. Save assigns these very list objects to forms, tables and
        /// columns, so after a save each pair of fields refers to the same list.
        /// </summary>
        public ArrayList tempforms;
        public ArrayList temptables;
        public ArrayList tempcolumns;
        /// <summary>
        /// Each filter grid row carries code_ap, type_ap, value, period_type, period_number and
        /// period_date. Rows with code_ap "PERIOD" hold period choices: Print writes them to a
        /// separate table, while Save writes every row into one table.
        /// </summary>
        public DataTable Filters;

        /// <summary>
        /// A saved selection (any link other than "0") throws if its header row or its settings row
        /// is missing. Only the exact string "0" takes the default branch; "00" goes down the saved
        /// path even though SqlInt turns it into 0.
        /// </summary>
        public DynSelection(String link)
        {
            m_link = link;
            forms = new ArrayList();
            tables = new ArrayList();
            columns = new ArrayList();
            tempforms = new ArrayList();
            temptables = new ArrayList();
            tempcolumns = new ArrayList();

            // The filter grid is loaded first and for every link, including "0", so Print and Save
            // always find a Filters table. Tables[0] requires the procedure to return at least one
            // result set.
            Filters = SQLCommon.ExecuteDataSet(String.Format("exec RT_ANALITICS_INIT_FILTER_GRID {0}", SqlInt(link))).Tables[0];

            String cmd = String.Format("select * from report_analitics where link={0}", SqlInt(link));
            using (DataSet ds = SQLCommon.ExecuteDataSet(cmd))
            {
                if (link != "0")
                {
                    if(ds==null)
                        throw new Exception("Сервер не вернул данные выборки.");
                    if (ds.Tables.Count == 0)
                        throw new Exception("Сервер не вернул данные выборки.");
                    if (ds.Tables[0].Rows.Count == 0)
                        throw new Exception("Сервер не вернул данные выборки.");

                    // Only the first row of the header query is read.
                    DataRow rownew = ds.Tables[0].Rows[0];
                    name = rownew["name"].ToString();
                    comments = rownew["comments"].ToString();
                    period_type = rownew["period_type"].ToString();
                    start_period_number = rownew["start_period_number"].ToString();
                    start_period_date = rownew["start_period_date"].ToString();
                    end_period_number = rownew["end_period_number"].ToString();
                    end_period_date = rownew["end_period_date"].ToString();
                    /*Старые типы запросов без выбора периодов, а для выбранных периодов, период-начала и период-конца не будет совпадать*/
                    if (period_type == "8")
                    {
                        // Period type 8 (between dates) stores separate start and end types. For
                        // every other type both ends copy period_type, so callers can always read
                        // start_period_type and end_period_type.
                        start_period_type = rownew["start_period_type"].ToString();
                        end_period_type = rownew["end_period_type"].ToString();
                    }
                    else
                    {
                        start_period_type = period_type;
                        end_period_type = period_type;
                    }
                    owner_login = rownew["owner_login"].ToString();
                    status = rownew["status"].ToString();

                    NeedToUpdate = false;
                    // m_link is already set above, so PrepareLinks fills forms, tables and columns
                    // for this link. The default branch never calls it, which leaves those lists
                    // empty there.
                    PrepareLinks();
                }
                else
                {
                    // для пустого запроса, это для того, чтобы запомнить период выбранный пользователем
                    name = String.Empty;
                    comments = String.Empty;

                    // The procedure returns year, period and all-period flag through output
                    // variables. The trailing select turns them into a single row, so column 1
                    // holds the period number.
                    const string comm = @"declare @iYear int, @iPeriod int, @bAllPeriod bit exec RN_GET_VIEW_PERIOD @iYear output , @iPeriod output , @bAllPeriod  output select @iYear, @iPeriod, @bAllPeriod ";
                    DataSetInfo sql_date = SQLCommon.ExecuteDataSetByDataReader(comm);
                    if (sql_date == null)
                        throw new Exception("Сервер не вернул данные.");
                    if (sql_date.Data == null)
                        throw new Exception("Сервер не вернул данные.");
                    if (sql_date.Data.Tables.Count == 0)
                        throw new Exception("Сервер не вернул данные.");
                    if (sql_date.Data.Tables[0].Rows.Count == 0)
                        throw new Exception("Сервер не вернул данные.");

                    // The period number is decoded as follows: 0 is the whole year (type "1",
                    // number stays "1"); 1 to 4 is a quarter (type "2"); anything above 4 is a
                    // month counted from 5 (type "4"). For example, 7 gives type "4" and 7 - 4 =
                    // 3, which is month 3. The value must parse as Int32, or Convert throws.
                    int period_number = Convert.ToInt32(sql_date.Data.Tables[0].Rows[0][1].ToString().Trim());
                    String pStr = "1";
                    if (period_number == 0)
                    {                        
                        period_type = "1";//за весь год
                    }
                    else if (period_number >= 1 && period_number <= 4)
                    {                        
                        period_type = "2";
                        pStr = period_number.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        period_type = "4";
                        int cur = period_number - 4;
                        pStr = cur.ToString(CultureInfo.InvariantCulture);
                    }
                    start_period_number = pStr;
                    end_period_number = pStr;

                    // Reads BEGINDATE for the current SQL login (suser_SID) and the current task.
                    // Rows[0] requires at least one matching row.
                    sql_date = SQLCommon.ExecuteDataSetByDataReader("select * from dbo.user_date where Sid=suser_SID() and link_task = (select link from s_objects where code =(select code_task from user_task_info))");
                    DateTime curdate = Convert.ToDateTime(sql_date.Data.Tables[0].Rows[0]["BEGINDATE"]);
                    // Both ends get the same moment, written day.month.year first. This is the
                    // order GetSelectionNodes converts with SQL Server style 104.
                    start_period_date = end_period_date = curdate.ToString("dd.MM.yyyy HH:mm:ss");
                    start_period_type = period_type;
                    end_period_type = period_type;
                    owner_login = UserID.Current.Name;
                    // 255 covers every status listed on the status field.
                    status = "255";
                    AdvancedSettings = "0|-1"; // сначала показывает
                    NeedToUpdate = false;
                    // Returning here means a new selection never reads report_analitics_nastr and
                    // keeps the default advanced setting.
                    return;
                }
            }

            // дополнительные настройки
            String cmd2 = String.Format("select * from report_analitics_nastr where link_up={0}", SqlInt(link));
            using (DataSet ds = SQLCommon.ExecuteDataSet(cmd2))
            {
                if (ds == null)
                    throw new Exception("Сервер не вернул данные выборки.");
                if (ds.Tables.Count == 0)
                    throw new Exception("Сервер не вернул данные выборки.");
                if (ds.Tables[0].Rows.Count == 0)
                    throw new Exception("Сервер не вернул данные выборки.");
                DataRow rownew = ds.Tables[0].Rows[0];
                // Only a first row coded SIMPLE_NASTR supplies the setting. For example, str_val
                // "1" with int_val 5 gives "1|5". Any other code keeps "0|-1".
                if ((string) rownew["code"] == "SIMPLE_NASTR")
                {
                    AdvancedSettings = rownew["str_val"] + "|" + rownew["int_val"];
                }
                else
                    AdvancedSettings = "0|-1"; // сначала показывает
            }
        }

        /// <summary>
        /// Passes the link as both the self link and the parent link, with svod fixed at 0. Both
        /// date strings go through CONVERT style 104, and any period field that does not parse as
        /// an integer is sent as null via SqlInt.
        /// </summary>
        public DataSet GetSelectionNodes(String link)
        {
            String cmd = string.Format(@"declare @BeginDate DATETIME declare @EndDate DATETIME set @BeginDate = CONVERT(DATETIME,'{3}', 104) set @EndDate = CONVERT(DATETIME,'{5}', 104) EXEC RT_ANALITICS_TREE @varKSnLINK_SELF={0},@varKSnPLink={1},@varKSnPERIODIC={2},@varKSnPeriodBegindate=@BeginDate,@varKSnBPeriodNumeric={4},@varKSnPeriodEnddate=@EndDate,@varKSnEPeriodNumeric={6},@varKSnSvod={7},@varKSnStatus={8}",
                                               SqlInt(link), SqlInt(link), SqlInt(period_type), SqlText(start_period_date), SqlInt(start_period_number), SqlText(end_period_date), SqlInt(end_period_number), 0, SqlInt(status));
            return SQLCommon.ExecuteDataSet(cmd);
        }

        public void PrepareLinks()
        {
            // Reads the rows of report_analitics_forms for m_link; each row may carry one form,
            // one table and one column id.
            String cmd = String.Format("select * from report_analitics_forms where link_up={0}", SqlInt(m_link));
            using (DataSet ds = SQLCommon.ExecuteDataSet(cmd))
            {
                // A missing DataSet or table leaves the lists unchanged. The lists are appended
                // to, never cleared, so a repeated call adds only ids not yet present.
                if (ds == null) return;
                if (ds.Tables.Count == 0) return;
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Each of the three ids is added independently, so one row can add a new
                    // column under a form that is already listed.
                    if (row["link_f"] != null && !forms.Contains(row["link_f"].ToString()))
                        forms.Add(row["link_f"].ToString());
                    if (row["link_t"] != null && !tables.Contains(row["link_t"].ToString()))
                        tables.Add(row["link_t"].ToString());
                    if (row["link_c"] != null && !columns.Contains(row["link_c"].ToString()))
                        columns.Add(row["link_c"].ToString());
                }
            }
        }

        public void UpdateLinks(String links)
        {
            // An empty string does nothing; a null value fails the comparison and then throws at
            // Split.
            if (links == "") return;

            // Expects "form,table,column|...". For example, "10,20,30|10,21,31" adds form 10 once,
            // tables 20 and 21, and columns 30 and 31. Each element needs at least three comma
            // parts, otherwise index 2 throws IndexOutOfRangeException; any extra parts are
            // ignored.
            String[] els = links.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String el in els)
            {
                String form = el.Split(new char[] { ',' })[0];
                String xtable = el.Split(new char[] { ',' })[1];
                String column = el.Split(new char[] { ',' })[2];
                if (!forms.Contains(form)) forms.Add(form);
                if (!tables.Contains(xtable)) tables.Add(xtable);
                if (!columns.Contains(column)) columns.Add(column);
            }
        }
        
        /// <summary>
        /// Returns two DataSets: first the RT_REPORT_ANALITICS result, then the
        /// RT_ANALITICS_GET_INFO_BY_LINK result for the cached link. The report call uses
        /// period_type, the start and end numbers and dates, and status from the arguments.
        /// </summary>
        public List<DataSet> Print(String name,
                                  String comment,
                                  int period_type,
                                  int start_period_number,
                                  string start_period_date,
                                  int end_period_number,
                                  string end_period_date,
                                  int start_period_type,
                                  int end_period_type,
                                  int status,
                                  String links,
                                  String apstring)
        {
            // Filters, AdvancedSettings and m_link are read from this cached instance. If the
            // cache holds no DynSelection under that key, st is null and its first use throws
            // NullReferenceException.
            DynSelection st = WSCache.Get("DynamicSelection") as DynSelection;

            // Every temp table and procedure call shares this single connection, because #tables
            // exist only within the session that created them.
            using (SqlConnection connection = SQLCommon.NewSqlConnection())
            {

                // запись выбранных ссылок во временную таблицу
                SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_links'");
                // Each temp table is dropped through DropTempTable before it is created, so a
                // table left over from an earlier call on a reused session does not collide with
                // the new one.
                SQLCommon.ExecuteNonQuery(connection, "create table #analitics_links (link_f int, link_t int, link_c int, col_type tinyint)");
                // Splitting keeps empty entries. Only elements with exactly four comma parts
                // (form, table, column, column type) are inserted; others are skipped silently.
                // For example, "1,2,3,0|1,2,3" inserts one row.
                String[] linkArr = links.Split(new char[] { '|' });
                foreach (var linkItem in linkArr)
                {
                    String[] subLinkArr = linkItem.Split(new char[] { ',' });
                    if (subLinkArr.Length == 4)
                    {
                        String cmd = String.Format("insert into #analitics_links (link_f, link_t, link_c, col_type) values ({0},{1},{2},{3})",
                                                   SqlInt(subLinkArr[0]), SqlInt(subLinkArr[1]), SqlInt(subLinkArr[2]), SqlInt(subLinkArr[3]));
                        SQLCommon.ExecuteNonQuery(connection, cmd);
                    }
                }

                // запись выбранных АП во временную таблицу
                SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_ap'");
                SQLCommon.ExecuteNonQuery(connection, "create table #analitics_ap(nn int identity(1,1), code varchar(50), type tinyint, row_col tinyint, orders tinyint, itog tinyint, formula tinyint, visibility tinyint)");
                // The elements are '@'-separated. The text before the first ':' must be a comma
                // list of seven values for code through visibility, for example
                // "'SUM',1,0,1,0,0,1:x", which inserts code SUM and the six numbers. Anything
                // after ':' is not used here.
                var s = apstring.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String str in s)
                {
                    var subs = str.Split(new char[] { ':' })[0];
                    String cmd = String.Format("insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility) values ({0})", SqlValueList(subs));
                    SQLCommon.ExecuteNonQuery(connection, cmd);
                }


                // запись выбранны периодов и прочих значений с окна фильтра внизу
                SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_filters'");
                SQLCommon.ExecuteNonQuery(connection, "create table #analitics_filters(code varchar(50), [type] tinyint, [value] varchar(254))");
                // Two passes over the same grid split it: non-PERIOD rows go to
                // #analitics_filters, and PERIOD rows go to #analitics_periods.
                foreach (DataRow row in st.Filters.Rows)
                    if ((string)row["code_ap"] != "PERIOD")
                    {
                        String cmd = String.Format("insert into #analitics_filters(code, [type], [value]) values('{0}',{1},'{2}')"
                                                  , SqlText(row["code_ap"]), SqlInt(row["type_ap"]), SqlText(row["value"]));
                        SQLCommon.ExecuteNonQuery(connection, cmd);
                    }

                SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_periods' ");
                SQLCommon.ExecuteNonQuery(connection, "create table #analitics_periods(period_type tinyint, period_number tinyint, period_date varchar(254))");
                
                foreach (DataRow row in st.Filters.Rows)
                    if ((string)row["code_ap"] == "PERIOD")
                    {
                        String cmd = String.Format("insert into #analitics_periods(period_type, period_number, period_date) values({0},{1},'{2}')"
                                                  , SqlInt(row["period_type"]), SqlInt(row["period_number"]), SqlText(row["period_date"]));
                        SQLCommon.ExecuteNonQuery(connection, cmd);
                    }

                // выбранные доп. настройки запросом по нажатию на кнопку RUN, что видел до этого момента, RUN, Предварительный просмотр 
                SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#selectedNAS'");
                SQLCommon.ExecuteNonQuery(connection, "create table #selectedNAS(str_val varchar(250), int_val int)");

                // The default "0|-1" gives str_val '0' and int_val -1.
                var chk1 = st.AdvancedSettings.Split(new char[] { '|' })[0];
                var chk2 = st.AdvancedSettings.Split(new char[] { '|' })[1];
                SQLCommon.ExecuteNonQuery(connection, String.Format("insert into #selectedNAS(str_val, int_val) values('{0}',{1})", SqlText(chk1), SqlInt(chk2)));
                // The integer arguments are formatted directly, while the dates are quoted after
                // SqlText doubles any quote in them. The last four arguments are always null, 0,
                // null, 1.
                String cmd2 = String.Format("exec dbo.RT_REPORT_ANALITICS {0},'{1}',{2},'{3}',{4},{5},null,0,null,1"
                                              , period_type, SqlText(start_period_date), start_period_number, SqlText(end_period_date), end_period_number, status);
                DataSet ds2 = SQLCommon.ExecuteDataSet(connection, cmd2);

                // Info is fetched for the cached instance's link, not for this instance's link.
                String cmd3 = String.Format("exec dbo.RT_ANALITICS_GET_INFO_BY_LINK {0}", SqlInt(st.m_link));
                DataSet ds3 = SQLCommon.ExecuteDataSet(connection, cmd3);

                // Callers depend on this order: the report first, the info second.
                return new List<DataSet>(){ds2,ds3};
            }
        }

        /// <summary>
        /// Returns "OK" after the procedure supplies a new link, or "ERR" when links is empty or no
        /// link comes back. It then updates the cached link and the link lists.
        /// </summary>
        public String Save(String name,
                            String comment,
                            int period_type,
                            int start_period_number,
                            string start_period_date,
                            int end_period_number,
                            string end_period_date,
                            int start_period_type,
                            int end_period_type,
                            int status,
                            String links,
                            String apstring)
        {
            // An empty links string ends the call before any cache read or database work.
            if (links == "") return "ERR";
            DynSelection st = WSCache.Get("DynamicSelection") as DynSelection;


          using (SqlConnection connection = SQLCommon.NewSqlConnection())
          {


              // запись выбранных ссылок во временную таблицу
              SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_links'");
              SQLCommon.ExecuteNonQuery(connection, "create table #analitics_links (link_f int, link_t int, link_c int, col_type tinyint)");
              String[] linkArr = links.Split(new char[] { '|' });
              foreach (var linkItem in linkArr)
              {
                  String[] subLinkArr = linkItem.Split(new char[] { ',' });
                  if (subLinkArr.Length == 4)
                  {
                      String cmd = String.Format("insert into #analitics_links (link_f, link_t, link_c, col_type) values ({0},{1},{2},{3})",
                                                 SqlInt(subLinkArr[0]), SqlInt(subLinkArr[1]), SqlInt(subLinkArr[2]), SqlInt(subLinkArr[3]));
                      SQLCommon.ExecuteNonQuery(connection, cmd);
                  }
              }

              // запись выбранных АП во временную таблицу
              SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_ap'");
              // Unlike Print, this table has a condition column, which is filled from the text
              // after ':' in each attribute element.
              SQLCommon.ExecuteNonQuery(connection, "create table #analitics_ap(nn int identity(1,1), code varchar(50), type tinyint, row_col tinyint, orders tinyint, itog tinyint, formula tinyint, visibility tinyint, condition varchar(8000))");
              var s = apstring.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
              foreach (String str in s)
              {
                  var subs = str.Split(new char[] { ':' })[0];
                  // Every element here must contain ':', otherwise index 1 throws
                  // IndexOutOfRangeException. Only the second ':'-separated part is stored as the
                  // condition.
                  var sube = str.Split(new char[] { ':' })[1];
                  String cmd = String.Format("insert into #analitics_ap(code, type, row_col, orders, itog, formula, visibility, condition) values ({0},'{1}')", SqlValueList(subs), SqlText(sube));
                  SQLCommon.ExecuteNonQuery(connection, cmd);
              }


              // запись выбранны периодов и прочих значений с окна фильтра внизу
              SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#analitics_filters'");
              // Filters and periods share one table here, and every grid row is written with all
              // six columns, PERIOD rows included.
              SQLCommon.ExecuteNonQuery(connection, "create table #analitics_filters(code varchar(50), [type] tinyint, [value] varchar(1000), period_type tinyint, period_number tinyint, period_date varchar(254))");
              foreach (DataRow row in st.Filters.Rows)
              {
                  String cmd = String.Format("insert into #analitics_filters(code, [type], [value], period_type, period_number, period_date) values('{0}',{1},'{2}',{3},{4},'{5}')"
                                            , SqlText(row["code_ap"]), SqlInt(row["type_ap"]), SqlText(row["value"]), SqlInt(row["period_type"]), SqlInt(row["period_number"]), SqlText(row["period_date"]));
                  SQLCommon.ExecuteNonQuery(connection, cmd);
              }

              // выбранные доп. настройки запросом по нажатию на кнопку RUN, что видел до этого момента, RUN, Предварительный просмотр 
              SQLCommon.ExecuteNonQuery(connection, "exec DropTempTable '#selectedNAS'");
              SQLCommon.ExecuteNonQuery(connection, "create table #selectedNAS(str_val varchar(250), int_val int)");

              var chk1 = st.AdvancedSettings.Split(new char[] { '|' })[0];
              var chk2 = st.AdvancedSettings.Split(new char[] { '|' })[1];
              SQLCommon.ExecuteNonQuery(connection, String.Format("insert into #selectedNAS(str_val, int_val) values('{0}',{1})", SqlText(chk1), SqlInt(chk2)));


              // This call uses typed SqlParameters rather than spliced text, so its values need no
              // SqlInt or SqlText treatment.
              SqlCommand cmd2 = new SqlCommand("dbo.RT_SAVE_REPORT_ANALITICS", connection);
              cmd2.CommandType = CommandType.StoredProcedure;
              cmd2.CommandTimeout = UserID.CmdTimeout;
              cmd2.Parameters.Add(new SqlParameter("@new_link", SqlDbType.Int));
              // @new_link is an output parameter; after ExecuteNonQuery it holds the link the
              // procedure reports.
              cmd2.Parameters["@new_link"].Direction = ParameterDirection.Output; cmd2.Parameters["@new_link"].Value = 1;
              cmd2.Parameters.Add(new SqlParameter("@link_sel", SqlDbType.Int));
              cmd2.Parameters["@link_sel"].Direction = ParameterDirection.Input;
              // After the copy command, @link_sel is 0 instead of the current link. Clearing Cmd
              // makes this apply only to this one save.
              if (String.Equals(st.Cmd, "dyn_sel_copy"))
              {
                  cmd2.Parameters["@link_sel"].Value = 0;
                  st.Cmd = "";
              }
              else
              {
                  // This uses the instance's own m_link, not the cached one. int.Parse throws
                  // FormatException on a non-numeric link.
                  cmd2.Parameters["@link_sel"].Value = int.Parse(m_link);
              }

              cmd2.Parameters.Add(new SqlParameter("@selname", SqlDbType.VarChar, 254));
              cmd2.Parameters["@selname"].Direction = ParameterDirection.Input; cmd2.Parameters["@selname"].Value = name;
              // The period type, numbers and types go to TinyInt parameters, which hold 0 to 255.
              cmd2.Parameters.Add(new SqlParameter("@pType", SqlDbType.TinyInt));
              cmd2.Parameters["@pType"].Direction = ParameterDirection.Input;   cmd2.Parameters["@pType"].Value = period_type;
              cmd2.Parameters.Add(new SqlParameter("@p_s_date", SqlDbType.VarChar, 254));
              cmd2.Parameters["@p_s_date"].Direction = ParameterDirection.Input;cmd2.Parameters["@p_s_date"].Value = start_period_date;
              cmd2.Parameters.Add(new SqlParameter("@p_s_num", SqlDbType.TinyInt));
              cmd2.Parameters["@p_s_num"].Direction = ParameterDirection.Input; cmd2.Parameters["@p_s_num"].Value = start_period_number;
              cmd2.Parameters.Add(new SqlParameter("@p_s_type", SqlDbType.TinyInt));
              cmd2.Parameters["@p_s_type"].Direction = ParameterDirection.Input;cmd2.Parameters["@p_s_type"].Value = start_period_type;
              cmd2.Parameters.Add(new SqlParameter("@p_e_date", SqlDbType.VarChar, 254));
              cmd2.Parameters["@p_e_date"].Direction = ParameterDirection.Input;cmd2.Parameters["@p_e_date"].Value = end_period_date;
              cmd2.Parameters.Add(new SqlParameter("@p_e_num", SqlDbType.TinyInt));
              cmd2.Parameters["@p_e_num"].Direction = ParameterDirection.Input; cmd2.Parameters["@p_e_num"].Value = end_period_number;
              cmd2.Parameters.Add(new SqlParameter("@p_e_type", SqlDbType.TinyInt));
              cmd2.Parameters["@p_e_type"].Direction = ParameterDirection.Input;cmd2.Parameters["@p_e_type"].Value = end_period_type;
              cmd2.Parameters.Add(new SqlParameter("@Status", SqlDbType.Int));
              cmd2.Parameters["@Status"].Direction = ParameterDirection.Input;  cmd2.Parameters["@Status"].Value = status;
              cmd2.Parameters.Add(new SqlParameter("@comments", SqlDbType.VarChar, 1000));
              cmd2.Parameters["@comments"].Direction = ParameterDirection.Input;cmd2.Parameters["@comments"].Value = comment;
              cmd2.ExecuteNonQuery();

              // A DBNull output turns into an empty string here, which produces "ERR".
              String newS = cmd2.Parameters["@new_link"].Value.ToString();
              if (String.IsNullOrEmpty(newS))
                  return "ERR";

              // The cached instance takes the returned link, so later Print and Save calls work on
              // the saved row.
              if (!string.Equals(st.m_link, newS))
              {
                  st.m_link = newS;
              }

              // The temp lists replace the current lists by reference, not by copying.
              forms = tempforms;
              tables = temptables;
              columns = tempcolumns;
          }
          return "OK";
        }

        // целое число для подстановки в текст запроса, иначе null
        private static string SqlInt(object value)
        {
            // Examples: " 12 " gives "12", "-3" gives "-3", while "abc", an empty string, null,
            // DBNull and values beyond the long range all give the unquoted word null.
            long number;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : "null";
        }

        // строка для подстановки внутрь кавычек в тексте запроса
        private static string SqlText(object value)
        {
            // Doubles every single quote, so O'Neil becomes O''Neil. Null and DBNull become an
            // empty string. Callers add the surrounding quotes themselves.
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''");
        }

        // список значений через запятую: строки в кавычках, целые числа или null
        private static string SqlValueList(string values)
        {
            // Quoted items are unescaped and then re-escaped, and every other item goes through
            // SqlInt. For example, "'it''s', 5, x" gives "'it''s',5,null". An empty input gives
            // "null".
            String[] items = values.Split(new char[] { ',' });
            for (int i = 0; i < items.Length; i++)
            {
                String item = items[i].Trim();
                if (item.Length >= 2 && item.StartsWith("'") && item.EndsWith("'"))
                    items[i] = "'" + SqlText(item.Substring(1, item.Length - 2).Replace("''", "'")) + "'";
                else
                    items[i] = SqlInt(item);
            }
            return String.Join(",", items);
        }
    }
}
