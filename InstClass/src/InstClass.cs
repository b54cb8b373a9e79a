/*
 * After the base install, rewrites the server, database and report directory values in a settings
 * XML file from installer parameters. It then grants web-server groups rights on the site's
 * working folders, runs the site's install.cmd, and registers an event log source. Any exception
 * is caught and shown in a message box.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Windows.Forms;

namespace InstClass
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class when the assembly is
    /// installed.
    /// </summary>
    [RunInstaller(true)]
    public class InstClass : System.Configuration.Install.Installer
    {
        private System.ComponentModel.Container components;

        public InstClass() : base()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// исправим инфу о сервере ,БД и каталоге отчетов, после установки 
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);

                string server = Context.Parameters["ServerName"];
                string dbname = Context.Parameters["DatabaseName"];
                string reportdir = Context.Parameters["ReportDir"];
                Assembly assem = Assembly.GetExecutingAssembly();
                DirectoryInfo dir = new DirectoryInfo(assem.Location);
                // The assembly path is treated as a directory, so Parent is the folder holding the
                // assembly and Parent.Parent is the folder above it, where Settings lives.
                string filename1 = Path.Combine(dir.Parent.Parent.FullName, "Settings", "ProjectSettings.xml");
                XmlDocument doc1 = new XmlDocument();
                doc1.Load(filename1);
                // Only direct children of a root element named UserID are visited; if there is no
                // such element the indexer yields null and the loop throws.
                foreach (XmlNode node in doc1["UserID"])
                {
                    if (node.Name == "DataServer")
                    {
                        node.InnerText = server;
                    }
                    if (node.Name == "DataBase")
                    {
                        node.InnerText = dbname;
                    }
                    if (node.Name == "ReportDir")
                    {
                        node.InnerText = reportdir;
                    }
                }
                doc1.Save(filename1);
                string currdir = Context.Parameters["targetpath"];
                // Starting the search at Length - 2 skips the trailing separator that targetpath
                // is expected to end with. For "C:\inetpub\site\" (length 16) it finds index 10,
                // and the substring gives "site".
                int ind2 = currdir.LastIndexOf(Path.DirectorySeparatorChar, currdir.Length - 2);
                string site_dir = currdir.Substring(ind2 + 1, currdir.Length - ind2 - 2);
                string[] dirs = { "new_rep", "logs", "temp", "eod", "dbf", "out" };
                Process p;
                //доступ к каталогам
                p = Process.Start(@"cacls.exe", string.Format(@"""{0}TEMP"" /E /T /C /G IIS_WPG:F", currdir));
                p.WaitForExit();
                p = Process.Start(@"cacls.exe", string.Format(@"""{0}LOGS"" /E /T /C /G IIS_WPG:F", currdir));
                p.WaitForExit();

                foreach (string path in dirs)
                {
                    // Major version 6 uses icacls to grant Modify with container and object
                    // inheritance; any other version uses cacls with full control for IIS_WPG and
                    // ASPNET.
                    if (Environment.OSVersion.Version.Major == 6)//WIN 7
                    {
                        string arg = string.Format(@"""{0}{1}"" /grant:r BUILTIN\IIS_IUSRS:(OI)(CI)M /T /C", currdir, path);

                        p = Process.Start(@"icacls.exe", arg);
                        p.WaitForExit();
                    }
                    else
                    {
                        p = Process.Start(@"cacls.exe", string.Format(@"""{0}{1}"" /E /T /C /G IIS_WPG:F", currdir, path));
                        p.WaitForExit();
                        p = Process.Start(@"cacls.exe", string.Format(@"""{0}{1}"" /E /T /C /G ASPNET:F", currdir, path));
                        p.WaitForExit();
                    }

                }

                // Sets the working directory so install.cmd runs from the site folder, with the
                // folder name as its argument.
                Directory.SetCurrentDirectory(currdir);
                p = Process.Start(currdir + "install.cmd",
              string.Format(@"{0}", site_dir)
              );
                p.WaitForExit();
                if (!EventLog.SourceExists("KS_WDKS"))
                {
                    EventLog.CreateEventSource("KS_WDKS", "KS_WDKS Log");
                }
                Console.Read();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the installer goes on as if Install succeeded.
                MessageBox.Show("Ошибка установки!!!  " + ex.ToString());
            }
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
