/*
 * Serves a maintenance page and its script callbacks. On the first load it emits hidden fields
 * with the log category list and the current user's name. AjaxPro exposes five static methods to
 * the browser: they list log users, return log records with a second value, list online users,
 * send an operator message and run a custom SQL query with given credentials. Requests that carry
 * an "action" parameter skip normal rendering: they get a JSON data page written directly, and
 * then the response is ended. Four of the Ajax methods report failure as "ERR" instead of
 * throwing.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using AjaxPro;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace WebDKS
{
    public class Maintenance : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        #region Handlers
        protected void Page_Load(object sender, System.EventArgs e)
        {
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // Runs on every load, postbacks included, so that the client proxies for the
            // AjaxMethod members stay available.
            Utility.RegisterTypeForAjax(typeof(Maintenance));

            if (Request["action"] != null)
            {
                // This call always finishes with Response.End, so for action requests the
                // hidden-field setup below never runs.
                processExtRequestAction();
            }

            // Hidden fields are only needed on the first GET; postbacks keep the existing client
            // state.
            if(IsPostBack)
                return;

            //- Категории
            List<string> categories = LogParser.GetCategoriesList();
            // "ВСЕ" always comes first as the catch-all choice. For categories A and B the field
            // becomes "ВСЕ,A,B" after the trailing comma is trimmed. An empty list gives just
            // "ВСЕ".
            string hfCategories = "ВСЕ,";
            foreach (string s in categories)
            {
                hfCategories += s + ",";
            }
            ClientScript.RegisterHiddenField("hfCategories", hfCategories.TrimEnd(','));

            // The uid field is emitted only when a current user is resolved; otherwise the client
            // gets no such field.
            if (UserID.Current != null)
            {
                ClientScript.RegisterHiddenField("uid", UserID.Current.Name);
            }
        }
        #endregion

        #region Ajax Methods
        /// <summary>
        /// Возвращает перечень имен пользователей системы.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object GetUsersList(string startTime, string endTime)
        {
            try
            {
                // DateTime.Parse uses the server culture. An unparseable start or end string
                // throws and ends up as the "ERR" reply.
                List<string> users = LogParser.GetUsersList(DateTime.Parse(startTime), DateTime.Parse(endTime));
                string hfUsers = "ВСЕ,";
                foreach (string s in users)
                {
                    hfUsers += s + ",";
                }
                return hfUsers.TrimEnd(',');
            }
            catch (Exception ex)
            {
                return "ERR";
            }
        }

        /// <summary>
        /// Возвращает перечень выбранных записей
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object[] GetCountersValues(string user, string category, string startTime, string endTime)
        {
            try
            {
                DataTable results = new DataTable();
                results.Columns.Add(new DataColumn("TimeStamp", typeof(string)));
                results.Columns.Add(new DataColumn("UserName", typeof(string)));
                results.Columns.Add(new DataColumn("IP", typeof(string)));
                results.Columns.Add(new DataColumn("TagName", typeof(string)));
                results.Columns.Add(new DataColumn("TagValue", typeof(string)));
                results.Columns.Add(new DataColumn("Action", typeof(string)));

                // The parser returns a pair. Element 0 must be a List<ActionCounter> for the cast
                // below. Element 1 is passed to the client unchanged.
                object[] sqlr = LogParser.GetCountersValues(user, category, DateTime.Parse(startTime), DateTime.Parse(endTime));

                ActionCounter[] list = ((List<ActionCounter>)sqlr[0]).ToArray();

                foreach (ActionCounter act in list)
                {
                    // TimeStamp, UserName, IP, TagNames and TagValues are read as parallel lists
                    // indexed by i, with TagValues setting the count, while Action is shared by
                    // all rows of the counter. A counter holding three tag values yields three
                    // rows. A shorter parallel list throws and gives "ERR".
                    for (int i = 0; i < act.TagValues.Count; i++)
                    {
                        results.Rows.Add(new object[] { act.TimeStamp[i], act.UserName[i], act.IP[i], 
                            act.TagNames[i], act.TagValues[i], act.Action });
                    }
                }

                return new object[] { results, sqlr[1] };
            }
            catch (Exception ex)
            {
                // On failure the client gets a one-element array instead of the usual two-element
                // one.
                return new object[]{ "ERR" };
            }
        }

        /// <summary>
        /// Отправляет запрос о подключенных пользователях
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static object ShowOnlineUsers()
        {
            try
            {
                // Removes the leading label text and the trailing comma so that only the
                // comma-separated user list is left.
                return ConnectionsList.GetConnectionsList().Replace("Online svod-web users:", "").TrimEnd(',');
            }
            catch (Exception ex)
            {
                return "ERR";
            }
        }
                
        /// <summary>
        /// Отправляет оперативное сообщение указанному пользователю
        /// </summary>
        /// <param name="userNames"></param>
        /// <param name="msgText"></param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static string SendOperMessage(string userNames, string msgText)
        {
            try
            {
                using (SqlConnection sqlcon = SQLCommon.NewSqlConnection())
                {
                    string users = "";
                    // Names are split on commas after the trailing comma is trimmed. Each is
                    // trimmed, quote-doubled and resolved to a uid. Logins "a, b," become the uids
                    // "12,15,". A login with no match adds an empty entry, because string.Format
                    // renders null as "".
                    string unames = userNames.TrimEnd(',');
                    foreach (string uname in unames.Split(','))
                    {
                        string sql = string.Format("select uid from db_users where login='{0}'", uname.Trim().Replace("'", "''"));
                        users += string.Format("{0},", SQLCommon.ExecuteScalar(sql));
                    }

                    DateTime dtNow = DateTime.Now;
                    // Start and end are both today's date, so the message is stored for the
                    // current day only, in yyyyMMdd form.
                    DateTime dtStart = dtNow.Date;
                    DateTime dtEnd = dtNow.Date;

                    string sDateStart = dtStart.ToString("yyyyMMdd");
                    string sDateEnd = dtEnd.ToString("yyyyMMdd");
                    // The batch declares an output variable, runs the procedure, and then selects
                    // the variable so that ExecuteScalar returns the new link value.
                    string sql2 = "declare @link int ";
                    sql2 += string.Format("exec dbo.RO_SAVE_NEWS_FOR_WEB @link output , '{0}', 2, '{1}', '{2}', '', '{3}' ", msgText.Replace("'", "''"), sDateStart, sDateEnd, users.TrimEnd(',').Replace("'", "''"));

                    sql2 += "select @link";

                    return SQLCommon.ExecuteScalar(sqlcon, sql2);
                }
            }
            catch (Exception ex)
            {
                return "ERR";
            }
        }

                /// <summary>
        /// Возвращает перечень выбранных записей
        /// </summary>
        [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
        public static SendCustomSQLQueryResult SendCustomSQLQuery(string query, string uid, string pwd)
        {
            // This check is outside the try block, so a null uid reaches the caller as an
            // exception instead of a result object.
            if (uid == null) throw new ArgumentNullException("uid");
            try
            {
                SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
                csb.DataSource = UserID.Current.DataServer;
                csb.UserID = uid;
                // A null pwd falls back to the current user's password. The server and database
                // always come from the current user.
                csb.Password = pwd ?? UserID.Current.Password;
                csb.InitialCatalog = UserID.Current.DataBase;
                // With pooling off, each call opens its own physical connection under the supplied
                // login, with a 200-second connect timeout.
                csb.Pooling = false;
                csb.ConnectTimeout = 200;
                string nconstr = csb.ConnectionString;

                SendCustomSQLQueryResult result = new SendCustomSQLQueryResult();

                using (SqlConnection sqlcon = SQLCommon.NewSqlConnection(nconstr))
                {
                    DateTime tStart = DateTime.Now;
                    result.StartTimeStamp = tStart.ToString("dd MMM HH:mm:ss.fff");

                    // Only the single value returned by ExecuteScalar is kept; anything else the
                    // query produces is not returned.
                    result.Result = SQLCommon.ExecuteScalar(sqlcon, query);

                    DateTime tEnd = DateTime.Now;
                    result.EndTimeStamp = tEnd.ToString("dd MMM HH:mm:ss.fff");


                    TimeSpan dt = tEnd - tStart;
                    // Only the Minutes, Seconds and Milliseconds components are used, without
                    // padding, and hours are dropped. For example, 1 min 5 s 30 ms gives "1:5.30".
                    result.Duration = string.Format("{0}:{1}.{2}", dt.Minutes, dt.Seconds, dt.Milliseconds);
                }
                
                return result;

                
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, comes back as the exception message
                // in Result, with all timing fields null.
                return new SendCustomSQLQueryResult { Result = ex.Message, StartTimeStamp=null, EndTimeStamp = null, Duration = null };
            }
        }
        #endregion

        /// <summary>
        /// Обработчик запросов ExtJS
        /// </summary>
        private void processExtRequestAction()
        {
            string action = (string)Request["action"];
            int tabIndex = 0;
            // The start and limit form values are passed on as raw strings; their parsing is left
            // to GetJsonDataPage.
            int.TryParse(Request["idxtab"], out tabIndex);
            string start = Request.Form["start"];
            string limit = Request.Form["limit"];

            switch (action)
            {
                case "getDataPage":
                    {
                        try
                        {
                            Logger.DEBUG("Начало getDataPage()");

                            DataTable data = ExtGridUtils.GetTestDataTable();

                            List<ExtColumn> cols = ExtGridUtils.GetTestColModel();

                            // Builds the requested slice of the table and its column model as JSON
                            // text, which is written as the whole response body.
                            string s = ExtGridUtils.GetJsonDataPage(start, limit, data, cols);
                            Response.Write(s);
                        }
                        catch (Exception ex)
                        {
                            Logger.ERROR("Maintenance: ошибка getDataPage: " + ex.Message);
                            // The detail is logged first, then a new exception carrying only a
                            // fixed message is raised.
                            throw new Exception("Maintenance: ошибка getDataPage");
                        }
                        break;
                    }
                default:
                    {
                        // An unknown action ends the response with an empty body.
                        Response.End();
                        break;
                    }
            }
            // Ends the response after the JSON is written so that the page markup is not appended
            // to it.
            Response.End();
        }

        #region SqlReturnValue

        //For Custom SQL Query
        public class SendCustomSQLQueryResult
        {
            /// <summary>
            /// Start and end times use the "dd MMM HH:mm:ss.fff" format, and both stay null when
            /// the query fails.
            /// </summary>
            public string StartTimeStamp { get; set; }
            public string EndTimeStamp { get; set; }
            public string Duration { get; set; }
            public string Result { get; set; }
        }

        #endregion
    }


}
