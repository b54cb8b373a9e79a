using System;
using System.Data;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using AjaxPro;

namespace WebDKS
{
	public class LogIn : System.Web.UI.Page
	{
    protected TextBox tbServer;
    protected TextBox tbBase;
    protected Button btHide;
    protected TextBox tbUser;
    protected Button btOk;
    protected TextBox tbPassword;
    protected Button btShow;
    protected HtmlAnchor aCheckReport;
    protected Label lbWarning;
    protected HtmlForm WebBudgetAuth;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        this.Page.Response.Cache.SetCacheability(System.Web.HttpCacheability.NoCache);
        HttpBrowserCapabilities browserCaps = Request.Browser;
        bool correctBrowser = browserCaps.Browser.ToUpper() == "IE";
        if (correctBrowser)
        {
            correctBrowser = browserCaps.MajorVersion >= 6
                || (browserCaps.MajorVersion == 5 && browserCaps.MinorVersion == .5);
        }
        if (!correctBrowser)
        {
            lbWarning.Text = @"Внимание!!! Для корректной работы приложения необходимо использовать <B><font COLOR=""red"">Internet Explorer</B></font>  версии <B><font COLOR=""red"">5.5</B></font> и выше!";
        }

        System.Web.HttpContext.Current.Session.RemoveAll();

        AjaxPro.Utility.RegisterTypeForAjax(typeof (LogIn));
        btShow.Attributes["onclick"] = "GetVersion(); return false;";
        btOk.Attributes["onclick"] = "DoLogin(); return false;";

        if (Request.Browser.Cookies && (!IsPostBack))
        {
            //  заполняем имя пользователя из cookies
            HttpCookie cookie = Request.Cookies[DKSConst.COOKIE_NAME];
            tbUser.Text = cookie == null
                ? ""
                : Encoding.UTF8.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(1251),
                                                           Encoding.UTF8.GetBytes(cookie.Values["user"])));
        }
        if (String.IsNullOrEmpty(tbUser.Text))
        {
            tbUser.Focus();
        }
        else
        {
            tbPassword.Focus();
        }
        aCheckReport.Visible = false;
    }


    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public string Authorize(string name, string pass, string task, string realServerAddress)
    {
        return LoginManager.Login(name, pass, task, realServerAddress);
    }


    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public string Version(string name, string pass)
    {
        UserID userId;
        try
        {
            userId = Utils.DeserializeUserID(System.Web.HttpContext.Current.Server.MapPath("..\\Settings\\ProjectSettings.xml"));
        }
        catch (Exception e)
        {
            Logger.ERROR("Ошибка десериализации файла ..\\Settings\\ProjectSettings.xml " + e.Message);
            return "Файл конфигурации ProjectSettings.xml поврежден или отсутствует \r\n" + e.Message;
        }
        userId.Name = name;
        userId.Password = pass;

        var ver = LoginManager.GetDataBaseVersion(userId);
        if (ver.StartsWith("N/A"))
        {
            Logger.ERROR("Ошибка определения версии базы данных: " + ver);
            ver = "N/A";
        }
        return String.Format(
            "{0}Свод-WEB\r\nВерсия {1}\n\nSQL Сервер: {2}\nБаза данных: {3} (версия: {4})",
            "Формирование бухгалтерской, кадровой и статистической\n отчетности в WEB-технологии («Свод-WEB»)\n\n",
            DKSConst.WEB_VERSION, userId.DataServer, userId.DataBase, ver);

    }


		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
           
		}
	}
}
