/*
 * Runs a demo check of an uploaded report file. The file's lines are loaded into a SQL Server
 * temporary table and passed to the RO_IMPORT_REPORT procedure in demo mode. The page then shows
 * either the import result grid or, when the result names a check, the in-document control
 * protocol from RN_WEB_CHECK_KS_DEMO. Page_Load prepares the buttons, the grid and a per-session
 * upload folder on every request, and loads the info text only on the first request. The upload
 * runs through btnHihSave_Click, saveUploadedFile, ICodePage and ShowProtocol, and every database
 * call uses the connection string from UID. Failures are logged and reported through lbInfo.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.ApplicationBlocks.Data;
using Keysystems.RepMaker.PDFcompatible;
using ICSharpCode.SharpZipLib.Zip;

namespace WebDKS
{
    /// <summary>
    /// Демонстрация проверки отчетов в КСРО 
    /// </summary>
    public partial class FormCheckReportDemo : System.Web.UI.Page
    {
        /// <summary>
        /// Fixed user-facing texts that the catch blocks below put into a label in place of the
        /// exception message.
        /// </summary>
        protected string errImport = "Ошибка импорта отчета";
        protected string errCheck = "Ошибка проверки отчета";
        protected string errDinInfo = "Ошибка...";
        protected string errNewsInfo = "Ошибка...";

        /// <summary>
        /// Both values are recomputed in Page_Load on every request, postbacks included, so
        /// handlers can rely on them.
        /// </summary>
        protected string siteURL;
        protected string sitePATH;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            // Tells the browser not to cache the page, so it requests it again instead of showing
            // a stored copy of an earlier protocol.
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Returning false stops btnSave from posting back; its click only runs the client-side
            // function.
            btnSave.Attributes["onclick"] = "DocCheck_DoDownLoad(); return false;";
            // CSS visibility hides the button but still renders it, unlike Visible = false, so a
            // postback from it can still reach btnHihSave_Click.
            btnHihSave.Style[HtmlTextWriterStyle.Visibility] = "hidden";

            // Cuts the request URL at its last slash, so a URL ending in
            // /app/FormCheckReportDemo.aspx keeps everything up to /app.
            siteURL = Request.Url.ToString().Substring(0, Request.Url.ToString().LastIndexOf("/"));
            sitePATH = string.Format( @"{0}\eod\{1}\upload", UserID.TempFolder, Session.SessionID);

            InitUltraWebGrid();

            // The info text and news are loaded only on the first request; ShowProtocol reloads
            // the info text itself after a check.
            if (!IsPostBack)
            {
                InitInfoText();
                InitInfoNews();
            }
        }

        /// <summary>
        /// Returns UserID.Current when it is set. Otherwise it builds a demo user from the project
        /// settings file and stores it in UserID.Current, so later calls reuse the same object.
        /// </summary>
        private UserID UID
        {
            get
            {
                if (UserID.Current != null)  { return UserID.Current;  }
                else
                {
                    UserID id = Utils.DeserializeUserID(System.Web.HttpContext.Current.Server.MapPath(@"Settings\ProjectSettings.xml"));

                    // The settings file supplies the connection details, and the name and password
                    // are overwritten with the demo account.
                    id.Name = "demo";
                    id.Password = "";

                    UserID.Current = id;
                    return id;
                }
            }
        }
   
        private void InitUltraWebGrid()
        {
            grid.AllowPaging = false;

            FontUnit ft = FontUnit.Point(8);
            grid.Font.Size = ft;
            grid.Font.Name = "Verdana";
            grid.HeaderStyle.Font.Size = ft;
            grid.HeaderStyle.Font.Name = "Verdana";
        }

        /// <summary>
        /// Информация к загрузке процесса загузки
        /// </summary>
        private void InitInfoText()
        {
            try
            {
                // Fills the info label from the scalar result of RN_GET_TEXT_DEMO_KS; on failure
                // the error text goes to lbInfo.
                lbDinInfo.Text = SQLCommon.ExecuteScalar(UID.ConnectionString, "RN_GET_TEXT_DEMO_KS");
            }
            catch
            {
                lbInfo.Text = errDinInfo;
            }
        }
        /// <summary>
        /// Запрашиваем новости
        /// </summary>
        private void InitInfoNews()
        {
            // Any exception here is swallowed, so a news source that is unreachable never stops
            // the page from loading.
            try
            {
                System.Net.WebClient wc = new System.Net.WebClient();
                wc.DownloadString("http://www.news-portal.example/lastnew.php?full=10");
            }
            catch
            {
            }
        }

        protected void btnHihSave_Click(object sender, System.EventArgs e)
        {
            saveUploadedFile();
        }

        /// <summary>
        /// Сохраняем файл с сервера в базу
        /// </summary>
        private bool saveUploadedFile()
        {
            lbInfo.ForeColor = System.Drawing.Color.Red;
            lbInfo.Text = "";

            // Rejects a postback that carries no file or an empty client file name before anything
            // is written to disk.
            if (UploadedFile == null || UploadedFile.PostedFile == null || Utils.IsStringEmpty(UploadedFile.PostedFile.FileName))
            {
                lbInfo.Text = "Не удалось обработать файл";
                return false;
            }

            string fullFileName;
            string fileName;
            string s2;
            String[] s1;

            try
            {
                HttpPostedFile fileHpf = UploadedFile.PostedFile;
                // Splits on both separators because browsers may send the full client path. For
                // example, C:\rep\form1.txt gives form1.txt as the file name and form1 as the
                // folder name.
                Regex r = new Regex(@"\\|/");
                s1 = r.Split(fileHpf.FileName);
                
                fileName = s1[s1.GetUpperBound(0)];
                // Takes the text before the first dot, so a.b.txt gives a. A name without a dot
                // makes Substring throw, and the catch below reports an import error.
                s2 = fileName.Substring(0, fileName.IndexOf("."));

                if (!System.IO.Directory.Exists(string.Format(@"{0}\{1}", sitePATH, s2)))
                {
                    System.IO.Directory.CreateDirectory(string.Format(@"{0}\{1}", sitePATH, s2));
                }
            }
            catch
            {
                lbInfo.Text = errImport;
                return false;
            }

            fullFileName = string.Format(@"{0}\{1}\{2}", sitePATH, s2, fileName);
            // s1[s1.Length - 1] is the same element as s1[GetUpperBound(0)], so OName equals
            // fileName.
            string OName = s1[s1.Length - 1];


            UploadedFile.PostedFile.SaveAs(fullFileName);
            // определяем DOS или Windows кодировка
            int codePage = ICodePage(fullFileName);

            StringBuilder cmdSb = new StringBuilder();
            // The local temp table lives only in this connection's session, so the create
            // statement, the inserts and the later procedure call must all run on the same
            // connection con.
            cmdSb.Append("create table #import_table (orders int, txt varchar(1000), filename varchar(128)) ");

            string safeOName = OName.Replace("'", @"''");
            using (StreamReader sr = new StreamReader(fullFileName, System.Text.Encoding.GetEncoding(codePage)))
            {
                // orders numbers the file's lines from 1 in reading order, so the procedure can
                // rebuild the original line sequence.
                int i = 1;
                string str;
                while ((str = sr.ReadLine()) != null)
                {
                    // Doubles single quotes so a line such as O'Brien becomes the literal
                    // 'O''Brien' inside the insert statement.
                    str = str.Replace("'", @"''");
                    cmdSb.AppendFormat("insert {0} (orders, txt, filename) select {1}, '{2}', '{3}' \r\n", "#import_table", i, str, safeOName);
                    i++;
                }
            }

            string Q = cmdSb.ToString();
            DataSet dataSet = new DataSet();

            using (System.Data.SqlClient.SqlConnection con = SQLCommon.NewSqlConnection(UID.ConnectionString))
            {
                // The whole file goes into one batch: the create statement followed by one insert
                // per line.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(Q, con);
                cmd.CommandTimeout = UserID.CmdTimeout;

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception er)
                {
                    Logger.ERROR("FormCheckReportDemo ::" + er.Message);
                    lbInfo.Text = errImport;
                    return false;
                }

                // The second command reuses con so the procedure can see #import_table; it
                // receives the table only by its name.
                cmd = new System.Data.SqlClient.SqlCommand("RO_IMPORT_REPORT", con);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = UserID.CmdTimeout;
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@varKStableName", System.Data.SqlDbType.VarChar, 100)).Value = "#import_table";

                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@res", System.Data.SqlDbType.VarChar, 2500));
                cmd.Parameters["@res"].Direction = System.Data.ParameterDirection.Output;

                cmd.Parameters.Add("@bExcess", System.Data.SqlDbType.SmallInt);
                cmd.Parameters["@bExcess"].Direction = System.Data.ParameterDirection.Output;

                cmd.Parameters.Add("@RepeatRequest", System.Data.SqlDbType.Int);
                // No repeat request is passed, and @tDemoMode = 1 runs the import in demo mode.
                cmd.Parameters["@RepeatRequest"].Value = System.DBNull.Value;

                cmd.Parameters.Add("@tDemoMode", System.Data.SqlDbType.SmallInt);
                cmd.Parameters["@tDemoMode"].Value= 1;

                try
                {
                    System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    dataAdapter.Fill(dataSet);

                    if(dataSet.Tables.Count == 0)
                        throw new Exception("Сервер не вернул данные");

                    // Output parameters are only filled once the result reader is closed, which
                    // Fill does, so @res is read after it.
                    string res = cmd.Parameters["@res"].Value.ToString();
                    if (Utils.IsStringEmpty(res) )
                        throw new Exception("Не определен результат загрузки файла");

                    // если нужно переходить к анализу проверки отчета
                    if (res.ToLower().IndexOf("результат @ ") != -1)
                    {
                        // Takes the text after the first marker in the lowercased result. For
                        // example, "Результат @ 123 ok" gives "123 ok", and ShowProtocol then
                        // keeps 123.
                        string lsf = res.ToLower().Split(new string[] { "результат @ " }, StringSplitOptions.None)[1];

                        ShowProtocol(lsf);
                        return true;
                    }

                    lbTitle.Text = "Протокол импорта";
                    // Any other result is shown as the import protocol, with the procedure's first
                    // column renamed for the header.
                    dataSet.Tables[0].Columns[0].ColumnName = "Результат";
                    grid.DataSource = dataSet.Tables[0];
                    grid.DataBind();
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.ERROR("FormCheckReportDemo ::" + ex.Message);
                    lbInfo.Text = errImport;
                    return false;
                }
            }
        }

        
        /// <summary>
        /// Определяем кодировку файла: 1251 для Windows, 866 для DOS
        /// </summary>
        private int ICodePage(string fullFileName)
        {
            // The database function maps the file to a code: a result matching 1 selects 866, one
            // matching 2 selects 1251, and anything else leaves 0.
            int codepage = 0;
            string Q = string.Format("select dbo.RA_GET_CODING_BY_FILENAME('{0}')", fullFileName.Replace("'", "''"));

            object ret = SQLCommon.ExecuteScalar(UID.ConnectionString, Q);
            codepage = Utils.IsStringsEqual(ret, 1) ? 866 : codepage;
            codepage = Utils.IsStringsEqual(ret, 2) ? 1251 : codepage;

            // With no code from the database, the first line is read as 1251. It switches to 1251
            // only if that line matches "#%"; otherwise 866 stays.
            if (codepage == 0) // не удалось определить тип кодировки - по умолчнию OEM866
            {
                codepage = 866;

                using (StreamReader sr = new StreamReader(fullFileName, System.Text.Encoding.GetEncoding(1251)))
                {
                    string  str = sr.ReadLine();
                    codepage = Utils.IsStringsEqual(str, "#%") ? 1251 : codepage;
                }
            }
            return codepage;
        }

        /// <summary>
        /// Показать протокол
        /// </summary>
        private void ShowProtocol(string lsf)
        {
            // Keeps only the first space-separated token, so "123 ok" becomes "123".
            lsf = lsf.Trim().Split(new char[] {' '})[0];

            using (System.Data.SqlClient.SqlConnection con = SQLCommon.NewSqlConnection(UID.ConnectionString))
            {
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("RN_WEB_CHECK_KS_DEMO", con);
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandTimeout = UserID.CmdTimeout;

                cmd.Parameters.Add("@LSF", System.Data.SqlDbType.Int);
                // The string is converted to int when the command runs; text that is not a number
                // throws inside the try and shows errCheck.
                cmd.Parameters["@LSF"].Value = lsf;
                cmd.Parameters.Add("@cText", System.Data.SqlDbType.VarChar, 254);
                cmd.Parameters["@cText"].Direction = System.Data.ParameterDirection.Output;

                cmd.Parameters.Add("@itog", System.Data.SqlDbType.Int);
                // The exTotal checkbox chooses 1 or 0 for @itog.
                cmd.Parameters["@itog"].Value = exTotal.Checked ? 1 : 0;

                System.Data.DataSet dataSet = new System.Data.DataSet();
                try
                {
                    using (System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter(cmd))
                    {
                        dataAdapter.Fill(dataSet);

                        if (dataSet.Tables.Count == 0)
                            throw new Exception("Сервер не вернул данные");

                        // An "html" column means the procedure returned ready markup, and its rows
                        // are joined line by line into lbProtocol.
                        if (dataSet.Tables[0].Columns.Contains("html"))
                        {
                            var sb = new StringBuilder();
                            foreach (DataRow dr in dataSet.Tables[0].Rows)
                            {
                                sb.AppendLine(dr["html"].ToString());
                            }

                            lbProtocol.Text = sb.ToString();
                        }
                        else
                        {
                            string title = cmd.Parameters["@cText"].Value.ToString();
                            // @cText holds '&'-separated headers matched to columns by position;
                            // "Код&Текст" renames columns 0 and 1. More headers than columns
                            // throws and shows errCheck.
                            string[] titles = title.Split("&".ToCharArray());

                            lbTitle.Text = "Протокол внутридокументного контроля";
                            for (int i = 0; i < titles.Length; i++)
                            {
                                dataSet.Tables[0].Columns[i].ColumnName = titles[i];
                            }

                            grid.DataSource = dataSet.Tables[0];
                            grid.DataBind();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ERROR("FormCheckReportDemo ::" + ex.Message);
                    lbInfo.Text = errCheck;
                }
            }

            // Refreshes the info text, because Page_Load loads it only on the first request and
            // this runs on a postback.
            InitInfoText();
        }
        
    }
}
