/*
 * Serves the administrator login page. Each load disables caching and clears the session. It wires
 * the OK and version buttons to client script and prefills user, server and database from a
 * cookie. The two AJAX methods registered on load do the server work: Authorize passes the entered
 * credentials to LoginManager, and Version builds an about text from the project settings file and
 * the database version.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace WebDKS
{
    /// <summary>
    /// Класс обрабатывает форму авторизации администраторов (доступ web)
    /// </summary>
    public partial class FormAdminLogin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            // Registration lets the client-side LoginAdmin and ShowVersion scripts call Authorize
            // and Version on this class.
            AjaxPro.Utility.RegisterTypeForAjax(
                typeof(WebDKS.FormAdminLogin));
            // Every load of the login form, postbacks included, drops all values from the current
            // session.
            Context.Session.RemoveAll();
            btVersion.Attributes["onclick"] = "ShowVersion(); return false;";
            btOK.Attributes["onclick"] = "LoginAdmin(); return false;";
            // Записываем значения из cookie-файла, если таковые имеются
            if (Request.Browser.Cookies)
            {
                HttpCookie cookie = Request.Cookies[DKSConst.COOKIE_NAME];
                // A missing cookie leaves all three boxes empty; the password is never prefilled.
                tbUser.Text = (cookie == null) ? "" : cookie.Values["user"];
                tbServer.Text = (cookie == null) ? "" : cookie.Values["server"];
                tbDataBase.Text = (cookie == null) ? "" : cookie.Values["database"];
            }
        }
        /// <summary>
        /// Авторизируем пользователя
        /// </summary>
        /// <param name="name"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        [AjaxPro.AjaxMethod]
        public string Authorize(string name, string pass, string database,
            string server, string realServerAddress, string task)
        {
            // The result string from LoginManager goes back to the client script unchanged.
            return LoginManager.Login(name, pass, database, server, realServerAddress, task);
        }
        /// <summary>
        /// Версия WEB-приложения и поключенной базы данных
        /// </summary>
        /// <returns></returns>
        [AjaxPro.AjaxMethod]
        public string Version(string name, string pass)
        {
            string version = "Формирование бухгалтерской, кадровой и статистической\n отчетности в WEB-технологии («Свод-WEB»)\n\n";
            UserID userID;
            try
            {
                // The path is resolved relative to the current request, one folder up into
                // Settings.
                userID = Utils.DeserializeUserID(HttpContext.Current.Server.MapPath(@"..\Settings\ProjectSettings.xml"));
            }
            catch (Exception exc)
            {
                Logger.ERROR(@"Ошибка десериализации файла ..\Settings\ProjectSettings.xml " + exc.Message);
                // A broken or missing settings file yields a readable message instead of an
                // exception, so the client still gets text to show.
                return "Файл конфигурации ProjectSettings.xml поврежден или отсутствует \r\n" + exc.Message;
            }
            // Connection settings come from the file, but the credentials come from the login
            // form, so the database version is read with the user's own login.
            userID.Name = name;
            userID.Password = pass;
            string db_version = LoginManager.GetDataBaseVersion(userID);
            // Failure texts from LoginManager start with "N/A". The full text is logged, and only
            // "N/A" is shown to the user.
            if (db_version.StartsWith("N/A"))
            {
                Logger.ERROR("Ошибка определения версии базы данных: " + db_version);
                db_version = "N/A";
            }
            // Placeholders are out of order: {2} is the heading, {3} the web version, {0} the SQL
            // server, {1} the database and {4} the database version.
            return String.Format("{2}Свод-WEB\r\nВерсия {3}\n\nSQL Сервер: {0}\nБаза данных: {1} (версия: {4})",
                userID.DataServer, userID.DataBase, version, DKSConst.WEB_VERSION, db_version);
        }
        #region Код, автоматически созданный конструктором Web Form
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: Этот вызов является обязательным для конструктора ASP.NET Web Form.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        /// <summary> 
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion
    }
}
