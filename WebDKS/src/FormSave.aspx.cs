/*
 * Saves a correction version staged in the cache under the key suffix rn by running a stored
 * procedure, then shows the result in a popup window whose buttons close it with a return value.
 * Page_Load reads rn and the totals flags from the query string and, on first load, calls
 * ExecSaveQuery. ExecSaveQuery calls ExecuteSaveQueryAndReturnErrors, which builds the command
 * with GetSaveCommand, loads the cached create and insert batches into temp tables, and fills a
 * DataSet. The output parameters then decide the message, the grids and any extra buttons. Those
 * buttons are cached so each postback can rebuild them, and Btn_Command sends a click back into
 * ExecSaveQuery.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Infragistics.WebUI.UltraWebGrid;
using Infragistics.WebUI.Shared;

namespace WebDKS
{
    /// <summary>
    /// Форма контрольно-логического контроля.
    /// В этой форме происходит контроль и сохранение 
    /// версии корректировки по итогам запуска макроса.
    /// </summary>
    public class FormSave : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        #region Переменные
        protected System.Web.UI.WebControls.Label lbStatus;
        protected System.Web.UI.WebControls.Button btOk;
        protected System.Web.UI.WebControls.Button btClose;
        protected System.Web.UI.WebControls.Button btBack;
        protected System.Web.UI.WebControls.PlaceHolder PlaceHolder1;
        /// <summary>
        /// uwgSaveOutput lists the rows returned by the save procedure; uwgCheckOutput is hidden
        /// whenever the procedure reports a nonzero excess code.
        /// </summary>
        protected System.Web.UI.WebControls.DataGrid uwgSaveOutput;
        protected System.Web.UI.WebControls.DataGrid uwgCheckOutput;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        /// <summary>
        /// Suffix appended to every per-save cache key (stSave, scCreate, scInsert, Buttons,
        /// iLinkSF), so separate saves in the same cache do not collide.
        /// </summary>
        private string m_rn;
        /// <summary>
        /// ThreadStatic gives each thread its own copy; Page_Load sets these and the static
        /// ExecuteSaveQueryAndReturnErrors reads them later on the same request thread.
        /// </summary>
        [ThreadStatic]
        private static string m_calcTotals = null;
        [ThreadStatic]
        private static string m_calcTotalsAutofill = null;
        #endregion

        #region Методы
        /// <summary>
        /// InitializeComponent runs before base.OnInit so any designer wiring is in place before
        /// the Init event is raised.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }

        #region Событие Form.Load
        /// <summary>
        /// Процедура запускается при загрузке формы
        /// </summary>
        /// <param name="sender">Объект, вызвавший загрузку формы</param>
        /// <param name="e">Аргументы процедуры</param>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            //Блок от кеширования
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);

            // Регистрируем класс для работы при асинхронном режиме
            AjaxPro.Utility.RegisterTypeForAjax(typeof(EditTree));

            // Read on every request, postbacks included, because Btn_Command and the rebuilt
            // buttons need m_rn.
            m_rn = Request.QueryString["rn"];
            m_calcTotals = Request.QueryString["calcTotals"];
            m_calcTotalsAutofill = Request.QueryString["calcTotalsAutofill"];
            // The save runs automatically only on the first load; a postback comes from an extra
            // button and is handled through Btn_Command.
            if (!(IsPostBack))
            {
                // Задаем действия кнопок
                btOk.Attributes["onclick"] = "window.returnValue = 'SAVED'; self.close(); return false;";
                // Close asks for confirmation and only then closes with 'NOSAVED'; like the other
                // two buttons it returns false, so no postback happens.
                btClose.Attributes["onclick"] = "if(window.confirm(\'Внимание!\\n" + "Введенные данные не были сохранены!\\n\\nВы действительно хотите закрыть окно?\') == true)" +
                    "{ window.returnValue = 'NOSAVED'; self.close() }return false;";
                // 'REPEAT' is the value returned to the opening window when the user wants to go
                // back to editing.
                btBack.Attributes["onclick"] = "window.returnValue = 'REPEAT'; self.close(); return false;";

                // Запускаем сохранение
                ExecSaveQuery("", m_rn);
            }
            else
            {
                // Dynamically added buttons do not survive a postback, so they are recreated here
                // during Load with the same IDs; that lets ASP.NET find the clicked button and
                // raise its Command event into Btn_Command.
                string[] buttons = WSCache.Get("Buttons" + m_rn) as string[];
                CreateAdditionalButtons(buttons);
            }
        }
        #endregion

        #region Функция процедуры Create_AdditionalButtons
        /// <summary>
        /// Создание дополнительных кнопок
        /// </summary>
        /// <param name="buttons">Список кнопок</param>
        private void CreateAdditionalButtons(string[] buttons)
        {
            try
            {
                Logger.DEBUG(string.Format("Начало CreateAdditionalButtons [{0}]", (object)buttons));
                // A null list means nothing was cached for this rn, so no buttons are added.
                if (buttons == null)
                {
                    return;
                }

                // Index 0 holds the column-name part of the procedure's text, so buttons start at
                // 1; for "A&B@1-Retry@2-Skip" this creates Button_1 and Button_2.
                for (int i = 1; i < buttons.Length; i++)
                {
                    System.Web.UI.WebControls.Button btn = new Button
                    {
                        BorderStyle = System.Web.UI.WebControls.BorderStyle.Solid,
                        BorderWidth = Unit.Pixel(1)
                    };

                    btn.Command += new System.Web.UI.WebControls.CommandEventHandler(this.Btn_Command);
                    // IDs depend only on position, which keeps them identical between the first
                    // render and the rebuild on postback.
                    btn.ID = "Button_" + i.ToString();
                    // An entry such as "1-Retry" gives command name "1" and text "Retry"; with no
                    // dash both come from the whole entry, and with "1-a-b" the text is just "a".
                    string[] coln = buttons[i].Split("-".ToCharArray());
                    string cname = coln[0];
                    btn.Text = coln.Length > 1 ? coln[1] : buttons[i];
                    btn.CommandName = cname;
                    PlaceHolder1.Controls.Add(btn);

                    // Empty-text spacer label placed after each button.
                    Label lb = new Label { Text = "  " };
                    Logger.DEBUG(string.Format("CreateAdditionalButtons(): Добавлена кнопка {0} [{1}::{2}]",
                            btn.ID, btn.Text, btn.CommandName));
                    PlaceHolder1.Controls.Add(lb);
                }
                Logger.DEBUG(string.Format("Конец CreateAdditionalButtons [{0}]", (object)buttons));
            }
            catch (Exception ex)
            {
                // Logs and rethrows a plain Exception that carries only the original message.
                string msg = String.Format("Ошибка CreateAdditionalButtons(...) \r\n {0}", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }
        #endregion

        #region Функция процедуры GetSaveCommand
        /// <summary>
        /// Получить команду, которая вернет заголовки
        /// </summary>
        /// <param name="cn">Подключение к бд</param>
        /// <param name="stSave">Переменная,
        ///  в которой будет возвращено содержимое запроса</param>
        /// <returns>Возвращается определенная команда</returns>
        private static SqlCommand GetSaveCommand(SqlConnection cn, string rn, out string stSave)
        {
            // Builds the stored-procedure command from the cached save text; its parameters are
            // all set here except the output ones added by the caller.
            Logger.DEBUG("Начало GetSaveCommand() ");
            // Cached text is either a bare procedure name or a name followed by parameters, e.g.
            // "spSave @iA='5', @cB=x".
            stSave = WSCache.Get("stSave" + rn) as string;


            try
            {
                SqlCommand cmSave;
                // When '@' is present, the first word is taken as the procedure name and the rest
                // is parsed into parameters.
                if (!string.IsNullOrEmpty(stSave) && stSave.IndexOf("@") != -1)
                {
                    int indexBegin = stSave.IndexOf(" ");
                    string pars = stSave.Substring(indexBegin + 1,
                        stSave.Length - indexBegin - 1).Trim();
                    stSave = stSave.Substring(0, stSave.IndexOf(" "));
                    cmSave = new SqlCommand(stSave, cn);

                    // For "@iA='5', @cB=x" the split yields "", "iA='5', " and "cB=x"; the empty
                    // piece is skipped below.
                    string[] paramlist = pars.Split(new char[] { '@' });

                    foreach (string par in paramlist)
                    {
                        if (par.Trim() != "")
                        {
                            // Trailing commas and all single quotes are removed, so "iA='5', "
                            // becomes "iA=5" and is added as @iA with the string value "5".
                            string temp = par.Trim().TrimEnd(new char[] { ',' }).Replace("'", "");
                            string partempname = temp.Split(new char[] { '=' })[0].Trim();
                            // A piece without '=' makes index [1] throw, which the catch below
                            // logs and rethrows.
                            string pvalue = temp.Split(new char[] { '=' })[1].Trim();
                            cmSave.Parameters.Add("@" + partempname, (object)pvalue);
                        }
                    }
                }
                else
                {
                    // Without '@' the whole cached text is used as the procedure name.
                    cmSave = new SqlCommand(stSave, cn);
                }
                cmSave.CommandType = CommandType.StoredProcedure;
                // @iLinkSF is added in both cases; the procedure returns the link through it, read
                // back after the call.
                cmSave.Parameters.Add("@iLinkSF", SqlDbType.Int);

                int linkSF;
                // If KonsLinkSF holds an integer it is sent in and read back (InputOutput);
                // otherwise the parameter is output only. A null or empty value fails TryParse and
                // takes the output-only branch.
                if (int.TryParse((string)WSCache.Get("KonsLinkSF"), out linkSF))
                {
                    cmSave.Parameters["@iLinkSF"].Direction =
                        System.Data.ParameterDirection.InputOutput;
                    cmSave.Parameters["@iLinkSF"].Value = linkSF;
                }
                else
                {
                    cmSave.Parameters["@iLinkSF"].Direction =
                        System.Data.ParameterDirection.Output;
                }

                // Timeout comes from UserID.CmdTimeout; the caller sets it again before executing.
                cmSave.CommandTimeout = UserID.CmdTimeout;
                Logger.DEBUG("Конец GetSaveCommand()");
                return cmSave;
            }
            catch (Exception ex)
            {
                string msg = String.Format("Ошибка определения команды GetSaveCommand(...) [stsave={0}] \r\n {1}", stSave, ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
        }
        #endregion

        #region Процедура Btn_Command
        /// <summary>
        /// Это процедура сработает, когда в контроле (кнопке) произойдет событие (Command)
        /// </summary>
        /// <param name="sender">Контрол (который сгенерировал это событие)</param>
        /// <param name="e">Аргументы</param>
        private void Btn_Command(Object sender, CommandEventArgs e)
        {
            // The command name is the part before the dash in the button entry; it becomes
            // stButtonTag and is sent to the procedure as @RepeatRequest.
            string sCmdNm = e.CommandName;
            lbStatus.Text = "Вы нажали на кнопку " + sCmdNm;
            ExecSaveQuery(sCmdNm, m_rn);
        }
        #endregion

        #region Процедура ...
        /// <summary>
        /// Выполняет сохранение данных
        /// </summary>
        /// <param name="stButtonTag"> Tag нажатой кнопки</param>
        private void ExecSaveQuery(string stButtonTag,string rn)
        {
            try
            {
                Logger.DEBUG("Начало сохранения ExecSaveQuery()");
                string stColNames;
                bool bSave;
                int iExcess;

                // The check grid is passed in because the static method cannot reach page fields
                // but must hide that grid when the save is refused.
                using (DataSet ds = ExecuteSaveQueryAndReturnErrors(stButtonTag, out stColNames, out bSave, out iExcess, rn,
                        uwgCheckOutput))
                {
                    Logger.DEBUG(string.Format(
                        "Результат выполнения сохранения :: stButtonTag={0}, stColNames={1}, bSave={2}, iExcess={3}, rn={4}",
                        stButtonTag,
                        stColNames,
                        bSave,
                        iExcess,
                        rn));
                  
                    // With mks=1 the raw DataSet and column text go into the cache under fixed
                    // keys, a hidden field flags the mode, and the method returns before any
                    // display or the duration log.
                    if (Utils.IsStringsEqual(Request.QueryString["mks"], "1"))
                    {
                        WSCache.Set(ds, "mksData");
                        WSCache.Set(stColNames, "mksColNames");
                        this.ClientScript.RegisterHiddenField("isMKS", "1");
                        return;
                    }

                    // With fi=1 hidden fields pass the mode, the link stored under "iLinkSF"+rn
                    // during the save, and the excess code to the client page.
                    if (Utils.IsStringsEqual(Request.QueryString["fi"], "1"))
                    {
                        this.ClientScript.RegisterHiddenField("isModeForItog", "1");
                        this.ClientScript.RegisterHiddenField("linkForItog", WSCache.Get("iLinkSF" + rn) as string ?? string.Empty);
                        this.ClientScript.RegisterHiddenField("iExcess", iExcess.ToString());
                        // In this mode an excess code of 0 stops here with a wait message, leaving
                        // grids and buttons untouched.
                        if (iExcess == 0)
                        {
                            this.lbStatus.Text = "Пожалуйста, подождите, идет рассчет итогов...";
                            return;
                        }
                    }

                        
                        // bSave is false whenever the procedure returned a nonzero @bExcess.
                        if (bSave)
                        {
                            lbStatus.Text = "Документ сохранен.";
                            btOk.Enabled = true;
                        }
                        else
                        {
                            string sMes = "<table style='text-align:center;'><tr><td style='color:red;font-weight: bold;'> Документ не был сохранен!!!</td></tr>";
                            // The first column of each returned row becomes one line of the
                            // failure message table.
                            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                            {
                                sMes += "<tr><td>" + ds.Tables[0].Rows[i][0] + "</td></tr>";
                            }
                            lbStatus.Text = sMes + "</table>";
                           
                            // After a refused save only the Back button stays, relabelled, so the
                            // user can return to editing.
                            uwgSaveOutput.Visible = false;
                            btClose.Visible = false;
                            btOk.Visible = false;

                            btBack.Text = "Вернуться к редактированию";
                            btBack.Visible = true;
                        }



                        // Clears buttons that were rebuilt during Load on postback, so only the
                        // set for the current result is shown.
                        PlaceHolder1.Controls.Clear();
                        if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            // @cText has the form "col1&col2@1-Retry@2-Skip": the part before the
                            // first '@' holds column headers, the rest holds button entries.
                            string[] buttons = stColNames.Split("@".ToCharArray());
                            // получаем названия колонок до "@"
                            stColNames = buttons[0];
                            string[] colnames = stColNames.Split("&".ToCharArray());
                            // Columns are renamed by position, so the header list must not have
                            // more names than the first table has columns.
                            for (int i = 0; i < colnames.Length; i++)
                            {
                                ds.Tables[0].Columns[i].ColumnName = colnames[i];
                            }


                            // Excess code 2 means the user must choose an option: Close is hidden,
                            // and the buttons are cached for later postbacks and created now.
                            if (iExcess == 2)
                            {
                                btClose.Visible = false;
                                WSCache.Set(buttons, "Buttons" + rn);
                                CreateAdditionalButtons(buttons);
                            }
                            
                            // The grid is bound only when the first table has rows; otherwise it
                            // is hidden.
                            uwgSaveOutput.DataSource = ds;
                            uwgSaveOutput.DataBind();
                        }
                        else
                            uwgSaveOutput.Visible = false;
                    
                }
                // The session value is a start tick count; e.g. start 1000 and now 4500 give a
                // duration of 3.5 seconds.
                int startTick = (int)HttpContext.Current.Session["SaveReportDuration"];
                double duration = (Environment.TickCount - startTick)/1000.0;
                Logger.INFO("Конец сохранения ExecSaveQuery()<DURATION>" + duration+"<DURATION>");
            }
            catch (Exception ex)
            {
                // Every failure in the save or display path is logged and rethrown as a plain
                // Exception with only the message.
                string msg = String.Format("Ошибка ExecSaveQuery(...) \r\n {0}", ex.Message);
                Logger.ERROR(msg);
                throw new Exception(msg);
            }
            if (Utils.IsStringsEqual(Request.QueryString["mks"], "1"))
                Logger.DEBUG("Ухожу на вывод потокола для МКС на message.aspx");
        }

        /// <summary>
        /// Выполняет сохранение и возвращает результат выполнения 
        /// в виде датасета
        /// </summary>
        /// <param name="uwgCheckOutput">Таблица проверки, скрываемая при несохранении</param>
        /// <param name="stButtonTag">Tag (Текст) нажатой кнопки</param>
        /// <returns>Вовращается датасет данных</returns>
        private static DataSet ExecuteSaveQueryAndReturnErrors(
                              string stButtonTag, out string stColNames, out bool bSave,out int iExcess, string rn,
                              DataGrid uwgCheckOutput)
        {
            try
            {
                // Defaults mean "saved, no excess"; they also satisfy the out parameters before
                // anything can throw.
                stColNames = "";
                bSave = true;
                iExcess = 0;

                // Создаем датасет для данных
                using (DataSet ds = new DataSet())
                {
                    // Создаем соединение к бд
                    using (SqlConnection cn = SQLCommon.NewSqlConnection())
                    {
                        // Получаем команду
                        string stSave;
                        // The command shares cn with the batches below; temp tables (#names)
                        // belong to that connection's session, so create, insert and the procedure
                        // must run on it in this order.
                        using (SqlCommand cmSave = GetSaveCommand(cn, rn, out stSave))
                        {
                            StringCollection scCreate = WSCache.Get("scCreate" + rn) as StringCollection;
                            StringCollection scInsert = WSCache.Get("scInsert" + rn) as StringCollection;
                            try
                            {
                                // Without a create batch there are no temp tables for the
                                // procedure, so the save is aborted.
                                if (scCreate == null || scCreate.Count == 0)
                                {
                                    throw new Exception("отсутствует запрос создания");
                                }

                                //объявили и выполняемв create table
                                Logger.DEBUG("Начало создания таблиц");
                                SQLCommon.ExecuteNonQuery(cn, new StringCollection[] { scCreate });
                                Logger.DEBUG("Конец создания таблиц");
                                //заполняем вспомогательные таблицы данными
                                Logger.DEBUG("Начало вставки данных в созданные таблицы");
                                SQLCommon.ExecuteNonQuery(cn, new StringCollection[] { scInsert });
                                Logger.DEBUG("Конец вставки данных в созданные таблицы");
                                // Only the exact value "1" creates the totals option table, and
                                // that same "1" is the row inserted.
                                if (String.Equals(m_calcTotals, "1"))
                                {
                                    SQLCommon.ExecuteNonQuery(cn,
                                        "create table #REPORT_SVOD_OPTIONS (CALC_TOTALS TINYINT)");
                                    SQLCommon.ExecuteNonQuery(cn, String.Format(
                                        "insert into #REPORT_SVOD_OPTIONS (CALC_TOTALS) values ({0})", m_calcTotals));
                                }

                                // The autofill option table is created for any non-empty value,
                                // but a row is inserted only if the value parses as an integer;
                                // "abc" leaves the table empty.
                                if (!string.IsNullOrEmpty(m_calcTotalsAutofill))
                                {
                                    SQLCommon.ExecuteNonQuery(cn,
                                        "create table #REPORT_AUTOFILL_OPTIONS (CALC_TOTALS TINYINT)");
                                    int calcTotalsAutofill;
                                    if (int.TryParse(m_calcTotalsAutofill, out calcTotalsAutofill))
                                    {
                                        SQLCommon.ExecuteNonQuery(cn, String.Format(
                                            "insert into #REPORT_AUTOFILL_OPTIONS (CALC_TOTALS) values ({0})", calcTotalsAutofill));
                                    }
                                }

                                // Устанавливаем таймаут
                                cmSave.CommandTimeout = UserID.CmdTimeout;

                                // Добавляем возвращаемый параметр
                                cmSave.Parameters.Add("@cText", SqlDbType.VarChar, 2500);
                                // @cText, up to 2500 characters, returns the column headers and
                                // button entries split in ExecSaveQuery.
                                cmSave.Parameters["@cText"].Direction = ParameterDirection.Output;

                                // Добавляем возвращаемый параметр
                                cmSave.Parameters.Add("@bExcess", SqlDbType.SmallInt);
                                // @bExcess returns the outcome code: 0 for saved, nonzero for
                                // refused, with 2 requesting extra buttons.
                                cmSave.Parameters["@bExcess"].Direction =
                                    ParameterDirection.Output;
                                // The type is set again here, though GetSaveCommand already set
                                // it.
                                cmSave.CommandType = CommandType.StoredProcedure;

                                // Only a button click supplies a tag; the first save from
                                // Page_Load passes "" and omits @RepeatRequest. SqlClient converts
                                // the string to the Int type when the command runs.
                                if (stButtonTag != String.Empty)
                                {
                                    cmSave.Parameters.Add("@RepeatRequest", SqlDbType.Int);
                                    cmSave.Parameters["@RepeatRequest"].Value = stButtonTag;
                                }

                                //Связыаем SQL комманду и Датасет
                                SqlDataAdapter da = new SqlDataAdapter(cmSave);
                                Logger.DEBUG("Начало выполнения сохранения cmSave");
                                // Fill opens and closes the connection if needed and makes each
                                // result set a table; output parameter values can be read only
                                // after it has consumed all results.
                                da.Fill(ds);
                                Logger.DEBUG("Конец выполнения сохранения cmSave");

                                // Возвращаем результаты проверки
                                stColNames = cmSave.Parameters["@cText"].Value.ToString();

                                // The returned link is kept per rn for the fi mode, and KonsLinkSF
                                // is cleared so the next GetSaveCommand sends @iLinkSF as output
                                // only.
                                WSCache.Set(cmSave.Parameters["@iLinkSF"].Value.ToString(), "iLinkSF" + rn);
                                WSCache.Set("", "KonsLinkSF");

                                // Compared as text: "0" keeps the save; any other value refuses
                                // it, e.g. "2" gives iExcess 2, while a non-numeric value gives
                                // bSave false with iExcess 0.
                                if (cmSave.Parameters["@bExcess"].Value.ToString() == "0")
                                {
                                    iExcess = 0;
                                }
                                else
                                {
                                    bSave = false;
                                    int.TryParse(cmSave.Parameters["@bExcess"].Value.ToString(), out iExcess);
                                    uwgCheckOutput.Visible = false;
                                }
                                cn.Close();
                            }
                            catch (SqlException sex)
                            {
                                // Both handlers only log and rethrow; the outer catch wraps the
                                // message.
                                Logger.ERROR("ExecuteSaveQueryAndReturnErrors SqlException: " + sex.Message);
                                throw;
                            }
                            catch (Exception ex)
                            {
                                Logger.ERROR("ExecuteSaveQueryAndReturnErrors Exception: " + ex.Message);
                                throw;
                            }
                        }
                    }
                    // The filled DataSet is handed to ExecSaveQuery, which reads tables, rows and
                    // column names from it.
                    return ds;
                }
            }

            catch (Exception ex)
            {
                throw new Exception(String.Format("Ошибка сохранения ExecuteSaveQueryAndReturnErrors() {0}",
                    ex.Message));
            }
        }
        #endregion

        #endregion
    }
}
