/*
 * ASP.NET application class that tracks the number of live sessions in Application["OnlineUsers"]
 * and cleans up a user's connection entry when that user's session ends. Application_Start must
 * run first: it sets the counter, creates the connections list, starts an hourly cleanup timer and
 * starts the task engine. Session_End can also call Utils.SaveAll when the autoSave setting is
 * "1". Unhandled errors are logged, and the exception is stored in session under a random number
 * so Error.aspx can show it.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;

namespace WebDKS
{
    /// <summary>
    /// Глобальные переменные
    /// </summary>
    public class Global : System.Web.HttpApplication
    {
        #region Поля

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holding the timer in a field keeps it from being garbage-collected and lets
        /// Application_End dispose it.
        /// </summary>
        System.Threading.Timer cleanTimer;
        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        public Global()
        {
            InitializeComponent();
        }

        #region Гобальное обработка событий приложения
        /// <summary>
        /// Обработка события начала сессии
        /// </summary>
        protected void Session_Start(Object sender, EventArgs e)
        {
            // Lock and UnLock make the read-modify-write of the counter atomic across concurrent
            // requests; the cast assumes Application_Start already stored an int.
            Application.Lock();
            Application["OnlineUsers"] = (int)Application["OnlineUsers"] + 1;
            Application.UnLock();
        }

        /// <summary>
        /// Окончание сессии
        /// </summary>
        protected void Session_End(Object sender, EventArgs e)
        {
            Application.Lock();
            Application["OnlineUsers"] = (int)Application["OnlineUsers"] - 1;
            Application.UnLock();

            // The session key "uid" matches DKSConst.UID. When Session_End fires on timeout there
            // is no current request, so HttpContext.Current is null and the fallback is skipped.
            UserID usr = Session["uid"] as UserID;
            if (usr == null && System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Session["uid"] != null)
            {
                usr = System.Web.HttpContext.Current.Session["uid"] as UserID;
            }

            if (usr != null)
            {
                ConnectionsList.RemoveUserFromConnectionsList(usr);

                // Only the exact setting value "1" enables the save; a missing key or any other
                // value skips it.
                if (System.Configuration.ConfigurationManager.AppSettings["autoSave"] == "1")
                {
                    Utils.SaveAll(this);
                }
            }
        }


        /// <summary>
        /// Начало приложения
        /// </summary>
        protected void Application_Start(Object sender, EventArgs e)
        {
            Application["OnlineUsers"] = 0;
            ConnectionsList.CreateConnectionsList();
            // Due time 0 runs the first cleanup at once, then every 3,600,000 ms, which is one
            // hour, on a thread-pool thread.
            cleanTimer = new System.Threading.Timer(GarbageCleaner.CleanTimerCallback, null, 0, 3600000);
            Tasks.TaskEngine.Instance.Start();
        }


        /// <summary>
        /// Начало запросов
        /// </summary>
        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Завершение запросов 
        /// </summary>
        protected void Application_EndRequest(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Аутентификация запросов 
        /// </summary>
        protected void Application_AuthenticateRequest(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Окончание приложения
        /// </summary>
        protected void Application_End(Object sender, EventArgs e)
        {
            System.Threading.Timer tmpTimer = cleanTimer;
            // CompareExchange clears the field only if it still holds tmpTimer, so the timer is
            // disposed at most once even if two threads get here.
            if (cleanTimer != null && System.Threading.Interlocked.CompareExchange(ref cleanTimer, null, tmpTimer) == tmpTimer)
            {
                tmpTimer.Dispose();
            }
        }

        /// <summary>
        /// Обработка необработанного исключения.
        /// Берется Server.GetLastError().InnerException, если оно не null, 
        /// то записывается в журнал, сохраняется в сессии и выполняется переход на страницу ошибки
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Application_Error(Object sender, EventArgs e)
        {
            // A debugState of "system", in any letter case, returns before ClearError, leaving the
            // error to ASP.NET's own handling.
            string debugState = System.Configuration.ConfigurationSettings.AppSettings["debugState"];

            if (String.Compare("system", debugState, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            System.Exception raisedException = null;
            try
            {
                // The inner exception is preferred because a page error reaches this handler
                // wrapped in an outer exception.
                if (Server.GetLastError() != null)
                {
                    // Извлекаем возникшее исключение
                    raisedException = Server.GetLastError().InnerException ?? Server.GetLastError();
                    if (raisedException != null) // В случае если иск-е доходит до нашего уровня
                    {
                        try
                        {
                            // If logging itself fails, the HTML-encoded message is written to the
                            // response and the handler stops without clearing the error.
                            Logger.ERROR(raisedException.Message);
                        }
                        catch
                        {
                            Response.Write(HttpUtility.HtmlEncode(raisedException.Message));
                            return;
                        }
                    }
                }

                // Clearing the error keeps ASP.NET from showing its own error page.
                Server.ClearError();

                if (Session != null)
                {
                    // Сохраняем инфу об исключении для последующего вывода
                    // Запоминаем генерированный номер для этого же пользователя
                    DateTime now = DateTime.Now;
                    // The random number is seeded from the current second. For example, 123456
                    // stores the exception under "ex123456" and redirects to
                    // "Error.aspx?number=123456".
                    int sessionId = new Random(now.Second).Next();

                    // В сессии сохраняем 
                    Session["ex" + sessionId] = raisedException;

                    // Производим перенаправление на нашу ошибку
                    Response.Redirect("Error.aspx?number=" + sessionId);
                }
            }
            catch (System.Exception outerException)
            {
                // The fallback output HTML-encodes both the handler's own exception message and
                // the original exception message.
                Response.Write("К сожалению, произошла критическая ошибка. Нажмите кнопку 'Назад' в браузере и попробуйте ещё раз. <br><hr><br>");

                Response.Write(String.Format("{0}\r\n--------------------\r\n{1}",
                                              HttpUtility.HtmlEncode(outerException.Message),
                                              HttpUtility.HtmlEncode(raisedException != null ? raisedException.Message : "")));
            }
        }

        /// <summary>
        /// Инициализация компонента
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
