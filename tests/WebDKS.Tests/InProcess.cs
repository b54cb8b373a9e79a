using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using WebDKS;

// Код сайта внутри процесса теста: домен приложения ASP.NET над копией сайта (web.config, Settings, bin),
// запрос к странице с сессией, в которой UserID теста. Тело теста - статический метод, он выполняется там.
public class InProcess : MarshalByRefObject
{
    /// <summary>
    /// Created once per test process; later calls reuse the same application domain and copied
    /// site.
    /// </summary>
    static InProcess host;
    public static HttpContext Context;

    public static string Run(Func<string> body, string page = "ajaxpro/test.ashx", string query = "", UserID uid = null)
    {
        if (host == null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "webdks-inproc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            File.Copy(Path.Combine(Site.Dir, "web.config"), Path.Combine(dir, "web.config"));
            Directory.CreateDirectory(Path.Combine(dir, "Settings"));
            File.Copy(Path.Combine(Site.Dir, "Settings", "ProjectSettings.xml"), Path.Combine(dir, "Settings", "ProjectSettings.xml"));
            // The test's own dlls are copied after the site's and overwrite same-named files. The
            // host type has to load from the copy's bin.
            foreach (string bin in new[] { Path.Combine(Site.Dir, "bin"), AppDomain.CurrentDomain.BaseDirectory })
                foreach (string f in Directory.GetFiles(bin, "*.dll"))
                    File.Copy(f, Path.Combine(dir, "bin", Path.GetFileName(f)), true);
            host = (InProcess)ApplicationHost.CreateApplicationHost(typeof(InProcess), "/", dir);
        }
        // body runs in the other domain and only its string result comes back.
        return host.Execute(body, page, query, uid ?? Db.User());
    }

    public string Execute(Func<string> body, string page, string query, UserID uid)
    {
        // Each call gets a fresh context and session, so session values do not carry between Run
        // calls.
        Context = new HttpContext(new SimpleWorkerRequest(page, query, new StringWriter()));
        SessionStateUtility.AddHttpSessionStateToContext(Context, new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
            new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        HttpContext.Current = Context;
        UserID.Current = uid;
        return body();
    }

    /// <summary>
    /// With no lease the cross-domain proxy never expires, so host stays usable for the whole run.
    /// </summary>
    public override object InitializeLifetimeService()
    {
        return null;
    }
}
