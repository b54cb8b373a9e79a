/*
 * Holds one user's database connection settings and per-user page preferences. Static members act
 * on the instance cached under "uid" in WSCache. Current reads and replaces that instance.
 * ConnString, CmdTimeout and FlagsScripts fall back to fixed defaults when nothing is cached. Page
 * preferences are one pipe-separated string, loaded lazily from a per-user file in the TEMP folder
 * and kept on the cached instance. The numeric accessors split that string and fall back to
 * app-setting defaults. Folders are mapped from the current request and created on demand, so most
 * static members need an active HTTP request.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Xml.Serialization;
using System.IO;

namespace WebDKS
{
    [Serializable]
    public class UserID
    {
        private const string TEMP_DIR_NAME = "TEMP";
        #region privates
        private bool m_poolingEnabled;
        private bool m_actXDictionary;
        private string[] m_disabledUsers;
        private string m_realServerAddress;
        private string m_name;
        private string m_password;
        private string m_dataServer;
        private string m_dataBase;
        private string m_reportDir;
        private string m_tempFolder;
        private string m_flagsScripts;
        /// <summary>
        /// Starts empty because UserAccount treats an empty value as "not loaded yet".
        /// </summary>
        private string m_userAccount = "";
        private string m_repGen;
        /// <summary>
        /// Holds the pipe-separated page settings that DocumentsInPages loads. A null value
        /// triggers loading from file.
        /// </summary>
        private string m_documentsInPages;
        private int m_connectionTimeout;
        private int m_commandTimeout;
        private int m_repGenFormat;
        private int m_operNewsRefreshInterval;
        #endregion
        #region constructors
        /// <summary>
        /// Leaves every field at its default, including the temp folder path that the other
        /// constructor computes.
        /// </summary>
        public UserID()
        {
        }

        public UserID(string name, string password, string dataServer, string dataBase, int connectionTimeout,
                       int commandTimeout, bool poolingEnabled, bool actXDictionary, string reportDir, string reportGenerator, int reportFormat)
        {
            m_name = name;
            m_password = password;
            m_dataServer = dataServer;
            m_dataBase = dataBase;
            m_connectionTimeout = connectionTimeout;
            m_commandTimeout = commandTimeout;
            m_poolingEnabled = poolingEnabled;
            m_actXDictionary = actXDictionary;
            m_reportDir = reportDir;
            m_repGen = reportGenerator;
            m_repGenFormat = reportFormat;
            // TempFolder needs a current HTTP request. It logs and rethrows on failure, so this
            // constructor throws outside a request.
            m_tempFolder = TempFolder;
        }
        #endregion

        #region properties
        public bool ActXDictionary
        {
            get { return m_actXDictionary; }
            set { m_actXDictionary = value; }
        }        
        /// <summary>
        /// The XmlIgnore members are skipped by XML serialization. This is why McubUserID sets Name
        /// and Password from app settings after deserializing.
        /// </summary>
        [XmlIgnore]
        public int MaxUsers { get; set; }
        [XmlIgnore]
        public string RealServerAddress
        {
            get { return m_realServerAddress; }
            set { m_realServerAddress = value; }
        }

        [XmlIgnore]
        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        [XmlIgnore]
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        public string ReportDir
        {
            get { return m_reportDir; }
            set { m_reportDir = value; }
        }

        public string RepGen
        {
            get { return m_repGen; }
            set { m_repGen = value; }
        }

        public int RepGenFormat
        {
            get { return m_repGenFormat; }
            set { m_repGenFormat = value; }
        }

        public string DataServer
        {
            get { return m_dataServer; }
            set { m_dataServer = value; }
        }

        public string DataBase
        {
            get { return m_dataBase; }
            set { m_dataBase = value; }
        }

        public int ConnectionTimeout
        {
            get { return m_connectionTimeout; }
            set { m_connectionTimeout = value; }
        }

        public int CommandTimeout
        {
            get { return m_commandTimeout; }
            set { m_commandTimeout = value; }
        }

        public bool PoolingEnabled
        {
            get { return m_poolingEnabled; }
            set { m_poolingEnabled = value; }
        }

        public string FlagScripts
        {
            get { return m_flagsScripts; }
            set { m_flagsScripts = value; }
        }

        public int OperNewsRefresh
        {
            get { return m_operNewsRefreshInterval; }
            set { m_operNewsRefreshInterval = value; }
        }

        public string[] DisabledUsers
        {
            get { return m_disabledUsers; }
            set { m_disabledUsers = value; }
        }
        
        public string TempFolderS
        {
            get { return m_tempFolder; }
            set { m_tempFolder = value; }
        }
        #endregion

        #region overrides
        public override string ToString()
        {
            // The password is replaced by a fixed mask so this text can go into logs.
            return string.Format("user:[{0}] password:[{1}] server:[{2}] database:[{3}] timeout:[{4}] pooling:[{5}]",
                                  m_name, "********", m_dataServer, m_dataBase, m_connectionTimeout, m_poolingEnabled);
        }
        #endregion

        /// <summary>
        /// Connection string for this user
        /// </summary>
        /// <value>string</value>
        public string ConnectionString
        {
            get
            {
                // The boolean is formatted as "True" or "False", giving for example "Pooling =
                // True; Connect Timeout=30".
                return string.Format("server = {0}; uid = {1}; pwd = {2}; database = {3}; Pooling = {4}; Connect Timeout={5}",
                                     DataServer, Name, Password, DataBase, PoolingEnabled, ConnectionTimeout);
            }
        }

        public static UserID GetUID()
        {
            // Reads the same cache entry as the Current getter.
            return WSCache.Get("uid") as UserID;
        }

        #region static
        /// <summary>
        /// Static connection string
        /// </summary>
        /// <value>string</value>
        public static string ConnString
        {
            get
            {
                if (Current != null)
                    return Current.ConnectionString;
                return null;
            }
        }
        #endregion

        #region static
        /// <summary>
        /// Static current UserID object
        /// </summary>
        public static UserID Current
        {
            get
            {
                return WSCache.Get("uid") as UserID;
            }

            set
            {
                WSCache.Set(value, "uid");
            }
        }

        #endregion

        public static int CmdTimeout
        {
            get
            {
                if (Current != null)
                    return Current.CommandTimeout;
                // Used only when no user is cached.
                return 100000;
            }
        }

        public static string FlagsScripts
        {
            get
            {
                if (Current != null)
                    return Current.FlagScripts;
                return "";
            }
        }

        public string UserAccount
        {
            get
            {
                // Caches the first non-empty result. If the query returns null, the value stays
                // empty, and the query runs again on the next read.
                if (m_userAccount.Length != 0) return m_userAccount;
                return m_userAccount = SQLCommon.ExecuteScalar(ConnectionString, "select da.code + ' - ' + dd.name from dictionary_department dd, dictionary_accounts da where da.link = dd.main_link and dd.link = dbo.GetOwnDepLink()") ?? string.Empty;
            }
        }

        public static string TempFolder
        {
            get
            {
                try
                {
                    // MapPath resolves TEMP against the current request's folder. Dropping an
                    // ajaxpro path segment in either separator style makes requests served from
                    // that subfolder map to the same TEMP folder as other pages.
                    string d = HttpContext.Current.Server.MapPath(TEMP_DIR_NAME).Replace(@"\ajaxpro\", @"\").Replace("/ajaxpro/", "/");
                    if (!Directory.Exists(d))
                    {
                        Directory.CreateDirectory(d);
                    }
                    return d;
                }
                catch (Exception e)
                {
                    Logger.ERROR("TempFolder error: "+e.Message);
                    // The error is logged and then rethrown, so callers still see the failure.
                    throw;
                }
            }
        }

        public static string LogFolder
        {
            get
            {
                // Only the backslash form of the ajaxpro segment is removed here. There is no try
                // block, so errors go straight to the caller.
                string d = HttpContext.Current.Server.MapPath("LOGS").Replace(@"\ajaxpro\", @"\");
                if (!Directory.Exists(d))
                {
                    Directory.CreateDirectory(d);
                }
                return d;
            }
        }

        // создает папку для экспорта html-обзоров
        public static string TempSubFolder(string subFulder)
        {
            try
            {
                // Joined with a backslash under TempFolder, which is created first if missing.
                string d = string.Format("{0}\\{1}", TempFolder, subFulder);
                if (!Directory.Exists(d))
                {
                    Directory.CreateDirectory(d);
                }
                return d; 
            }
            catch (Exception e)
            {
                Logger.ERROR("TempSubFolder error: "+e.Message);
                throw;
            }
        }
        public static bool NumberingRows
        {
            get
            {
                string[] a = DocumentsInPages().Split('|');
                try
                {
                    // Reads the fifth field. With exactly four fields the length check passes,
                    // a[4] throws, and the catch returns false. The three-field default string
                    // gives false through the length check.
                    return a.Length > 3 && Convert.ToInt32(a[4]) == 1;
                }
                catch
                {
                    return false;
                }
            }
        }
        static private int DefaultDocsInDocList
        {
            get
            {
                int x;
                int.TryParse(ConfigurationManager.AppSettings["defaultDocsInDocList"], out x);
                // A missing, non-numeric, zero or negative setting falls back to 20.
                return x <= 0 ? 20 : x;
            }
        }
        public static int DocsInDocList()
        {
            string[] a = DocumentsInPages().Split('|');
            try
            {
                // Takes the first field. For "30|15|10" this returns 30. A non-numeric field goes
                // to the configured default.
                return Convert.ToInt32(a[0]);
            }
            catch
            {
                return DefaultDocsInDocList;
            }
        }
        static private int DefaultDocsInDictionary
        {
            get
            {
                int x;
                int.TryParse(ConfigurationManager.AppSettings["defaultDocsInDictionary"], out x);
                return x <= 0 ? 20 : x;
            }
        }
        public static int DocsInDictionary()
        {
            string[] a = DocumentsInPages().Split('|');
            try
            {
                // Takes the second field. For "30|15|10" this returns 15.
                return Convert.ToInt32(a[1]);
            }
            catch
            {
                return DefaultDocsInDictionary;
            }
        }
        static private int DefaultDocsInEditReport
        {
            get
            {
                int x;
                int.TryParse(ConfigurationManager.AppSettings["defaultDocsInEditReport"], out x);
                return x <= 0 ? 20 : x;
            }
        }
        public static int DocsInEditReport()
        {
            string[] a = DocumentsInPages().Split('|');
            try
            {
                // Takes the third field. For "30|15|10" this returns 10.
                return Convert.ToInt32(a[2]);
            }
            catch
            {
                return DefaultDocsInEditReport;
            }
        }
        public static int RowHeightInEditReport() //   высота выбора отчетов
        {
            string[] a = DocumentsInPages().Split('|');
            try
            {
                // Strings with fewer than four fields, including the three-field default, give 20.
                return a.Length > 3 ? Convert.ToInt32(a[3]) : 20;
            }
            catch
            {
                return 20;
            }
        }

        public static string DocumentsInPages()
        {
            // Throws if no user is cached, because Current is dereferenced without a null check.
            string a = Current.m_documentsInPages;
            if (Utils.IsStringEmpty(a))
            {
                // The defaults are built first. If the per-user settings file exists, its whole
                // contents replace them.
                a = string.Format("{0}|{1}|{2}", DefaultDocsInDocList, DefaultDocsInDictionary, DefaultDocsInEditReport);
                // The file name is built from the cached user's Name, so each login has its own
                // settings file in TEMP.
                string settingsFile = TempFolder + "/UserSettings_" + GetUID().Name + ".nst";
                FileInfo fi = new FileInfo(settingsFile);
                if (fi.Exists)
                {
                    FileStream f = new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    StreamReader t = new StreamReader(f);
                    a = t.ReadToEnd();
                    t.Close();
                    f.Close();
                }
                Current.m_documentsInPages = a;
                Current.m_documentsInPages = a;
                // The loaded string is also stored in WSCache under a separate key.
                WSCache.Set(a, "DocumentsInPage");
            }
            return a;
        }

        public static void SaveSettingsDocsInPage(string diDl, string diD, string diEr, string diRh, string diNr)
        {
            try
            {
                // If any of the five values is empty, the method does nothing and raises no error.
                if (diDl != "" && diD != "" && diEr != "" && diRh != "" && diNr != "")
                {
                    string a = string.Format("{0}|{1}|{2}|{3}|{4}", diDl, diD, diEr, diRh, diNr);
                    string tempPath = TempFolder + "/UserSettings_" + GetUID().Name + ".nst";
                    // FileMode.Create truncates an existing file, so the stored string is always
                    // exactly these five fields.
                    FileStream f = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    StreamWriter t = new StreamWriter(f);
                    t.Write(a);
                    t.Close();
                    f.Close();
                    // Updating the cached instance means the next DocumentsInPages call uses the
                    // new values without rereading the file.
                    Current.m_documentsInPages = a;
                    Current.m_documentsInPages = a;
                }
            }
            catch (Exception e)
            {
                Logger.ERROR("SaveSettingsDocsInPage error: " + e.Message);
                throw;
            }
        }

        public static UserID McubUserID
        {
            get
            {
                // Reads ProjectSettings.xml again on every access, relative to the current
                // request's folder, and returns a new instance each time.
                UserID uid = Utils.DeserializeUserID(HttpContext.Current.Server.MapPath(@"Settings\ProjectSettings.xml"));
                // Name and Password are XmlIgnore, so they come from the mcubLogin and
                // mcubPassword app settings instead of the XML file.
                uid.Name = ConfigurationManager.AppSettings["mcubLogin"];
                uid.Password = ConfigurationManager.AppSettings["mcubPassword"];
                return uid;
            }
        }

        public static void UseMcubUserID()
        {
            // Replaces the cached user, so ConnString, CmdTimeout and the other static members
            // then use these settings.
            Current = McubUserID;
        }
    }
}
