using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using WebDKS;
using Xunit;

// Сайт, запущенный как у пользователя: WebDKS/start.sh на своих портах
public class Site : IDisposable
{
    /// <summary>
    /// Port defaults to 18080 when WEBDKS_TEST_PORT is unset. The FastCGI port below is always Port
    /// + 1000, so 18080 also takes 19080.
    /// </summary>
    public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("WEBDKS_TEST_PORT") ?? "18080");
    public static readonly string Root = FindRoot();
    public static readonly string Dir = Path.Combine(Root, "WebDKS", "site");
    readonly Process start;

    static string FindRoot()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries to the folder holding WebDKS.sln. If none is found,
        // GetDirectoryName returns null above the root and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "WebDKS.sln")))
            root = Path.GetDirectoryName(root);
        return root;
    }

    public Site()
    {
        var si = new ProcessStartInfo(Path.Combine(Root, "WebDKS", "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
        si.EnvironmentVariables["WEBDKS_PORT"] = Port.ToString();
        si.EnvironmentVariables["WEBDKS_FCGI_PORT"] = (Port + 1000).ToString();
        // The run directory is keyed by port, so runs on different ports do not share it.
        si.EnvironmentVariables["WEBDKS_RUN"] = Path.Combine(Path.GetTempPath(), "webdks-test-run-" + Port);
        start = Process.Start(si);
        // Blocks until start.sh prints its first line, before any request is tried.
        start.StandardOutput.ReadLine();
        // Polls about once a second for up to 120 tries. If the site never answers, the
        // constructor still returns and tests fail on their own requests.
        for (int i = 0; i < 120; i++)
        {
            try
            {
                new Client().Get("Default.aspx");
                return;
            }
            catch (WebException)
            {
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    public static byte[] Download(string url)
    {
        return new WebClient().DownloadData("http://127.0.0.1:" + Port + "/" + url);
    }

    public void Dispose()
    {
        // SIGTERM goes to the start.sh process itself, then waits up to 10 s for it to exit.
        Process.Start("kill", "-TERM " + start.Id).WaitForExit();
        start.WaitForExit(10000);
    }
}

/// <summary>
/// All tests in the "site" collection share one running Site.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site>
{
}

// Браузер одного пользователя: свои cookie, запросы страниц и вызовы AjaxPro
public class Client
{
    public readonly CookieContainer Cookies = new CookieContainer();
    public string Location;

    public string Get(string page)
    {
        return Send(page, null, null);
    }

    public string Ajax(Type type, string method, string json)
    {
        // AjaxPro URL is "ajaxpro/<full type name>,<assembly name>.ashx". The method travels in
        // the X-AjaxPro-Method header with the JSON as a body that has no form content type.
        return Send("ajaxpro/" + type.FullName + "," + type.Assembly.GetName().Name + ".ashx", method, json);
    }

    // отправка формы страницы
    public string Post(string page, string form)
    {
        return Send(page, null, form);
    }

    // обратная отправка от элемента страницы (__doPostBack)
    public string PostBack(string page, string target, string argument)
    {
        // The target goes in unescaped and only the argument is URL-escaped. __VIEWSTATE is always
        // sent empty.
        return Post(page, "__VIEWSTATE=&__EVENTTARGET=" + target + "&__EVENTARGUMENT=" + Uri.EscapeDataString(argument));
    }

    string Send(string page, string method, string body)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Site.Port + "/" + page);
        req.CookieContainer = Cookies;
        // Redirects are not followed, so a test can read Location after a 3xx.
        req.AllowAutoRedirect = false;
        req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)";
        if (body != null)
        {
            req.Method = "POST";
            if (method != null)
                req.Headers["X-AjaxPro-Method"] = method;
            else
                req.ContentType = "application/x-www-form-urlencoded";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream())
                s.Write(data, 0, data.Length);
        }
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            // Location is null when the response is not a redirect.
            Location = resp.Headers["Location"];
            return r.ReadToEnd();
        }
    }

    public string SessionId
    {
        // Needs an earlier request that set ASP.NET_SessionId. Without it the indexer gives null
        // and .Value throws.
        get { return Cookies.GetCookies(new Uri("http://127.0.0.1:" + Site.Port + "/"))["ASP.NET_SessionId"].Value; }
    }

    // файловый кеш сессии (CACHE_MODE 1, WSCache.Path)
    public string SessionDir
    {
        get { return Path.Combine(Site.Dir, "TEMP", "DATA", "SESSIONS", SessionId); }
    }

    // Пользователь за проверкой регистрации: UserID в файловом кеше сессии (CACHE_MODE 1, WSCache.Path("uid"))
    public void SignIn(UserID uid)
    {
        // This request creates the session cookie that SessionDir is built from.
        Get("Default.aspx");
        Directory.CreateDirectory(SessionDir);
        using (var f = File.Create(Path.Combine(SessionDir, "uid")))
            new BinaryFormatter().Serialize(f, uid);
    }
}
