using System;
using System.IO;
using WebDKS;
using Xunit;

// старт приложения, вход, вход администратора, страница ошибки
[Collection("site")]
public class LoginTests
{
    [Fact]
    public void ApplicationStartCreatesConnectionsList()
    {
        // The log file name carries today's local date. The request must log on the same day the
        // path is built.
        string log = Path.Combine(Site.Dir, "LOGS", "_" + DateTime.Now.ToString("yyyy.MM.dd") + ".log");
        new Client().Get("login.aspx");
        Assert.Contains("Создан список подключений", File.ReadAllText(log));
    }

    [Fact]
    public void RootLeadsToLoginPageWithItsScript()
    {
        var c = new Client();
        c.Get("");
        Assert.EndsWith("/Default.aspx", c.Location);
        Assert.Contains("url=login.aspx", c.Get("Default.aspx"));
        string page = c.Get("login.aspx");
        Assert.Contains("AjaxPro.register(\"WebDKS.LogIn\"", page);
        Assert.Contains("DoLogin(); return false;", page);
    }

    [Fact]
    public void LoginRefusesSa()
    {
        var c = new Client();
        c.Get("login.aspx");
        // The name is "SA " in upper case with a trailing space. The refusal still names [sa], so
        // the check applies to the trimmed, lower-cased name.
        string res = c.Ajax(typeof(LogIn), "Authorize", "{\"name\":\"SA \",\"pass\":\"x\",\"task\":\"Свод-WEB\",\"realServerAddress\":\"127.0.0.1\"}");
        Assert.Contains("Ошибка доступа для пользователя: SA", res);
        Assert.Contains("пользователю [sa] запрещена работа", res);
    }

    [Fact]
    public void AdminLoginTakesServerAndDatabaseTypedIn()
    {
        var c = new Client();
        Assert.Contains("LoginAdmin(); return false;", c.Get("FormAdminLogin.aspx"));
        // The server and database exist only in this request. The access error for ivanov shows
        // that the login tried the typed-in values.
        string res = c.Ajax(typeof(FormAdminLogin), "Authorize",
            "{\"name\":\"ivanov\",\"pass\":\"x\",\"database\":\"NO_SUCH_DB\",\"server\":\"127.0.0.1,1\",\"realServerAddress\":\"127.0.0.1\",\"task\":\"Свод-WEB\"}");
        Assert.Contains("Ошибка доступа для пользователя: ivanov", res);
    }

    [Fact]
    public void PageExceptionIsShownOnErrorPage()
    {
        var c = new Client();
        c.SignIn(new UserID { Name = "ivanov", Password = "x", DataServer = "127.0.0.1,14330", DataBase = "DKS" });
        // cookie dks без имени пользователя: LogIn.Page_Load падает на Encoding.GetBytes(null)
        c.Cookies.Add(new System.Net.Cookie("dks", "server=x", "/", "127.0.0.1"));
        c.Get("login.aspx");
        // Location may be relative. Resolving it against a base gives the same path and query
        // either way.
        Assert.StartsWith("/Error.aspx?number=", new Uri(new Uri("http://127.0.0.1/"), c.Location).PathAndQuery);
        // The error page is fetched from the site root, starting at the Error.aspx part of the
        // redirect.
        string page = c.Get(c.Location.Substring(c.Location.IndexOf("Error.aspx")));
        Assert.Contains("System.ArgumentNullException", page);
        Assert.Contains("GetBytes", page);
    }
}
