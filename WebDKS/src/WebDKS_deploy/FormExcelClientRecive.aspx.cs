/*
 * Receives data posted by an Excel client, saves it through a stored procedure and sends back a
 * text answer. The posted form text is decoded and split into lines: the user name, the password,
 * the @over value, an optional "#KS#" flag line, and then the data rows. The rows are inserted in
 * batches of 50 into a temp table on one connection, and then rn_save_data_from_excel_client
 * processes them. Page_Load builds the answer in m_resultSave, and OnPreRender writes it out with
 * a terminator, including when an error text replaced it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.ApplicationBlocks.Data;

namespace WebDKS
{
    /// <summary>
    /// Сервер приема данных с EXCEL-клиента  
    /// </summary>
    public partial class FormExcelClientRecive : System.Web.UI.Page
    {
        private const string CHECK_KS_STRING = "#KS#";
        /// <summary>
        /// Holds "0" or "1" when the fourth line is a valid #KS# flag, and null otherwise.
        /// </summary>
        private string m_checkKs;
        private string m_resultSave = string.Empty;

        protected void Page_Load(object sender, EventArgs e)
        {
            // паарметры запроса еще не передались, сразу уходим
            Logger.INFO("Пришел запрос с EXCEL-клиента");
            // The "Нет данных" text set here is still sent by OnPreRender.
            if (Utils.IsStringEmpty(Request.Form))
            {
                m_resultSave = "Нет данных для сохранения";
                return;
            }

            string decodeStr;
            string[] splitedStr;
            try
            {
                // The whole form collection is URL-decoded as one text block, and its lines are
                // read from it rather than from separate form fields.
                decodeStr = Encoding.UTF8.GetString(Encoding.Convert(Encoding.UTF8,
                          Encoding.GetEncoding(1251),
                          Encoding.UTF8.GetBytes(Server.UrlDecode(Request.Form.ToString()))));

                // CRLF and bare CR mark line ends and bare LF is dropped, so "a\r\nb\rc" splits
                // into a, b and c.
                decodeStr = decodeStr.Replace("\r\n", "\r");
                decodeStr = decodeStr.Replace("\n", "");
                splitedStr = decodeStr.Split('\r');
                // At least four parts are needed, so index 3 is always present below.
                if (splitedStr.Length <= 3)
                    throw new Exception("Неверный формат строки запроса [splitedStr.Length <= 3]");
            }
            catch (Exception ex)
            {
                m_resultSave = String.Format("Неверные данные \r\n {0}", ex.Message);
                return;
            }

            Logger.INFO(String.Format("EXCEL-клиент:: всего строк данных [{0}]", splitedStr.Length - 3));

            // параметры запроса получены, адрес в UserID.RealServerAddress указывать обязательно !!!!
            UserID userId = Utils.DeserializeUserID(System.Web.HttpContext.Current.Server.MapPath("Settings/ProjectSettings.xml"));
            userId.Name = splitedStr[0];
            userId.Password = splitedStr[1];
            // запоминаем адрес для UserID.RealServerAddress  
            userId.RealServerAddress = Request.Url.AbsoluteUri.Replace("FormExcelClientRecive.aspx", String.Empty);

            // Имя и пароль для бд берутся из из эеземпляра UserID.Current 
            // если он не инициализирован, то инициализируем (при входе в КСРО он уже должен быть инициализирован)
            if (UserID.Current == null)
            {
                // The object is stored in UserID.Current only when that is empty, but the
                // connection below always uses userId, which carries the posted name and password.
                UserID.Current = userId;
            }

            if (splitedStr[3].StartsWith(CHECK_KS_STRING))
            {
                m_checkKs = splitedStr[3].Replace(CHECK_KS_STRING, string.Empty).Trim();
                // A flag with any value other than 0 or 1 counts as no flag, so its line is then
                // inserted as a data row.
                if (!string.Equals(m_checkKs, "0") && !string.Equals(m_checkKs, "1"))
                    m_checkKs = null;
            }
            
            using (SqlConnection connection = new SqlConnection(userId.ConnectionString))
            {
                try
                {
                    connection.Open();
                   
                    // расчитываем на то, что пока рассчеты - никто не лезет ..
                    SQLCommon.ExecuteNonQuery(connection, "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

                    // The temp table belongs to this connection's session, so the inserts and the
                    // procedure call all reuse connection.
                    string sqlCreateTable = "CREATE TABLE #tempvalues (orders int ,data varchar(7000))";
                    SqlCommand command = new SqlCommand(sqlCreateTable, connection);
                    command.CommandTimeout = UserID.CmdTimeout;
                    command.ExecuteNonQuery();

                    sqlCreateTable = "";
                    int i = 0;
                    // если есть признак проверки данных, то значения начинаютс с  4-го индекса
                    for (int k = m_checkKs == null ? 3 : 4; k < splitedStr.Length; k++)
                    {
                        i++;
                        sqlCreateTable += String.Format("INSERT INTO #tempvalues (orders, data) values ({0},'{1}') \r ", k - 3, splitedStr[k].Replace("'", "''"));
                        //500 слишком мало - не срабатывает выполнение batch
                        if (i == 50 || (k == splitedStr.Length - 1))
                        {
                            command = new SqlCommand(sqlCreateTable, connection);
                            command.CommandTimeout = UserID.CmdTimeout;
                            command.ExecuteNonQuery();
                            i = 0;
                            sqlCreateTable = "";
                        }
                    }

                    SqlCommand cmdTempData = new SqlCommand("rn_save_data_from_excel_client", connection);
                    cmdTempData.CommandType = CommandType.StoredProcedure;
                    cmdTempData.CommandTimeout = UserID.CmdTimeout;
                    if (m_checkKs != null)
                    {
                        // @bCheckKS is added only when a valid flag was sent.
                        cmdTempData.Parameters.Add("@bCheckKS", SqlDbType.Bit);
                        cmdTempData.Parameters["@bCheckKS"].Value = string.Equals(m_checkKs, "1") ? 1 : 0;
                    }
                    cmdTempData.Parameters.Add("@tmp_table", SqlDbType.VarChar, 100);
                    cmdTempData.Parameters["@tmp_table"].Value = "#tempvalues";

                    cmdTempData.Parameters.Add("@over", SqlDbType.Int);
                    // The third line goes to an int parameter; text that is not a number fails
                    // when the procedure runs, and the message is returned.
                    cmdTempData.Parameters["@over"].Value = splitedStr[2];

                    cmdTempData.Parameters.Add("@result", SqlDbType.VarChar, 8000);
                    cmdTempData.Parameters["@result"].Direction = ParameterDirection.Output;
                    
                    // выполняем сохранение
                    DataSet res = SQLCommon.ExecuteDataSet(connection, cmdTempData);
                    // An HTML protocol, if any, is placed before the result text and separated
                    // from it by "#KS#".
                    if (res.Tables.Count > 0 && res.Tables[0].Rows.Count > 0 && res.Tables[0].Columns.Contains("html"))
                    {
                        string protocol = Utils.SaveHtmlProtocol(res.Tables[0]);
                        if (!string.IsNullOrEmpty(protocol))
                        {
                            m_resultSave += protocol + CHECK_KS_STRING;
                        }
                    }

                    m_resultSave += cmdTempData.Parameters["@result"].Value.ToString();
                }
                catch (SqlException ex)
                {
                    // On an error only the exception message is returned, replacing any text
                    // gathered so far.
                    m_resultSave = ex.Message;
                    return;
                }
                catch (Exception ex)
                {
                    m_resultSave = ex.Message;
                    return;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Отправляем ответ на EXCEL-клиент 
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            Logger.INFO(String.Format("EXCEL-клиент:: результат [{0}]", m_resultSave));
            // The fixed terminator is appended to every answer.
            Response.Write(m_resultSave + "ENDMESSAGEEXCELCLIENT");
        }
    }

}
