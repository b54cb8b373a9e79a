using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

// InstClass под installutil на копии сайта
public class InstallerTests
{
    /// <summary>
    /// Runs a process and returns its exit code, a newline, then all of stdout. Environment
    /// variables come as name/value pairs, so env must have an even length.
    /// </summary>
    static string Run(string file, string args, params string[] env)
    {
        var si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        for (int i = 0; i < env.Length; i += 2)
            si.EnvironmentVariables[env[i]] = env[i + 1];
        using (var p = Process.Start(si))
        {
            // Closing stdin gives any prompt from the child end-of-input at once, so the test
            // cannot hang waiting for keyboard input.
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode + "\n" + o;
        }
    }

    [Fact]
    public void InstallWritesSettingsGrantsRightsAndRegistersSite()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test output folder to the folder holding WebDKS.sln, so the stubs and
        // site sources are found wherever the tests run.
        while (!File.Exists(Path.Combine(root, "WebDKS.sln")))
            root = Path.GetDirectoryName(root);
        string stubs = Path.Combine(root, "stubs", "Windows"), src = Path.Combine(root, "WebDKS", "site");
        string tmp = Path.Combine(Path.GetTempPath(), "instclass-" + Guid.NewGuid().ToString("N"));
        // The trailing slash matters: later paths are glued on directly, as in site +
        // "bin/InstClass.dll".
        string site = Path.Combine(tmp, "WebDKS") + "/";
        foreach (string d in new[] { "bin", "Settings", "TEMP", "LOGS", "eod", "nginx", "eventlog" })
            Directory.CreateDirectory(Path.Combine(d == "nginx" || d == "eventlog" ? tmp : site, d));
        File.Copy(typeof(InstClass.InstClass).Assembly.Location, site + "bin/InstClass.dll");
        File.Copy(Path.Combine(src, "Settings", "ProjectSettings.xml"), site + "Settings/ProjectSettings.xml");
        File.Copy(Path.Combine(src, "install.cmd"), site + "install.cmd");
        try
        {
            // The stubs folder goes first on PATH so the tools the installer calls resolve to the
            // stubs. DISPLAY is empty so no window can open.
            Func<string> install = () => Run(Path.Combine(stubs, "installutil"),
                "/ServerName=127.0.0.1,14330 /DatabaseName=DKS_Inst /ReportDir=/srv/Reports /targetpath=" + site + " " + site + "bin/InstClass.dll",
                "PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"), "DISPLAY", "",
                "WEBDKS_NGINX_SITES", tmp + "/nginx", "MONO_EVENTLOG_TYPE", "local:" + tmp + "/eventlog");
            Assert.StartsWith("0\n", install());

            var doc = new XmlDocument();
            doc.Load(site + "Settings/ProjectSettings.xml");
            Assert.Equal("127.0.0.1,14330", doc["UserID"]["DataServer"].InnerText);
            Assert.Equal("DKS_Inst", doc["UserID"]["DataBase"].InnerText);
            Assert.Equal("/srv/Reports", doc["UserID"]["ReportDir"].InnerText);
            Assert.Contains("user:www-data:rwx", Run("getfacl", "-p " + site + "TEMP"));
            Assert.Contains("default:user:www-data:rwx", Run("getfacl", "-p " + site + "eod"));
            // The nginx root line carries the site path without its trailing slash.
            Assert.Contains("root " + site.TrimEnd('/') + ";", File.ReadAllText(tmp + "/nginx/WebDKS"));
            Assert.True(Directory.Exists(tmp + "/eventlog/KS_WDKS Log/KS_WDKS"));
            // без файла настроек установка падает; ее сообщение об ошибке без дисплея не показать - installutil кончается с ошибкой
            File.Delete(site + "Settings/ProjectSettings.xml");
            Assert.StartsWith("1\n", install());
        }
        finally
        {
            Directory.Delete(tmp, true);
        }
    }
}
