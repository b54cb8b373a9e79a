/*
 * Builds a printable report for the document whose code, link and node are held in WSCache, then
 * sends the browser to the result. Page_Load asks the database for the generator kind. "0" runs
 * excelGenerate: the report tables become DBF files plus v_report.ini in a per-session folder,
 * these are zipped with the template, the MODULES folder and the workbook, and the browser is
 * redirected to CallExcl.aspx with the zip URLs. Any other value runs dllGenerate: Repmaker fills
 * a converted template with the print dataset, and the browser is redirected to the single output
 * or shown a list of books. The DBF helpers share m_pathDbf, m_pathOut, oc1, templName1 and
 * m_repmakerName, so excelGenerate must set these before it calls exportDataDbf, exportNastrDbf,
 * exportSklonDbf, generateIni and packFiles in that order.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;

using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using Keysystems.Repmaker;
using Microsoft.ApplicationBlocks.Data;
using Excel.Data;
using System.Text;
using static ReportMaker.Lib;
using Keysystems.CellConvert;



namespace WebDKS
{
  public partial class Report1 : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
  {
    /// <summary>
    /// Field initializers read HttpContext.Current, so the page must be constructed during a
    /// request. excelGenerate replaces this template folder with UserID.Current.ReportDir before
    /// packFiles zips from it.
    /// </summary>
    private string m_pathTempl = System.Web.HttpContext.Current.Server.MapPath("") + "\\new_rep\\"; //путь к папке с шаблонами относительно web
    /// <summary>
    /// excelGenerate narrows this to a per-session subfolder. exportDataDbf empties that subfolder,
    /// and packFiles then writes the four zips into it.
    /// </summary>
    private string m_pathOut = System.Web.HttpContext.Current.Server.MapPath("") + "\\out\\"; //путь к папке с подготовленными файлами на выдачу
    /// <summary>
    /// excelGenerate narrows this to a per-session subfolder before any DBF work. The ODBC
    /// connection oc1, the provider connection strings, v_report.ini and sss.dsn all point at that
    /// narrowed value.
    /// </summary>
    private string m_pathDbf = System.Web.HttpContext.Current.Server.MapPath("") + "\\DBF\\"; //путь к папке с DBF на пользователе,офисной папки
    /// <summary>
    /// The server never reads or writes this folder. It is only written into cells A2 and C2 of
    /// v_report.ini and passed to CallExcl.aspx as instpath and as the prefix of the bas module
    /// path.
    /// </summary>
    private string _instPath = @"c:\client_Svod\"; //офисный путь для работы отчетов
    /// <summary>
    /// Workbook name without its extension, taken from Query_RepMaker in excelGenerate. packFiles
    /// zips &lt;name&gt;.xls into &lt;name&gt;.zip, and the redirect passes that zip as start.
    /// </summary>
    private string m_repmakerName = "";
    /// <summary>
    /// The system directory is cut after its first backslash, keeping only the drive root. For
    /// example, C:\Windows\System32 gives C:\, and the result is C:\program files\common
    /// files\odbc\data sources. WriteDsn writes sss.dsn here, and saveDS1 names that file as
    /// FILEDSN.
    /// </summary>
    private string dsnPath = System.Environment.SystemDirectory.Substring(0, System.Environment.SystemDirectory.IndexOf('\\') + 1) + @"program files\common files\odbc\data sources";
    /// <summary>
    /// Public URL of the session out folder, ending in a slash. excelGenerate builds it, and every
    /// zip name in the CallExcl.aspx query is appended to it.
    /// </summary>
    private string pathOut1 = "";
    /// <summary>
    /// Template base name without .xlt, set by generateIni. packFiles and the redirect both read
    /// it, so generateIni must run before them.
    /// </summary>
    private string templName1 = "";
    /// <summary>
    /// Null until excelGenerate composes it from code, link and nodelink. CurDoc uses it as its
    /// WSCache key, so CurDoc must not be touched earlier.
    /// </summary>
    private string m_editReportSession;
    /// <summary>
    /// Generator code read from WSCache in Page_Load. It is part of the Properties_&lt;code&gt;
    /// cache key and of the CurDoc key.
    /// </summary>
    private string code;
    /// <summary>
    /// Document link read from WSCache. It is formatted into the SQL text of the database calls on
    /// both paths and passed to Document and to RO_VIEW_FORM14_NASTR.
    /// </summary>
    private string link;
    /// <summary>
    /// Formatted as the second argument of both RN_PRINT_SVOD calls in dllGenerate; the DBF path
    /// does not read it.
    /// </summary>
    private string delEmptyRow;
    private string nodelink;
    /// <summary>
    /// ODBC connection to the session DBF folder through the dBase driver, built but not opened in
    /// excelGenerate. The exporters open and close it many times. insertIntoCNastr expects it to be
    /// open already.
    /// </summary>
    private OdbcConnection oc1;

    /// <summary>
    /// Writes sss.dsn into dsnPath as a file DSN for the dBase driver, with DefaultDir and DBQ
    /// pointing at the current m_pathDbf. It must therefore run after excelGenerate narrows that
    /// folder. saveDS1 calls it before its first Open. Any exception, such as missing write access
    /// to the data sources folder, is logged and swallowed, so the caller goes on with whatever
    /// sss.dsn already exists.
    /// </summary>
    public void WriteDsn()
    {
        try
        {
            // CreateText truncates an existing sss.dsn, so the file always holds the folder of the
            // most recent call.
            FileInfo sdsn = new FileInfo(dsnPath + "\\sss.dsn");
            StreamWriter leSDsn = sdsn.CreateText();
            leSDsn.WriteLine("[ODBC]");
            leSDsn.WriteLine("DRIVER=Driver do Microsoft dBase (*.dbf)");
            leSDsn.WriteLine("UID=admin");
            leSDsn.WriteLine("UserCommitSync=Yes");
            leSDsn.WriteLine("Threads=3");
            leSDsn.WriteLine("Statistics=0");
            leSDsn.WriteLine("SafeTransactions=0");
            leSDsn.WriteLine("PageTimeout=5");
            leSDsn.WriteLine("MaxScanRows=8");
            leSDsn.WriteLine("MaxBufferSize=2048");
            leSDsn.WriteLine("FIL=dBase 5.0");
            leSDsn.WriteLine("DriverId=533");
            leSDsn.WriteLine("Deleted=0");
            leSDsn.WriteLine(String.Format("DefaultDir={0}", m_pathDbf));

            leSDsn.WriteLine(String.Format("DBQ={0}", m_pathDbf));
            leSDsn.WriteLine("CollatingSequence=ASCII");
            leSDsn.Close();
        }
        catch (Exception err)
        {
            string msg = String.Format("Ошибка при записи DSN<br>{0}", err.Message);
            Logger.ERROR(msg, err);
        }
    }

    /// <summary>
    /// The Document lives in WSCache under m_editReportSession rather than in a field, so the key
    /// must be set before either accessor is used. The getter yields null when the entry is missing
    /// or is not a Document.
    /// </summary>
    public Document CurDoc
    {
        set { WSCache.Set(value, m_editReportSession); }
        get { return WSCache.Get(m_editReportSession) as Document; }
    }
   
    protected void Page_Load(object sender, EventArgs e)
    {
        // Turns off response caching so every request regenerates the report instead of serving a
        // stored page.
        Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        code = WSCache.Get("code") as string; // код генератора
        // link must be present in WSCache, because ToString is called on the entry directly. The
        // other three values are read with as string and may come back null.
        link = WSCache.Get("link").ToString(); // ссылка на док
        delEmptyRow = WSCache.Get("delEmptyRow") as string; // 1 - удалить пустые строки, 0 - не удалять
        nodelink = WSCache.Get("nodeLink") as string; // ссылка на узел шаблона
        
        WSCache.Set(code, "erDocCode");
        WSCache.Set(link, "erDocLink");
        // rn_get_print_generator returns the generator kind for this document as a trimmed string.
        // "0" selects the DBF path; any other value is handed to dllGenerate as its format code.
        string repType = SqlHelper.ExecuteScalar(UserID.Current.ConnectionString, CommandType.Text, String.Format("select dbo.rn_get_print_generator({0})", link), UserID.Current.CommandTimeout).ToString().Trim();

        // Object properties are cached per generator code under Properties_<code>. On a miss they
        // are loaded once and stored, so later requests with the same code reuse the loaded
        // object.
        ObjectProperties prop = WSCache.Get("Properties_"+code) as ObjectProperties;
        if (prop == null)
        {
            prop = ObjectProperties.GetObjectProperty(code);
            WSCache.Set(prop, "Properties_" + code);
        }
       
        if (repType == "0")
        {
            excelGenerate();
        }
        else
        {
            dllGenerate(repType);
        }

    }

    /// <summary>
    /// Produces the report with Repmaker. RN_PRINT_SVOD is called twice, differing only in the
    /// third argument: 1 gives the full dataset passed as data, and 0 gives the table kept as
    /// nastr. The template named by rn_get_name_shablon is converted to a dataset. repType then
    /// picks the output: "3" or "0" for HTML, "1" for the excel subfolder, "2" for the TEMP folder.
    /// A repType outside these four writes nothing.
    /// </summary>
    private void dllGenerate(string repType)
    {
        // The whole dataset from this call becomes the data argument of ReportGenerate. From the
        // second call, which passes 0 instead of 1, only the first table is kept.
        DataSet ds = SqlHelper.ExecuteDataset(UserID.Current.ConnectionString, CommandType.Text, String.Format("exec RN_PRINT_SVOD    {0},{1},1,0", link, delEmptyRow), UserID.Current.CommandTimeout);
        Repmaker rm = new Repmaker();
        // Physical output folder. Its URL twin on the next line lets result paths be turned into
        // links by swapping this prefix, so the two must name the same place.
        string reportPath = HttpContext.Current.Server.MapPath("")  + "\\temp\\report\\";
        string reportUrl = UserID.Current.RealServerAddress + "temp/report/";
        DataTable nastr = SqlHelper.ExecuteDataset(UserID.Current.ConnectionString, CommandType.Text,
                                                       String.Format("exec RN_PRINT_SVOD    {0},{1},0,0", link,
                                                                     delEmptyRow), UserID.Current.CommandTimeout).
            Tables[0];

        // The template file name is appended to ReportDir with leading and trailing backslashes
        // trimmed from ReportDir. For example, R:\rep\ and a.xls give R:\rep\a.xls.
        string reportName = SqlHelper.ExecuteScalar(UserID.Current.ConnectionString, CommandType.Text, String.Format("select dbo.rn_get_name_shablon({0})", link), UserID.Current.CommandTimeout).ToString().Trim();
        CellConvert cConv;
        DataSet rmt;
        try
        {
            cConv = new CellConvert();
            // ConvertToDataSet reads the template file into a DataSet that ReportGenerate uses as
            // the layout.
            rmt = cConv.ConvertToDataSet(UserID.Current.ReportDir.Trim(new char[] { '\\' }) + "\\" + reportName);
        }
        catch (Exception ex)
        {
            Logger.ERROR(String.Format("Ошибка при чтении шаблона из файла {0} в датасет", (UserID.Current.ReportDir.Trim(new char[] { '\\' }) + "\\" + reportName)), ex);
            // Rethrows after logging the full path, so a missing or unreadable template aborts the
            // request before any output is written.
            throw;
        }
        // Page_Load calls this method only when repType is not "0", so in practice "3" is what
        // selects HTML here.
        switch (repType)
        {
            case "0": // по настройке в базе не нашли формат - ставим HTML
            case "3":
                Logger.DEBUG(repType != "0" ? "Формат генерируемых отчётов - HTML." : "Настройка 'Формат генерируемых отчётов' в базе не найдена. Используем HTML формат.");
                rm.reportType = 4;
                
                List<string> resList;
                try
                {
                    // ReportGenerate returns the list of produced file paths. If it throws, the
                    // protocol text is logged and written to the response, and the method returns
                    // without redirecting.
                    resList = rm.ReportGenerate(rmt, ds, nastr, reportPath, reportUrl, reportName);
                    Logger.DEBUG(rm.protocol.ToString());
                }
                catch (Exception ex)
                {
                    Logger.ERROR(string.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.", reportPath, reportUrl), ex);
                    Logger.ERROR("Протокол:" + rm.protocol);
                    Response.Write(rm.protocol.ToString());
                    return;
                }
                
                // More than one file means the report was split into books. Each physical path is
                // mapped to a URL by swapping the reportPath prefix for reportUrl and turning
                // backslashes into slashes. For example, <reportPath>r\b_2.htm becomes
                // <reportUrl>r/b_2.htm. The links are listed as Книга1, Книга2 and so on.
                if (resList.Count > 1)
                {
                    // Clear discards anything already buffered, so the page holds only the notice
                    // and the links.
                    Response.Clear();
                    Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                    int cnt = 0;
                    foreach (string resFile in resList)
                    {
                        cnt++;
                        string urlFile = resFile.Replace(reportPath, reportUrl).Replace('\\', '/');
                        Response.Write(string.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>", urlFile, cnt));
                    }
                }
                else
                {
                    // With a single result, a leading '#' marks an error code, which
                    // getErrorMessage turns into text; any other value is a file path to redirect
                    // to. An empty list throws at resList[0].
                    string res = resList[0];
                    if (res.StartsWith("#"))
                    {
                        Response.Write(rm.getErrorMessage(res));
                    }
                    else
                    {
                        Response.Redirect(res.Replace(reportPath, reportUrl));
                    }
                }
                break;
            case "1":
                Logger.DEBUG("Формат генерируемых отчётов - Excel.");
                rm.reportType = 1;
               
                // Spreadsheet output goes to an excel subfolder, created on first use. Its URL
                // gets the matching excel/ suffix, so the prefix swap still lines up.
                DirectoryInfo di = new DirectoryInfo(reportPath + "excel\\");
                if (!di.Exists)
                {
                    di.Create();
                }
                try
                {
                    resList = rm.ReportGenerate(rmt, ds, nastr, reportPath + "excel\\", reportUrl + "excel/", reportName);
                    Logger.DEBUG(rm.protocol.ToString());
                }
                catch (Exception ex)
                {
                    Logger.ERROR(string.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.", reportPath + "excel\\", reportUrl + "excel/"), ex);
                    Logger.ERROR(string.Format("Протокол:{0}", rm.protocol));
                    Response.Write(rm.protocol.ToString());
                    return;
                }
                // Same split-into-books listing as the HTML branch. The mapping uses the outer
                // reportPath and reportUrl, which are prefixes of the excel subfolder paths.
                if (resList.Count > 1)
                {
                    Response.Clear();
                    Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                    int cnt = 0;
                    foreach (string resFile in resList)
                    {
                        cnt++;
                        string urlFile = resFile.Replace(reportPath, reportUrl).Replace('\\', '/');
                        Response.Write(string.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>", urlFile, cnt));
                    }
                }
                else
                {
                    string res = resList[0];
                    if (res.StartsWith("#"))
                    {
                        Response.Write(rm.getErrorMessage(res));
                    }
                    else
                    {
                        // Backslashes are turned into slashes after the prefix swap, so a file
                        // under a nested folder still gives a valid URL.
                        string urlFile = res.Replace(reportPath, reportUrl).Replace('\\','/');
                        Response.Redirect(urlFile);
                    }
                }
                break;
            case "2":
                Logger.DEBUG("Формат генерируемых отчётов - Open Office.");
                rm.reportType = 2;
                // This branch generates into the folder named by the TEMP environment variable,
                // which has no URL. A single result is therefore copied into reportPath and served
                // from there.
                string reportPath1 = System.Environment.GetEnvironmentVariable("TEMP");
                try
                {
                    resList = rm.ReportGenerate(rmt, ds, nastr, reportPath1, reportUrl, reportName);
                    Logger.DEBUG(rm.protocol.ToString());
                }
                catch (Exception ex)
                {
                    Logger.ERROR(string.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.", reportPath1, reportUrl), ex);
                    Logger.ERROR("Протокол:" + rm.protocol);
                Response.Write(rm.protocol.ToString());
                return;
                }
                if (resList.Count > 1)
                {
                    Response.Clear();
                    Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                    int cnt = 0;
                    foreach (string resFile in resList)
                    {
                        cnt++;
                        string urlFile = resFile.Replace(reportPath, reportUrl).Replace('\\', '/');
                        Response.Write(string.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>", urlFile, cnt));
                    }
                }
                else
                {
                    string res = resList[0];
                    if (res.StartsWith("#"))
                    {
                        Response.Write(rm.getErrorMessage(res));
                    }
                    else
                    {
                        // File.Copy throws if a file with the same name already exists in
                        // reportPath, so a repeated name stops the request before the redirect.
                        FileInfo fiTmp = new FileInfo(res);
                        File.Copy(res, reportPath + "\\" + fiTmp.Name);
                        Response.Redirect(reportUrl + "/" + fiTmp.Name);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Runs the DBF path. It narrows the working folders to the session, builds oc1, applies the
    /// cached print options and creates the Document. It then writes the DBF files and the ini,
    /// zips everything and redirects to CallExcl.aspx. The order matters: exportDataDbf clears both
    /// folders and renames the report tables, the c_data reads then depend on that renaming,
    /// generateIni sets templName1, and packFiles needs both templName1 and m_repmakerName.
    /// </summary>
    private void excelGenerate()
    {
        // Templates come from the user's ReportDir instead of the web-folder default, and
        // packFiles zips the .xlt, the MODULES folder and the .xls from here.
        m_pathTempl = UserID.Current.ReportDir;
        // Session.SessionID gives each session its own out and DBF subfolders, created just below
        // if missing, so concurrent users do not share files.
        m_pathOut = HttpContext.Current.Server.MapPath("") + "\\out\\" + Session.SessionID + "\\";
        m_pathDbf = HttpContext.Current.Server.MapPath("")+ "\\DBF\\" + Session.SessionID + "\\";
        pathOut1 = UserID.Current.RealServerAddress + "/out/" + Session.SessionID + "/";
        if (!Directory.Exists(m_pathDbf))
        {
            Directory.CreateDirectory(m_pathDbf);

        }
        if (!Directory.Exists(m_pathOut))
        {
            Directory.CreateDirectory(m_pathOut);
        }
        // Driver settings are assembled as text. strC, built next, embeds ss together with
        // DefaultDir and DBQ pointing at the session DBF folder, and ends with the Driver={...}
        // key that OdbcConnection uses. ss on its own is only logged.
        string ss = "DRIVER=Driver do Microsoft dBase (*.dbf);UID=admin;UserCommitSync=Yes;Threads=3;Statistics=0;SafeTransactions=0;PageTimeout=5;MaxScanRows=8;MaxBufferSize=2048;FIL=dBase 5.0;DriverId=533;Deleted=0;" +
              String.Format("DefaultDir={0}", m_pathDbf) +
              String.Format("DBQ={0}", m_pathDbf) + "CollatingSequence=ASCII";
        Logger.DEBUG("st: " + ss); 
        string strC = String.Format("CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir={0};{1};DriverId=533;DBQ={0};Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;", m_pathDbf, ss) + "Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";
        Logger.DEBUG("strC: " + strC);
        // Constructing the connection does not open it; each exporter opens and closes oc1 itself.
        oc1 = new OdbcConnection(strC);

        
        // Key for CurDoc. For example, code 5, link 120 and node 7 give EditReport_5_120_7.
        // Session.Remove is later called with the same key.
        m_editReportSession = "EditReport_" + code + "_" + link + "_" + nodelink;
        #region Установка настроек печати по умолчанию
        // Print options are cached per document as PrintOptions_<link>. WSCache entry printOptions
        // holds overrides as a comma list of code^value pairs.
        DataSet dsPrintOptions = WSCache.Get(String.Format("PrintOptions_{0}", link)) as DataSet;        
        // printOptions must be present in WSCache, because ToString is called on it directly.
        string[] printop = WSCache.Get("printOptions").ToString().Split(',');
        if (dsPrintOptions != null)
        {
            // For each row of the second table, every override whose code matches CODE replaces
            // VALUE. For example, ORIENT^2,COPIES^3 sets VALUE to 3 in the row whose CODE is
            // COPIES. Empty items and items without '^' are skipped, and a later pair for the same
            // code wins.
            foreach (DataRow row in dsPrintOptions.Tables[1].Rows)
            {
                // Doubles single quotes in NAME on every row, so a'b becomes a''b.
                row["NAME"] = String.Format("{0}", row["NAME"]).Replace("'", "''");
                foreach (string top in printop)
                {
                    if (!Utils.IsStringEmpty(top))
                    {
                        string[] elem = top.Split('^');

                        if (elem.Length >= 2)
                        {
                            if (Utils.IsStringsEqual(row["CODE"], elem[0]))
                            {
                                row["VALUE"] = elem[1];
                            }
                        }
                    }
                }

            }
        }
        #endregion
        // The Document is built with the adjusted print options and stored through CurDoc, which
        // relies on m_editReportSession set above.
        CurDoc = new Document(link, code, nodelink, Report.TIP.PRINT, "", "", dsPrintOptions);
        string modul;
        // report.Values supplies REP_HEAD, the REP_TABLE* tables and REP_NASTR. exportDataDbf
        // renames tables of this same DataSet in place, which is why the c_data reads further down
        // find a table.
        using (DataSet ds = CurDoc.report.Values)
        {
            // A REP_HEAD Object value beginning with form14_edit, in any case, switches to the
            // form-14 layout. Every REP_TABLE* table is dropped and replaced by a single
            // REP_TABLE_1 from RO_VIEW_FORM14_NASTR, and exportDataDbf then keeps all columns.
            bool flag = ds.Tables["REP_HEAD"].Rows[0]["Object"].ToString().ToLower().IndexOf("form14_edit") == 0;
            if (flag)
            {
                // The index advances only when nothing was removed, because Remove shifts later
                // tables down. With [REP_HEAD, REP_TABLE_1, REP_TABLE_2], i moves to 1, both REP
                // tables are removed at i = 1, and the loop ends with Count = 1.
                for (int i = 0; i < ds.Tables.Count; )
                {
                    var dt = ds.Tables[i];
                    if (dt.TableName.ToLower().IndexOf("rep_table") == 0)
                    {
                        ds.Tables.Remove(dt);
                        continue;
                    }
                    i++;
                }
                using (var ds1 = SqlHelper.ExecuteDataset(UserID.GetUID().ConnectionString, CommandType.Text, string.Format("dbo.RO_VIEW_FORM14_NASTR {0}, NULL, 1, 1", link), UserID.CmdTimeout, UserID.FlagsScripts))
                {
                    ds1.Tables[0].TableName = "REP_TABLE_1";
                    // Copy is needed because a DataTable can belong to only one DataSet, and ds1
                    // is disposed when the using block ends.
                    ds.Tables.Add(ds1.Tables[0].Copy());
                }
            }
            
            #region Генерация файлов для Excel
            // exportDataDbf must come first: it clears the session folders and renames REP_HEAD to
            // c_data. exportNastrDbf and the reads below both use c_data.
            exportDataDbf(ds, flag, link);
            exportNastrDbf(ds);
            string str = UserID.Current.ConnectionString;
            exportSklonDbf(str);
            // Query_Report must contain .xlt, which generateIni cuts at. Query_RepMaker is cut at
            // its first .xls in any case, so Report.XLSX becomes Report.
            string templ = ds.Tables["c_data"].Rows[0]["Query_Report"].ToString().Trim();
            m_repmakerName = ds.Tables["c_data"].Rows[0]["Query_RepMaker"].ToString().Trim();
            if (m_repmakerName.ToLower().IndexOf(".xls") > -1)
            {
                m_repmakerName = m_repmakerName.Substring(0, m_repmakerName.ToLower().IndexOf(".xls"));
            }
            // A non-empty Query_Add_Module is passed as bas in the redirect, prefixed with
            // <instpath>modules\.
            modul = ds.Tables["c_data"].Rows[0]["Query_Add_Module"].ToString().Trim();
            generateIni(templ);
            packFiles();
                
            #endregion
            
          
        }
        
        Session.Remove(m_editReportSession);
        // Both redirects carry the same four zip URLs, each pathOut1 plus a zip name. They differ
        // only in bas, which stays empty when no add-on module is configured.
        if (modul != "")
        {
            Response.Redirect(String.Format("CallExcl.aspx?instpath={0}&start={1}&xlt={2}&modules={3}&data={4}&bas={5}&rapath={6}&raname={7}", _instPath,  pathOut1 + m_repmakerName + ".zip", pathOut1 + templName1 + ".zip", pathOut1 + "modules.zip", pathOut1 + "v_report.zip", _instPath + "modules\\" + modul, "", ""));
        }
        else
        {
            Response.Redirect(String.Format("CallExcl.aspx?instpath={0}&start={1}&xlt={2}&modules={3}&data={4}&bas={5}&rapath={6}&raname={7}", _instPath,  pathOut1 + m_repmakerName + ".zip", pathOut1 + templName1 + ".zip", pathOut1 + "modules.zip", pathOut1 + "v_report.zip", "", "", ""));
        }
        
    }

    /// <summary>
    /// Copies the whole dictionary_sklon table into sklon.dbf. The table is created through oc1
    /// with column names cut to ten characters and de-duplicated. Each row is inserted as literal
    /// SQL. Finally the file is rewritten with header byte 29 set and, when needed, its records
    /// converted. The method relies on the session folder and oc1 prepared by excelGenerate.
    /// </summary>
    private void exportSklonDbf(string conStr)
    {
        DataSet cds = SQLCommon.ExecuteDataSet(conStr, "select * from dictionary_sklon");
        // The name sklon becomes both the DBF file name and the table name used by the inserts.
        cds.Tables[0].TableName = "sklon";
        #region Подключение
        OleDbConnection myConn = new OleDbConnection(
    @"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
    @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
    @"Encrypt Password=False"
    );
        // The provider connection is opened once with MACHINE collation and closed, then switched
        // to RUSSIAN collation for the later opens through cm.
        myConn.Open();
        myConn.Close();
        myConn.ConnectionString =
    @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
    @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
    @"Encrypt Password=False";

        OleDbCommand cm = new OleDbCommand();
        OdbcCommand cm1 = new OdbcCommand();
        OdbcDataAdapter adapter1 = new OdbcDataAdapter();
        adapter1.MissingSchemaAction = MissingSchemaAction.AddWithKey;
        OdbcDataAdapter dataAdaptter = adapter1;
        cm.Connection = myConn;
        cm1.Connection = this.oc1;
        DataSet dsF = new DataSet("DSF");
        #endregion
        bool isEDU866 = true;
        #region DataTable
        DataTable dt = cds.Tables[0];
        #endregion
        // Closing and reopening starts the create on an open connection, whatever state earlier
        // exporters left oc1 in.
        oc1.Close();
        oc1.Open();
        #region Создание таблицы
        String sCreate = "";
        StringBuilder sb1 = new StringBuilder(500);
        foreach (DataColumn dc in dt.Columns)
        {
            // DBF field names are at most ten characters, so longer names are cut. A cut name
            // already in the list has its tenth character replaced by a counter. For example,
            // department_code and department_name both cut to department, and the second becomes
            // departmen2; if that is taken too, departmen3.
            string s = dc.ColumnName.ToLower();
            if (s.Length > 10)
                s = s.Substring(0, 10);
            string type = dc.DataType.ToString();
            string ss = "";
            switch (type)
            {
                case "System.Int32":
                    ss = "Int";
                    break;
                case "System.Int16":
                    ss = "Int";
                    break;
                case "System.Byte":
                    ss = "Int";
                    break;
                case "System.Boolean":
                    ss = "Int";
                    break;
                case "System.String":
                    int max = 0;
                    // String columns get VarChar sized to their longest value. max starts at 0
                    // here, whereas exportDataDbf starts it at 1.
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (dr[dc.ColumnName].ToString().Length > max) max = dr[dc.ColumnName].ToString().Length;
                    }
                    ss = String.Format("VarChar({0})", max);
                    break;
                case "System.Decimal":
                    ss = "Money";
                    break;
                case "System.DateTime":
                    ss = "DateTime";
                    break;
                // Types not listed leave ss empty, so that column is declared with no type.
                default:
                    break;
            }
            int ii = 2;
            while (s.Length == 10 && sb1.ToString().IndexOf(s) > -1)
            {
                s = s.Substring(0, 9) + ii;
                ii++;
            }
            sCreate += "[" + s + "] " + ss + " null,";
            sb1.AppendFormat("{0},", s);
        }
        // Removes the trailing comma left by the loop. A table with no columns makes Substring
        // throw here.
        sCreate = sCreate.Substring(0, sCreate.Length - 1);
        OdbcCommand odbccmd = new OdbcCommand("create table " + dt.TableName + "(" + sCreate + ")", this.oc1);
        odbccmd.ExecuteNonQuery();
        #endregion
        #region Выборка данных для заполнения
        string cols = sb1.ToString();
        cols = cols.Substring(0, cols.Length - 1);
        string sel = "select " + cols + " from " + dt.TableName;
        oc1.Close();
        cm.Connection.Open();
        // The adapter loads the new, still empty table into dsF. dsF is used only to name the
        // files that the rewrite at the end of this method processes.
        OleDbDataAdapter dataAdaptter1 = new OleDbDataAdapter("select * from " + dt.TableName, String.Format("User ID=;DSN=;Collating Sequence=MACHINE;Data Source=\"{0}\";Provider=\"VFPOLEDB.1\";Cache Authentication=False;Mask Password=False;persist security info=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf));
        
        cm1.CommandText = sel;
        dataAdaptter.SelectCommand = cm1;
        dataAdaptter1.SelectCommand = new OleDbCommand(cm1.CommandText) { Connection = cm.Connection };
        dataAdaptter1.Fill(dsF, dt.TableName);
        cm.Connection.Close();
        #endregion
        #region Вставка данных
        cm.Connection.Close();
        oc1.Close();
        string lsColsnames="";
       sb1 = new StringBuilder(500);
        // Column names are recomputed with the same cut-and-counter rule, so the insert list
        // matches the created fields in order.
        foreach (DataColumn dc in cds.Tables["sklon"].Columns)
        {
            string s = dc.ColumnName.ToLower();
            if (s.Length > 10)
                s = s.Substring(0, 10);
            int ii = 2;
            while (s.Length == 10 && sb1.ToString().IndexOf(s) > -1)
            {
                s = s.Substring(0, 9) + ii;
                ii++;
            }
            sb1.AppendFormat("{0},", s);
            lsColsnames += String.Format("[{0}],",s);
        }
        lsColsnames = lsColsnames.Substring(0, lsColsnames.Length - 1);
        oc1.Open();
        foreach (DataRow dr in cds.Tables["sklon"].Rows)
        {
            string lsInsert = "";
            foreach (DataColumn dc in cds.Tables["sklon"].Columns)
            {
                string val;
                // Values become SQL literals. Strings are single-quoted with inner quotes doubled.
                // Dates use the short date with dots turned into slashes, so dd.mm.yyyy becomes
                // dd/mm/yyyy, and null dates become null. Other types use ToString.
                if (dc.DataType.ToString() == "System.String")
                    val = String.Format("'{0}'", dr[dc.ColumnName].ToString().Replace("'", "''"));
                else if (dc.DataType.ToString() == "System.DateTime")
                    if (dr[dc.ColumnName] != DBNull.Value)
                    {
                        DateTime tmpDate = Convert.ToDateTime(dr[dc.ColumnName]);
                        val = tmpDate.ToShortDateString();
                        val = val.Replace('.', '/');
                    }
                    else
                        val = "null";
                else
                    val = dr[dc.ColumnName].ToString();
                // String literals always include their quotes and never reach this check. Only
                // non-string values that print as empty, such as DBNull, become null.
                if (string.IsNullOrEmpty(val))
                {
                    val = "null";
                }
                lsInsert = lsInsert+ val + ",";

            }
            lsInsert =lsInsert.Substring(0, lsInsert.Length - 1);
            string s = String.Format("insert into sklon({0}) values({1})", lsColsnames, lsInsert);
            OdbcCommand odbccmd1 = new OdbcCommand(s, this.oc1);
            odbccmd1.ExecuteNonQuery();
        }
        oc1.Close(); 
        #endregion
        #region Перекодировка DBF
        // Each file is rewritten into <name>.dbftmp. Header bytes 8–9 and 10–11 are read as
        // little-endian numbers: len1 is the first minus 32, and len2 is the second. For example,
        // bytes 0x61 0x01 give 353 − 32 = 321 bytes copied after the first block. The rest of the
        // file is copied in chunks of len2 bytes.
        for (int i = 0; i < dsF.Tables.Count; i++)
        {

            string psPath = this.m_pathDbf + "//" + dsF.Tables[i].TableName + ".dbf";
            if (File.Exists(psPath))
            {
                FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // FileMode.CreateNew throws if a .dbftmp from an earlier run is still present.
                FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                Byte[] b = new Byte[32];
                psFS.Read(b, 0, 31);
                Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
                Int32 len2 = (Int32)(b[10] + 256 * b[11]);
                // When byte 29 is not yet 201, it is set to 201, and every later chunk is decoded
                // as code page 866 and re-encoded as 1251. When it already is 201, the chunks are
                // copied unchanged.
                if (b[29] != 201)
                {
                    isEDU866 = false;
                    b[29] = 201;
                }
                TmpFS.Write(b, 0, 31);
                b = new byte[len1 + 1];
                psFS.Read(b, 0, len1);
                TmpFS.Write(b, 0, len1);
                b = new byte[len2 + 1];
                Int32 offset;
                while ((offset = psFS.Read(b, 0, len2)) > 0)
                {
                    if (!isEDU866)
                        b = Encoding.GetEncoding(1251).GetBytes(Encoding.GetEncoding(866).GetChars(b, 0, len2), 0, len2);
                    TmpFS.Write(b, 0, offset);
                }
                TmpFS.Close();
                psFS.Close();

            }
        }
        // Deleting the original and moving the copy into its name swaps the rewritten file into
        // place. Move throws if no .dbftmp exists for a table.
        for (int i = 0; i < dsF.Tables.Count; i++)
        {
            string psPath = this.m_pathDbf + "//" + dsF.Tables[i].TableName + ".dbf";

            File.Delete(psPath);
            File.Move(psPath + "tmp", psPath);
            File.Delete(psPath + "tmp");

        }
        #endregion
    }

    /// <summary>
    /// Builds the four zips that the redirect names: the .xlt template, the MODULES folder and the
    /// &lt;m_repmakerName&gt;.xls workbook from m_pathTempl, and v_report.zip from the session DBF
    /// folder. Each compress call is wrapped on its own, so a failure is only logged and the
    /// remaining zips are still attempted. Zipper.compress is given the target zip, the source
    /// folder, a flag that is true only for MODULES, and a file name or pattern.
    /// </summary>
    private void packFiles()
    {
        try
        {
            Zipper.compress(m_pathOut + templName1 + ".zip", m_pathTempl, false, String.Format("{0}", templName1 + ".xlt"));
        }
        catch (Exception ex)
        {
            Logger.ERROR(ex);
        }
        try
        {
            Zipper.compress(m_pathOut + @"modules.zip", m_pathTempl, true, "MODULES");
        }
        catch (Exception ex)
        {
            Logger.ERROR(ex);
        }
        try
        {
        Zipper.compress(m_pathOut + m_repmakerName + ".zip", m_pathTempl, false, m_repmakerName + ".xls");
        }
        catch (Exception ex)
        {
            Logger.ERROR(ex);
        }
        try
        {
        // The pattern names v_report.ini and files ending in .dbf or .fpt, so everything the
        // exporters wrote to the session folder goes into v_report.zip.
        Zipper.compress(m_pathOut + "v_report.zip", m_pathDbf, false, @"((v_report.ini)|(\.dbf$)|(\.fpt$))");
        }
        catch (Exception ex)
        {
            Logger.ERROR(ex);
        }
    }

    /// <summary>
    /// Writes v_report.ini into the session DBF folder, so packFiles includes it in v_report.zip,
    /// and sets templName1 by cutting templ at its first .xlt in any case. The [Cells] section
    /// holds _instPath in A2 and C2, the full template name in B2, and a query over c_data2.dbf in
    /// D2. For example, Form.XLT gives templName1 Form. A name without .xlt makes IndexOf return
    /// −1, and Substring throws.
    /// </summary>
    private void generateIni(string templ)
    {
        //v_report.ini - размещается в папке m_pathDBF
        
        #region Запись v_report.ini
        string repName = templ;
        templName1 = repName.Substring(0, repName.ToLower().IndexOf(".xlt"));
        FileInfo iniT = new FileInfo(m_pathDbf + "v_report.ini");
        StreamWriter iniTw = iniT.CreateText();
        iniTw.WriteLine("[Cells]");
        iniTw.WriteLine(String.Format("A2={0}", _instPath)); // Папка для файлов Excel
        iniTw.WriteLine(String.Format("B2={0}", templ));   // Имя шаблона XLT
        iniTw.WriteLine(String.Format("C2={0}", _instPath)); // офисная папка - Папка, в которой лежит файл шаблона отчета (.xlt) 
        iniTw.WriteLine(String.Format("D2={0}", "select * from c_data2.dbf")); // запрос для запуска использования макросов    
        iniTw.Close();
        
        #endregion
    }

    /// <summary>
    /// Creates c_nastr.dbf as a name/value table and fills it with report settings. These are an
    /// empty doc_num, period keys and bounds from c_data, department, cashier, HR and order-header
    /// data from database functions, the work date, and then every column of the first REP_NASTR
    /// row. oc1 stays open from the doc_num insert through the REP_NASTR loop, which the
    /// insertIntoCNastr calls rely on. The file is rewritten the same way as the other exporters.
    /// </summary>
    private void exportNastrDbf(DataSet ds)
    {
        #region создаём c_nastr
        oc1.Open();
        string sc = "create table c_nastr(nastr varChar(20), [value] text)";
        OdbcCommand odbccmd1 = new OdbcCommand(sc, this.oc1);
        odbccmd1.ExecuteNonQuery();
        oc1.Close();
        // The doc_num placeholder is a single space, not an empty string.
        string value = " ";
        oc1.Open();
        sc = String.Format("insert into c_nastr(nastr,[value]) values('{0}','{1}')", "doc_num", value);
        odbccmd1 = new OdbcCommand(sc, oc1);
        odbccmd1.ExecuteNonQuery();
        #endregion

        // begin_date anchors the period. beg and end default to the whole calendar year, and the
        // quarter and month cases narrow them. Any other period_type keeps the year bounds but
        // writes no REM_* period keys.
        DateTime curBeginDate = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]);
        DateTime beg = new DateTime(curBeginDate.Year, 1, 1);
        DateTime end = new DateTime(curBeginDate.Year, 12, 31);
        
        switch (ds.Tables["c_data"].Rows[0]["period_type"].ToString())
        {
            // Year case: cYear1 and REM_YEAR both receive the year of begin_date, and
            // REM_DATE_TYPE is 1.
            case "1": //Год
                value = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();
                insertIntoCNastr("cYear1", value);
                insertIntoCNastr("REM_YEAR", value);
                insertIntoCNastr("REM_DATE_TYPE", "1");
                beg = new DateTime(curBeginDate.Year, 1, 1);
                end = new DateTime(curBeginDate.Year, 12, 31);
                break;
            case "2": //Квартал
                value = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();
                insertIntoCNastr("REM_YEAR", value);
                insertIntoCNastr("REM_DATE_TYPE", "2");
                // REM_QUART is taken from the period column, not from the quarter computed below.
                value = ds.Tables["c_data"].Rows[0]["period"].ToString().Trim();
                insertIntoCNastr("REM_QUART", value);
                // The quarter's first month is (q − 1) × 3 + 1, and its end is the day before
                // three months later. For example, begin month 8 gives q = 3, a start in month 7
                // and an end on the last day of month 9.
                beg = new DateTime(curBeginDate.Year, (quarter(curBeginDate) - 1) * 3 + 1, 1);
                DateTime tmpEnd = beg.AddMonths(3);
                end = tmpEnd.AddDays(-1);
                break;
            case "3": //Месяц
                value = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();
                insertIntoCNastr("REM_YEAR", value);
                insertIntoCNastr("REM_DATE_TYPE", "3");
                // REM_MONTH receives the full begin_date text rather than a month number.
                value = ds.Tables["c_data"].Rows[0]["begin_date"].ToString().Trim();
                insertIntoCNastr("REM_MONTH", value);
                // Stepping forward one month and back one day gives the last day of the begin
                // month, whether that month has 28, 29, 30 or 31 days.
                beg = new DateTime(curBeginDate.Year, curBeginDate.Month, 1);
                DateTime tmpEnd1 = beg.AddMonths(1);
                end = tmpEnd1.AddDays(-1);
                
                break;
        }
        
        value = ds.Tables["c_data"].Rows[0]["dep_name"].ToString().Trim();
        insertIntoCNastr("dep_name1", value);
        // The bounds are written as short-date strings in the server culture. date_END and
        // doc_date carry the same value.
        value = beg.ToShortDateString();
        insertIntoCNastr("date_BEG", value);
        DateTime tmpTime = end;
        value = tmpTime.ToShortDateString();
        insertIntoCNastr("date_END", value);
        value = end.ToShortDateString();
        insertIntoCNastr("doc_date", value);
        // doc_quarter is computed from beg, so in the year case it is always 1.
        value = quarter(beg).ToString();
        insertIntoCNastr("doc_quarter", value);

        #region Данные подразделения
        // Department keys are written only when the function returns at least one row, and only
        // that first row is used. OKPO, SONO and PPP_CODE are also stored with a '#' prefix, and a
        // null value stores '#' alone.
        DataSet dsDep = SQLCommon.ExecuteDataSet("SELECT * FROM dbo.PrintDoc_GetDepData()");
        if (dsDep.Tables.Count > 0 && dsDep.Tables[0].Rows.Count > 0)
        {
            DataRow depRow = dsDep.Tables[0].Rows[0];
            insertIntoCNastr("LONGNAME_OUR", Comm.nvl(depRow["LONGNAME"].ToString().Trim(), ""));
            insertIntoCNastr("LONGNAME_OUR", Comm.nvl(depRow["LONGNAME"].ToString().Trim(), ""));
            insertIntoCNastr("ORGNAME_OUR", Comm.nvl(depRow["ORGNAME"].ToString().Trim(), ""));
            insertIntoCNastr("GLBUH_OUR", Comm.nvl(depRow["GLBUH"].ToString().Trim(), ""));
            insertIntoCNastr("chief_OUR", Comm.nvl(depRow["chief"].ToString().Trim(), ""));
            insertIntoCNastr("CHIEF_POST_OUR", Comm.nvl(depRow["CHIEF_POST"].ToString().Trim(), ""));
            if (depRow["OKPO"] == DBNull.Value)
                insertIntoCNastr("OKPO_OUR", "#");
            else
                insertIntoCNastr("OKPO_OUR", "#" + depRow["OKPO"].ToString().Trim());
            if (depRow["SONO"] == DBNull.Value)
                insertIntoCNastr("SONO_OUR", "#");
            else
                insertIntoCNastr("SONO_OUR", "#" + depRow["SONO"].ToString().Trim());
            insertIntoCNastr("REM_SONO", Comm.nvl(depRow["SONO"].ToString().Trim(), ""));
            insertIntoCNastr("REGION_OUR", Comm.nvl(depRow["REGION"].ToString().Trim(), ""));
            insertIntoCNastr("USER_POST", Comm.nvl(depRow["USER_POST"].ToString().Trim(), ""));
            insertIntoCNastr("CURR_USER", Comm.nvl(depRow["CURR_USER"].ToString().Trim(), ""));
            insertIntoCNastr("PPP_CODE", Comm.nvl(depRow["PPP_CODE"].ToString().Trim(), ""));
            if (depRow["PPP_CODE"] == DBNull.Value)
                insertIntoCNastr("PPP_CODE1", "#");
            else
                insertIntoCNastr("PPP_CODE1", "#" + depRow["PPP_CODE"].ToString().Trim());
            insertIntoCNastr("PPP_NAME", Comm.nvl(depRow["PPP_NAME"].ToString().Trim(), ""));
        }

        //Дата работы базы
        string workDate = SQLCommon.ExecuteScalar("select workdate from user_info");
        if (string.IsNullOrEmpty(workDate))
        {
            workDate = " ";
        }
        insertIntoCNastr("PERIOD_WORK", workDate);

        dsDep.Clear();
        // dsDep is reused for each lookup. The join picks the entries of the current user's
        // department whose name matches the quoted role, and only the first face_name is stored
        // when a row exists.
        dsDep = SQLCommon.ExecuteDataSet("select face_name from dictionary_otv_face dotf, user_info ui where ui.dep_link = dotf.dep_link and dotf.name = 'Кассир'");
        if (dsDep.Tables.Count > 0 && dsDep.Tables[0].Rows.Count > 0)
        {
            insertIntoCNastr("kassir_OUR", Comm.nvl(dsDep.Tables[0].Rows[0]["face_name"].ToString(), ""));
        }

        dsDep.Clear();
        dsDep = SQLCommon.ExecuteDataSet("select face_name from dictionary_otv_face dotf, user_info ui where ui.dep_link = dotf.dep_link and dotf.name = 'Рук.кадровой службы'");
        if (dsDep.Tables.Count > 0 && dsDep.Tables[0].Rows.Count > 0)
        {
            insertIntoCNastr("kadr_OUR", Comm.nvl(dsDep.Tables[0].Rows[0]["face_name"].ToString(), ""));
        }

        //Заголовок приказа
        dsDep.Clear();
        // The order header and town are stored only when GET_KADR_ORDER_HEADER_DATA returns a row.
        dsDep = SQLCommon.ExecuteDataSet("SELECT * FROM dbo.GET_KADR_ORDER_HEADER_DATA()");
        if (dsDep.Tables.Count > 0 && dsDep.Tables[0].Rows.Count > 0)
        {
            insertIntoCNastr("HEAD", Comm.nvl(dsDep.Tables[0].Rows[0]["ORD_HEAD"].ToString(), ""));
            insertIntoCNastr("TOWN", Comm.nvl(dsDep.Tables[0].Rows[0]["TOWN"].ToString().Trim(), ""));
        }
        #endregion

        #region Построчная вставка
        // Each REP_NASTR column becomes one row: the column name is the key, and row 0's value,
        // with single quotes doubled, is the value. REP_NASTR must have at least one row.
        foreach (System.Data.DataColumn c in ds.Tables["REP_NASTR"].Columns)
        {
            sc = String.Format("insert into c_nastr(nastr,[value]) values('{0}','{1}')", c.ColumnName,
                               ds.Tables["REP_NASTR"].Rows[0][c.ColumnName].ToString().Replace("'", "''"));
            odbccmd1 = new OdbcCommand(sc, this.oc1);
            odbccmd1.ExecuteNonQuery();
        }
        oc1.Close();
        #endregion
        #region перекодировка
        // Same rewrite as in exportSklonDbf, but through c_nastr.tmp. The swap sits inside the
        // existence check, so a missing c_nastr.dbf is simply skipped.
        bool flag = true;

        if (System.IO.File.Exists(m_pathDbf + "\\c_nastr.dbf"))
        {
            System.IO.FileStream psFS = System.IO.File.Open(m_pathDbf + "\\c_nastr.dbf", System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            System.IO.FileStream TmpFS = System.IO.File.Open(m_pathDbf + "\\c_nastr.tmp", System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
            Byte[] b = new Byte[32];
            psFS.Read(b, 0, 31);
            Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
            Int32 len2 = (Int32)(b[10] + 256 * b[11]);
            if (b[29] != 201)
            {
                flag = false;
                b[29] = 201;
            }
            TmpFS.Write(b, 0, 31);
            b = new byte[len1 + 1];
            psFS.Read(b, 0, len1);
            TmpFS.Write(b, 0, len1);
            b = new byte[len2 + 1];
            int offset;
            while ((offset = psFS.Read(b, 0, len2)) > 0)
            {
                if (!flag)
                    b = Encoding.GetEncoding(1251).GetBytes(Encoding.GetEncoding(866).GetChars(b, 0, len2), 0, len2);
                TmpFS.Write(b, 0, offset);
            }
            TmpFS.Close();
            psFS.Close();

            System.IO.File.Delete(m_pathDbf + "\\c_nastr.dbf");
            System.IO.File.Move(m_pathDbf + "\\c_nastr.tmp", m_pathDbf + "\\c_nastr.dbf");
            System.IO.File.Delete(m_pathDbf + "\\c_nastr.tmp");
        } 
        #endregion


    }

    private void exportDataDbf(DataSet ds,bool form14,string link)
    {
        #region DATASET
        string[] ssel = new string[ds.Tables.Count + 1];
        string[] screate = new string[ds.Tables.Count + 1];
        #endregion
        #region Удаление Всех DBF из Ex-папки
        // The folder is cleared first because packFiles zips every .dbf in it, so files from an
        // earlier run in the same session would otherwise be included.
        System.IO.DirectoryInfo tmpDir = new DirectoryInfo(this.m_pathDbf);
        FileInfo[] filetmpDir = tmpDir.GetFiles();
        foreach (FileInfo fl in filetmpDir)
        {
            if(fl.Name != "empty.dbf")
                fl.Delete();
        }
        // Old zips in the session out folder are removed as well.
        tmpDir = new DirectoryInfo(this.m_pathOut);
        filetmpDir = tmpDir.GetFiles();
        foreach (FileInfo fl in filetmpDir)
        {
            fl.Delete();
        }
        #endregion
        #region Подключение
        OleDbConnection myConn = new OleDbConnection(
        @"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
        @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
        @"Encrypt Password=False"
        );
        myConn.Open();
        myConn.Close();
        myConn.ConnectionString =
        @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
        @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
        @"Encrypt Password=False";

        OleDbCommand cm = new OleDbCommand();
        OdbcCommand cm1 = new OdbcCommand();
        OdbcDataAdapter adapter1 = new OdbcDataAdapter();
        adapter1.MissingSchemaAction = MissingSchemaAction.AddWithKey;
        OdbcDataAdapter dataAdaptter = adapter1;
        cm.Connection = myConn;
        cm1.Connection = this.oc1;
        #endregion

        using (DataSet dsF = new DataSet("DSF"))
        {
            #region Таблицы
            StringBuilder sb1 = new StringBuilder(500);
            StringBuilder colsname = new StringBuilder(500); //Перечень названий столбцов через запятую для выборки.
            int cnt = 0;
            foreach (DataTable dt in ds.Tables)
            {
                // Only tables whose names start with REP_TABLE or REP_HEAD, in any case, are
                // exported, and each is renamed in place.
                if (dt.TableName.ToUpper().StartsWith("REP_TABLE") || dt.TableName.ToUpper().StartsWith("REP_HEAD"))
                {
                    string tn = "";
                    // The suffix follows the count of matching tables seen so far. With REP_HEAD,
                    // REP_TABLE_1 and REP_TABLE_2 in that order, the names become c_data, c_data2
                    // and c_data3. A REP_HEAD table always gets plain c_data.
                    if (dt.TableName.ToUpper().StartsWith("REP_TABLE") && cnt > 0) tn = (cnt + 1).ToString();
                    dt.TableName = "c_data" + tn;
                    oc1.Close();
                    oc1.Open();
                    String sCreate = "";
                    sb1 = new StringBuilder(500);
                    colsname = new StringBuilder(500);
                    foreach (DataColumn dc in dt.Columns)
                    {

                        // The renamed head table c_data, and every table in form-14 mode, keep all
                        // columns. Other tables keep only del, code, orders and names starting
                        // with col.
                        if (dc.ColumnName == "del" || dc.ColumnName == "code" || dc.ColumnName== "orders" || dc.ColumnName.StartsWith("col") || dt.TableName == "c_data" || form14)
                        {
                            string s = dc.ColumnName.ToLower();
                            if (s.Length > 10)
                                s = s.Substring(0, 10);
                            string type = dc.DataType.ToString();
                            string ss = "";
                            switch (type)
                            {
                                case "System.Int32":
                                    ss = "Int";
                                    break;
                                case "System.Int16":
                                    ss = "Int";
                                    break;
                                case "System.Byte":
                                    ss = "Int";
                                    break;
                                case "System.Boolean":
                                    ss = "Int";
                                    break;
                                case "System.String":
                                    // Strings become Char sized to the longest value, at least 1,
                                    // or VarChar(254) from 255 characters up. For example, a
                                    // longest value of 40 gives Char(40), and 300 gives
                                    // VarChar(254).
                                    int max = 1;
                                    foreach (DataRow dr in dt.Rows)
                                    {
                                        if (dr[dc.ColumnName].ToString().Length > max) max = dr[dc.ColumnName].ToString().Length;
                                    }
                                    ss = max < 255 ? String.Format("Char({0})", max) : "VarChar(254)";
                                    break;
                                case "System.Decimal":
                                    ss = "Money";
                                    break;
                                case "System.Double":
                                    ss = "Money";
                                    break;
                                case "System.DateTime":
                                    ss = "DateTime";
                                    break;
                            }
                            // Same ten-character cut-and-counter rule as in exportSklonDbf,
                            // applied per table.
                            int ii = 2;
                            while (s.Length == 10 && sb1.ToString().IndexOf(s) > -1)
                            {
                                s = s.Substring(0, 9) + ii;
                                ii++;
                            }
                            sCreate += "[" + s + "] " + ss + " null,";
                            sb1.AppendFormat("{0},", s);
                            colsname.AppendFormat("[{0}],", s);
                        }

                    }
                    sCreate = sCreate.Substring(0, sCreate.Length - 1);
                    OdbcCommand odbccmd = new OdbcCommand("create table " + dt.TableName + "(" + sCreate + ")", this.oc1);
                    Logger.DEBUG("exportDataDbf ExecuteNonQuery(1)");
                    Logger.DEBUG("TableName: " + dt.TableName);
                    Logger.DEBUG("fields: " + sCreate);
                    // The DBF is created through oc1. The OleDb fill below then loads that empty
                    // table into dsF under the same name, so rows can be added against a matching
                    // schema.
                    odbccmd.ExecuteNonQuery();
                    string cols = colsname.ToString();
                    cols = cols.Substring(0, cols.Length - 1);
                    string sel = "select " + cols + " from " + dt.TableName;
                    ssel[cnt] = sel;
                    screate[cnt] = "create table " + dt.TableName + "(" + sCreate + ")";
                    oc1.Close();
                    cm.Connection.Open();
                    OleDbDataAdapter dataAdaptter1 = new OleDbDataAdapter("select * from " + dt.TableName, String.Format("User ID=;DSN=;Collating Sequence=MACHINE;Data Source=\"{0}\";Provider=\"VFPOLEDB.1\";Cache Authentication=False;Mask Password=False;persist security info=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf));
                    cm1.CommandText = sel;
                    dataAdaptter.SelectCommand = cm1;
                    // The OleDb select is the ODBC text with its square brackets removed.
                    dataAdaptter1.SelectCommand = new OleDbCommand(cm1.CommandText.Replace("[", "").Replace("]", "")) { Connection = cm.Connection };
                    dataAdaptter1.Fill(dsF, dt.TableName);
                    cm.Connection.Close();
                    cnt++;
                }
            }
            cm.Connection.Close();
            oc1.Close();
            #endregion
            #region Вывод
            #region Вывод из REP_HEAD
            // Every c_data* table except c_data has its rows copied into the dsF table of the same
            // name, using the same column filter. An empty source table first receives one row of
            // empty strings and zeros, so each exported table has at least one record.
            for (int i = 0; i < ds.Tables.Count; i++)
            {

                if (ds.Tables[i].TableName.ToUpper().StartsWith("C_DATA") && ds.Tables[i].TableName.ToUpper() != "C_DATA")
                {
                    if (ds.Tables[i].Rows.Count == 0)
                    {
                        object[] newRow = new object[ds.Tables[i].Columns.Count];
                        for (int j = 0; j < ds.Tables[i].Columns.Count; j++)
                        {

                            if (ds.Tables[i].Columns[j].DataType == System.Type.GetType("System.String"))
                                newRow[j] = "";
                            else
                                newRow[j] = 0;

                        }
                        ds.Tables[i].Rows.Add(newRow);
                    }
                    foreach (DataRow dr in ds.Tables[i].Rows)
                    {
                        DataRow myRow = dsF.Tables[ds.Tables[i].TableName].NewRow();
                        for (int j = 0; j < ds.Tables[i].Columns.Count; j++)
                        {

                            if (ds.Tables[i].Columns[j].ColumnName == "orders" || ds.Tables[i].Columns[j].ColumnName == "del"
                                || ds.Tables[i].Columns[j].ColumnName == "code" ||
                                ds.Tables[i].Columns[j].ColumnName.StartsWith("col") || form14)
                            {
                                // The source column's MaxLength is copied onto the dsF column
                                // before the value is assigned.
                                dsF.Tables[ds.Tables[i].TableName].Columns[ds.Tables[i].Columns[j].ColumnName].MaxLength = ds.Tables[i].Columns[j].MaxLength;
                                myRow[ds.Tables[i].Columns[j].ColumnName] = dr[j];
                            }
                        }
                        dsF.Tables[ds.Tables[i].TableName].Rows.Add(myRow);
                    }
                }

            }
            #endregion
            #region Вывод из C_DATA
            #region Создание таблицы
            // The single c_data row is written with a literal INSERT built by the same value rules
            // as the sklon rows. Only row 0 is used, so c_data must have a row.
            string sValues = "";
            string sColsnames = "";
            sb1 = new StringBuilder(500);

            foreach (DataColumn dc in ds.Tables["c_data"].Columns)
            {
                string s = dc.ColumnName.ToLower();
                if (s.Length > 10)
                    s = s.Substring(0, 10);
                int ii = 2;
                while (s.Length == 10 && sb1.ToString().IndexOf(s) > -1)
                {
                    s = s.Substring(0, 9) + ii;
                    ii++;
                }
                sb1.AppendFormat("{0},", s);
                sColsnames += String.Format("[{0}],", s);
                string val;
                if (dc.DataType.ToString() == "System.String")
                    val = String.Format("'{0}'", ds.Tables["c_data"].Rows[0][dc.ColumnName].ToString().Replace("'", "''"));
                else if (dc.DataType.ToString() == "System.DateTime")
                {
                    if (ds.Tables["c_data"].Rows[0][dc.ColumnName] != DBNull.Value)
                    {
                        System.DateTime tmpDate = System.Convert.ToDateTime(ds.Tables["c_data"].Rows[0][dc.ColumnName]);
                        val = tmpDate.ToShortDateString();
                        val = val.Replace('.', '/');
                    }
                    else
                        val = "null";
                }
                else
                    val = ds.Tables["c_data"].Rows[0][dc.ColumnName].ToString();
                if (string.IsNullOrEmpty(val))
                {
                    val = "null";
                }
                sValues += val + ",";

            }
            sValues = sValues.Substring(0, sValues.Length - 1);
            sColsnames = sColsnames.Substring(0, sColsnames.Length - 1);
            String sC = String.Format("insert into c_data({0}) values({1})", sColsnames, sValues);
            OdbcCommand insertCmd = new OdbcCommand(sC, this.oc1);
            // oc1 may still be closed after the table loop, so it is opened here only when needed.
            if (oc1.State != ConnectionState.Open) oc1.Open();
            insertCmd.ExecuteNonQuery();
            #endregion
            oc1.Close();
            OdbcCommandBuilder sb2 = new OdbcCommandBuilder(dataAdaptter);
            #region Сохранение
            // Each dsF table is copied into a fresh DataSet and passed to the one-argument
            // overload. For c_data, the table from ds is used instead of the dsF one. In form-14
            // mode, c_data2 is produced by SqlToDbf straight from the stored procedure, with link
            // passed as a parameter.
            for (int i = 0; i < dsF.Tables.Count; i++)
            {
                if (dsF.Tables[i].TableName != "c_data2" || !form14)
                {
                    if (dsF.Tables[i].TableName != "c_data")
                    {
                        using (var ds1 = new DataSet())
                        {
                            ds1.Tables.Add(dsF.Tables[i].Copy());
                            exportDataDbf(ds1);
                        }
                    } 
                    else
                    {
                        using (var ds1 = new DataSet())
                        {
                            ds1.Tables.Add(ds.Tables["c_data"].Copy());
                            exportDataDbf(ds1);
                        }
                    }
                }
                else
                {
                    // The SqlConnection is created closed. SqlToDbf opens it and closes it again
                    // in its finally block, because it was not open on entry.
                    var cmd = new SqlCommand("dbo.RO_VIEW_FORM14_NASTR @link, NULL, 1, 1", new SqlConnection(UserID.GetUID().ConnectionString));
                    cmd.Parameters.AddWithValue("@link", link);
                    SqlToDbf(cmd, "c_data2.dbf");
                }
                
                

            }

            //Перекодировка файлов !
            recodeDBF(dsF);
            #endregion
            #endregion
            #endregion
        }
    }

    /// <summary>
    /// Writes a DataSet as DBF files in the session folder. For each table, Guid columns are
    /// skipped and column names are cut to ten characters and renamed on the DataColumn itself.
    /// Types are mapped to provider field types, and the create and select text is recorded. Only
    /// the first table is then saved, through saveDS, with saveDS1 over ODBC as the fallback when
    /// saveDS throws.
    /// </summary>
    private void exportDataDbf(DataSet ds)
    {
        string[] ssel = new string[ds.Tables.Count + 1];
        string[] screate = new string[ds.Tables.Count + 1];
        // stables, ssel and screate hold per-table text by position; the save step reads index 0.
        string[] stables = new string[ds.Tables.Count + 1];
        OdbcCommand cm1 = new OdbcCommand();
        OdbcDataAdapter dataAdaptter = new OdbcDataAdapter() { MissingSchemaAction = MissingSchemaAction.AddWithKey };
        #region Подключение
        OleDbConnection myConn = new OleDbConnection(
        @"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
        @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
        @"Encrypt Password=False"
        );
        myConn.Open();
        myConn.Close();
        myConn.ConnectionString =
        @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
        @";Mask Password=False;Mode=Share Deny None;Extended Properties=;" +
        @"Encrypt Password=False";
        #endregion

        #region Таблицы
        StringBuilder colsname = new StringBuilder(500); //Перечень названий столбцов через запятую для выборки.
        int cnt = 0;
        foreach (DataTable dt in ds.Tables)
        {
            string sCreate = "";
            stables[cnt] = dt.TableName;
            foreach (DataColumn dc in dt.Columns)
            {
                // Guid columns are left out of the create and select lists, and only row 0's value
                // is set to DBNull. A table with a Guid column and no rows throws at Rows[0].
                if (dc.DataType == typeof(Guid))
                {
                    dt.Rows[0][dc] = DBNull.Value;
                    continue;
                }
                string s = dc.ColumnName.ToLower();
                if (s.Length > 10)
                    s = s.Substring(0, 10);
                int ii = 2;
                while (s.Length == 10 && colsname.ToString().IndexOf(s) > -1)
                {
                    s = s.Substring(0, 9) + ii;
                    ii++;
                }
                // Renaming the DataColumn to the cut name lets the adapter in saveDS match it to
                // the DBF field.
                dc.ColumnName = s;
                string ss = "";
                switch (dc.DataType.ToString())
                {
                    case "System.Int64":
                    case "System.Int32":
                    case "System.Int16":
                    case "System.Byte":
                        ss = "Int";
                        break;
                    case "System.String":
                    case "System.Object":
                        // String and Object columns get Char sized to the longest value, at least
                        // 1, or Memo from 255 characters up. Decimal becomes N(20,2), with two
                        // decimal places.
                        int max = 1;
                        foreach (DataRow dr in dt.Rows)
                        {
                            if (dr[dc.ColumnName].ToString().Length > max) max = dr[dc.ColumnName].ToString().Length;
                        }
                        ss = max < 255 ? String.Format("Char({0})", max) : "Memo";
                        break;
                    case "System.Decimal":
                        ss = "N(20,2)";
                        break;
                    case "System.Boolean":
                        ss = "Logical";
                        break;
                    case "System.DateTime":
                        ss = "DateTime";
                        break;
                }
                sCreate += "[" + s + "] " + ss + " null,";
                colsname.AppendFormat("[{0}],", s);
            }
            sCreate = sCreate.Substring(0, sCreate.Length - 1);
            string cols = colsname.ToString();
            cols = cols.Substring(0, cols.Length - 1);
            string sel = "select " + cols + " from " + dt.TableName;
            ssel[cnt] = sel;
            screate[cnt] = "create table " + dt.TableName + "(" + sCreate + ")";
            cm1.CommandText = sel;
            dataAdaptter.SelectCommand = cm1;
            cnt++;
        }
        #endregion

        #region Сохранение
        // dsCopy is taken before saveDS runs, so the ODBC fallback receives rows in their original
        // state and not as left by a failed Update.
        using (DataSet dsCopy = ds.Copy())
        {
            if (ds.Tables.Count > 0)
            {
                try
                {
                    // The select text loses its square brackets before saveDS uses it for the
                    // command builder.
                    saveDS(ds, stables[0], ssel[0].Replace("[", "").Replace("]", ""), screate[0], m_pathDbf, 0);
                }
                catch (Exception ex)
                {
                    Logger.DEBUG("Запуск ОДБЦ:" + ex.Message);
                    // The fallback receives the create text with any " Y null" field turned into "
                    // Currency null".
                    saveDS1(dsCopy, 0, screate[0].Replace(" Y null", " Currency null"));
                }
            }
        }
        if (myConn.State == ConnectionState.Open)
            myConn.Close();
        #endregion
    }

    /// <summary>
    /// Applies the byte-29 rewrite from exportSklonDbf to the file of every dsf table. The first
    /// loop skips tables whose .dbf is missing. The second loop swaps every name and expects a
    /// .dbftmp for each one.
    /// </summary>
    private void recodeDBF(DataSet dsf)
    {
        bool flag = true;
        for (int i = 0; i < dsf.Tables.Count; i++)
        {

            string psPath = this.m_pathDbf + "//" + dsf.Tables[i].TableName + ".dbf";
            if (File.Exists(psPath))
            {
                FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
                Byte[] b = new Byte[32];
                psFS.Read(b, 0, 31);
                Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
                Int32 len2 = (Int32)(b[10] + 256 * b[11]);
                if (b[29] != 201)
                {
                    flag = false;
                    b[29] = 201;
                }
                TmpFS.Write(b, 0, 31);
                b = new byte[len1 + 1];
                psFS.Read(b, 0, len1);
                TmpFS.Write(b, 0, len1);
                b = new byte[len2 + 1];
                Int32 offset;
                while ((offset = psFS.Read(b, 0, len2)) > 0)
                {
                    if (!flag)
                        b = Encoding.GetEncoding(1251).GetBytes(Encoding.GetEncoding(866).GetChars(b, 0, len2), 0, len2);
                    TmpFS.Write(b, 0, offset);
                }
                TmpFS.Close();
                psFS.Close();
            }
        }
        for (int i = 0; i < dsf.Tables.Count; i++)
        {
            string psPath = this.m_pathDbf + "//" + dsf.Tables[i].TableName + ".dbf";
            System.IO.File.Delete(psPath);
            System.IO.File.Move(psPath + "tmp", psPath);
            System.IO.File.Delete(psPath + "tmp");

        }

    }

    #region Метод для работы с c_nastr

    /// <summary>
    /// Вставка записи в таблицу c_nastr
    /// </summary>
    /// <param name="nastr">Название поля</param>
    /// <param name="val">Входящее значение</param>
    private void insertIntoCNastr(string nastr, string val)
    {
        // A null val is stored as empty, and single quotes are doubled in val only. oc1 must
        // already be open, as exportNastrDbf keeps it.
        string sc = String.Format("insert into c_nastr(nastr,[value]) values('{0}','{1}')", nastr, (val ?? "").Replace("'", "''"));
        OdbcCommand odbccmd = new OdbcCommand(sc, oc1);
        odbccmd.ExecuteNonQuery();
    } 
    #endregion

    #region Метод вычисления квартала
    /// <summary>
    /// Builds a month-to-quarter table. i / 3 is integer division done before the conversion, so
    /// Math.Round has nothing left to round. Months 1–3 map to 1, 4–6 to 2, 7–9 to 3 and 10–12 to
    /// 4. For month 11, index 10 holds 10 / 3 + 1 = 4.
    /// </summary>
    private static int quarter(DateTime date)
    {
        int[] iArray = new int[12];
        for (int i = 0; i < 12; i++)
            iArray[i] = Convert.ToInt32(Math.Round(Convert.ToDouble(i / 3))) + 1;

        return iArray[date.Month - 1];
    } 
    #endregion

    /// <summary>
    /// Streams a SQL result into a new DBF. The reader's schema gives the CREATE TABLE text and a
    /// SELECT over the DBF, and the table is created through the provider. The SQL rows are filled
    /// with AcceptChangesDuringFill off, so an OleDbCommandBuilder inserts them on Update. The
    /// connection is closed again if it was not open on entry. Byte 29 of the header is then set to
    /// 201 with no transcoding.
    /// </summary>
    public void SqlToDbf(SqlCommand aSqlCommand, string aFileName)
    {// экспорт из sql
        System.Data.ConnectionState sqlConnectionState = aSqlCommand.Connection.State;
        try
        {
            // Removing any existing file lets CREATE TABLE start fresh. File.Delete does nothing
            // when the file is absent.
            File.Delete(m_pathDbf + aFileName);
            if (aSqlCommand.Connection.State != ConnectionState.Open)
                aSqlCommand.Connection.Open();
            // The command gets a fixed 600-second timeout before it runs.
            aSqlCommand.CommandTimeout = 600;
            System.Data.SqlClient.SqlDataReader sqlData = aSqlCommand.ExecuteReader();
            System.Data.DataTable sqlSchemaTable = sqlData.GetSchemaTable();

            // Path.GetFileName keeps only the file part, so c_data2.dbf is the table name and the
            // provider's Data Source supplies the folder.
            string createCommand = @"CREATE TABLE [" + Path.GetFileName(aFileName) + "] (";
            string insertCommand = @"SELECT ";

            for (int i = 0; i < sqlData.FieldCount; i++)
            {
                if (sqlSchemaTable != null)
                {
                    insertCommand += sqlSchemaTable.Rows[i]["ColumnName"].ToString();
                    // Each schema row adds a quoted field name and the type from getDbfFieldType.
                    // Commas go between fields, never after the last one.
                    createCommand += String.Format("\"{0}\" {1}", sqlSchemaTable.Rows[i]["ColumnName"], getDbfFieldType(sqlSchemaTable.Rows[i]));
                }
                if ((i + 1) < sqlData.FieldCount)
                {
                    createCommand += ", ";
                    insertCommand += ", ";
                }
            }
            createCommand += ")";
            insertCommand += @" FROM [" + Path.GetFileName(aFileName) + "]";
            // The reader is closed, and the adapter below runs the same command again to load the
            // rows.
            sqlData.Close();

            #region Подключение
            string conn1 = string.Format(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", this.m_pathDbf);
            string conn2 = string.Format(@"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", this.m_pathDbf);
            OleDbConnection myConn = new OleDbConnection(conn1);
            myConn.Open();
            myConn.Close();
            myConn.ConnectionString = conn2;
            #endregion

            #region создание команд
            OleDbCommand createDbfCMD = new OleDbCommand(createCommand, myConn);
            myConn.Open();
            createDbfCMD.ExecuteNonQuery();
            myConn.Close();
            #endregion

            OleDbCommand insertDbfCMD = new OleDbCommand(insertCommand, myConn);
            System.Data.SqlClient.SqlDataAdapter sqlAdapter = new System.Data.SqlClient.SqlDataAdapter(aSqlCommand);
            OleDbDataAdapter dbfAdapter = new OleDbDataAdapter(insertDbfCMD);
            System.Data.DataSet sqlDS = new DataSet();
            // With AcceptChangesDuringFill off, the filled rows stay in the Added state, which
            // makes Update insert every one of them into the DBF.
            sqlAdapter.AcceptChangesDuringFill = false;
            sqlAdapter.Fill(sqlDS, "tmpTable");
            OleDbCommandBuilder builder = new OleDbCommandBuilder(dbfAdapter);
            dbfAdapter.AcceptChangesDuringFill = false;
            dbfAdapter.Update(sqlDS, "tmpTable");
        }
        finally
        {
            if (sqlConnectionState != ConnectionState.Open)
                aSqlCommand.Connection.Close();
        }

        #region Перекодировка
        string psPath = m_pathDbf + aFileName;
        if (System.IO.File.Exists(psPath))
        {
            FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
            Byte[] b = new Byte[32];
            psFS.Read(b, 0, 31);
            Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
            Int32 len2 = (Int32)(b[10] + 256 * b[11]);
            // Byte 29 is overwritten unconditionally here, and the records are copied as they are.
            b[29] = 201;
            TmpFS.Write(b, 0, 31);
            b = new byte[len1 + 1];
            psFS.Read(b, 0, len1);
            TmpFS.Write(b, 0, len1);
            b = new byte[len2 + 1];
            Int32 offset;
            while ((offset = psFS.Read(b, 0, len2)) > 0)
            {
                TmpFS.Write(b, 0, offset);
            }
            TmpFS.Close();
            psFS.Close();
        }

        System.IO.File.Delete(psPath);
        System.IO.File.Move(psPath + "tmp", psPath);
        System.IO.File.Delete(psPath + "tmp");
        #endregion
    }

    /// <summary>
    /// Writes an in-memory table to a new DBF the same way as the SqlCommand overload. Field widths
    /// come from the longest value, at least 20, and go to the two-argument getDbfFieldType.
    /// dt.Copy keeps its row states, so Update inserts only rows still marked Added.
    /// </summary>
    public void SqlToDbf(DataTable dt, string aFileName)
    {
        File.Delete(m_pathDbf + aFileName);
        using (DataTable dt1 = dt.Copy())
        {

            string createCommand = @"CREATE TABLE [" + Path.GetFileName(aFileName) + "] (";
            string insertCommand = @"SELECT ";
            for (int i = 0; i < dt1.Columns.Count; i++)
            {
                // Width starts at 20 and grows to the longest text form. For example, values of 5
                // and 37 characters give 37.
                int ii = 20;
                foreach (DataRow dr in dt1.Rows)
                {
                    if (dr[i].ToString().Length > ii) ii = dr[i].ToString().Length;
                }

                insertCommand += dt1.Columns[i].ColumnName;
                {
                    createCommand += @"""" + dt1.Columns[i].ColumnName + @""" " + getDbfFieldType(dt1.Columns[i].DataType.ToString(), ii);
                    if ((i + 1) < dt1.Columns.Count)
                    {
                        createCommand += ", ";
                        insertCommand += ", ";
                    }
                }
            }
            createCommand += ")";
            insertCommand += @" FROM [" + Path.GetFileName(aFileName) + "]";
            #region подключение
            string conn1 = string.Format(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", this.m_pathDbf);
            string conn2 = string.Format(@"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", this.m_pathDbf);
            OleDbConnection myConn = new OleDbConnection(conn1);
            myConn.Open();
            myConn.Close();
            myConn.ConnectionString = conn2;
            #endregion

            OleDbCommand createDbfCMD = new OleDbCommand(createCommand, myConn);
            myConn.Open();
            createDbfCMD.ExecuteNonQuery();
            myConn.Close();

            OleDbCommand insertDbfCMD = new OleDbCommand(insertCommand, myConn);
            OleDbDataAdapter dbfAdapter = new OleDbDataAdapter(insertDbfCMD);
            using (System.Data.DataSet sqlDS = new DataSet())
            {
                // The copy keeps dt.TableName, which is the name Update is told to write.
                sqlDS.Tables.Add(dt.Copy());
                OleDbCommandBuilder builder = new OleDbCommandBuilder(dbfAdapter);
                dbfAdapter.AcceptChangesDuringFill = false;
                dbfAdapter.Update(sqlDS, dt.TableName);
            }
        }
        #region Перекодировка
        string psPath = m_pathDbf + aFileName;
        if (System.IO.File.Exists(psPath))
        {
            FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
            Byte[] b = new Byte[32];
            psFS.Read(b, 0, 31);
            Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
            Int32 len2 = (Int32)(b[10] + 256 * b[11]);
            b[29] = 201;
            TmpFS.Write(b, 0, 31);
            b = new byte[len1 + 1];
            psFS.Read(b, 0, len1);
            TmpFS.Write(b, 0, len1);
            b = new byte[len2 + 1];
            Int32 offset;
            while ((offset = psFS.Read(b, 0, len2)) > 0)
            {
                TmpFS.Write(b, 0, offset);
            }
            TmpFS.Close();
            psFS.Close();
        }

        File.Delete(psPath);
        File.Move(psPath + "tmp", psPath);
        File.Delete(psPath + "tmp");
        #endregion
    }

    /// <summary>
    /// Maps a GetSchemaTable row to a DBF field type. Any ColumnSize above 254 gives Memo before
    /// the type is checked. Strings and byte arrays get Char(size), and decimals get
    /// Numeric(precision,scale) when precision is positive. Other numbers get bare Numeric, dates
    /// get Date, Guid gets Char(36), and anything else bare Char. For example, a decimal(18,2)
    /// column gives Numeric(18,2).
    /// </summary>
    private static string getDbfFieldType(System.Data.DataRow aField)
    {// тип поля для файла dbf из типа поля sql

        string vDataType = aField["DataType"].ToString();
        int vColumnSize = Convert.ToInt32(aField["ColumnSize"]);
        string numeric = "Numeric";
        // The precision is used only when the schema has both columns and NumericPrecision parses
        // to a value above zero; otherwise decimals get bare Numeric.
        if (aField.Table.Columns.Contains("NumericPrecision") && aField.Table.Columns.Contains("NumericScale"))
        {
            int precision = 0;
            int.TryParse(aField["NumericPrecision"].ToString(), out precision);
            if (precision > 0)
                numeric = String.Format("Numeric({0},{1})", aField["NumericPrecision"], aField["NumericScale"]);
        }
        if (vColumnSize > 254)
            return "Memo";
        if (vDataType == "System.Byte[]")
        {
            return String.Format("Char({0})", vColumnSize);
        }
        if (vDataType == "System.String")
        {
            return "Char(" + vColumnSize + ")";
        }
        if (vDataType == "System.Boolean")
        {
            return "Logical";
        }
        if (vDataType == "System.DateTime")
        {
            return "Date";
        }
        if (vDataType == "System.Int16")
        {
            return "Numeric";
        }
        if (vDataType == "System.Int32")
        {
            return "Numeric";
        }
        if (vDataType == "System.Int64")
        {
            return "Numeric";
        }
        if (vDataType == "System.Decimal")
        {
            return numeric;
        }
        if (vDataType == "System.Double")
        {
            return "Numeric";
        }
        if (vDataType == "System.Single")
        {
            return "Numeric";
        }
        if (vDataType == "System.Byte")
        {
            return "Numeric";
        }
        if (vDataType == "System.Guid")
        {
            return "Char(36)";
        }
        return "Char";
    }

    /// <summary>
    /// Same mapping, driven by a type name and a measured width. Any width above 254 gives Memo,
    /// and strings always map to Memo, so the width otherwise matters only for byte arrays.
    /// </summary>
    private static string getDbfFieldType(string aDataType, int aColumnSize)
    {// тип поля для файла dbf из типа поля sql
        if (aColumnSize > 254)
            return "Memo";
        if (aDataType == "System.Byte[]")
        {
            return String.Format("Char({0})", aColumnSize);
        }
        if (aDataType == "System.String")
        {
            return "Memo";
        }
        if (aDataType == "System.Boolean")
        {
            return "Logical";
        }
        if (aDataType == "System.DateTime")
        {
            return "Date";
        }
        if (aDataType == "System.Int16")
        {
            return "Numeric";
        }
        if (aDataType == "System.Int32")
        {
            return "Numeric";
        }
        if (aDataType == "System.Int64")
        {
            return "Numeric";
        }
        if (aDataType == "System.Decimal")
        {
            return "Numeric";
        }
        if (aDataType == "System.Double")
        {
            return "Numeric";
        }
        if (aDataType == "System.Single")
        {
            return "Numeric";
        }
        if (aDataType == "System.Byte")
        {
            return "Numeric";
        }
        if (aDataType == "System.Guid")
        {
            return "Char(36)";
        }
        return "Char";
    }


    //Функция для выгрузки поля REP_TABLE\REP_HEAD через копию dataset
    private void saveDS(DataSet ds, string tablename, string selCom, string crCom, string path, int t)
    {
        // Creates the table with crCom through the provider and inserts the rows of ds through a
        // command builder. The file is then read back; if its row count differs, each row is
        // inserted again with literal SQL. If the count still differs, the file is deleted and
        // saveDS1 takes over. Any exception deletes the file and rethrows, so the caller's ODBC
        // fallback runs. The method ends with the byte-29 rewrite.
        Logger.DEBUG("Выгрузка в стандартном режиме");
        Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);

        string conn1 = string.Format(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", path);
        string conn2 = string.Format(@"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", path);
        OleDbConnection conn = new OleDbConnection(conn1);
        conn.Open();
        conn.Close();
        conn.ConnectionString = conn2;
        //Создаем таблицу
        OleDbCommand cmd = new OleDbCommand(crCom, conn);
        conn.Open();
        cmd.ExecuteNonQuery();
        conn.Close();

        OleDbCommand qw = new OleDbCommand(selCom, conn);
        OleDbDataAdapter adapter = new OleDbDataAdapter(qw);
        OleDbCommandBuilder csb = new OleDbCommandBuilder(adapter);

        try
        {
            // Update inserts the rows still marked Added, using commands the builder derives from
            // selCom.
            adapter.Update(ds, tablename);
            using (DataSet ds1 = new DataSet())
            {
                OleDbDataAdapter ad = new OleDbDataAdapter("select * from " + tablename, conn);
                ad.Fill(ds1);
                // The file is read back and its row count compared with ds. For example, 0 rows
                // against 12 triggers the row-by-row inserts.
                if (ds1.Tables[0].Rows.Count != ds.Tables[tablename].Rows.Count)
                {
                    Logger.DEBUG("Попытка построчного сохранения через OleDb: Update не сработал по неизвестной причине");
                    //каким-то чудесным образом иногда случается, что команда выполняется, но данные из датасета не попадают в базу!!!
                    foreach (DataRow dr in ds.Tables[tablename].Rows)
                    {
                        OleDbCommand cm = new OleDbCommand();
                        string colnames = "";
                        string cols = "";
                        foreach (DataColumn dc in ds.Tables[tablename].Columns)
                        {
                            colnames += string.Format("[{0}],", dc.ColumnName);
                            if (dr[dc.ColumnName] != DBNull.Value)
                            {
                                if (dc.DataType == System.Type.GetType("System.String"))
                                    cols += string.Format("'{0}',", dr[dc.ColumnName]);
                                else
                                    if (dc.DataType.ToString() == "System.DateTime")
                                    {
                                        // Dates are written as OLE Automation numbers of the date
                                        // part alone: only the text before the first space is
                                        // parsed, so the time is dropped.
                                        cols += DateTime.Parse(dr[dc.ColumnName].ToString().Split(new[] { ' ' })[0]).ToOADate() + ",";
                                    }
                                    else
                                        cols += dr[dc.ColumnName].ToString().Replace(',', '.') + ",";
                            }
                            else
                                cols += "null,";
                        }
                        colnames = colnames.TrimEnd(',');
                        cols = cols.TrimEnd(',');
                        cm.CommandText = string.Format("insert into {0}({1})values({2})", tablename, colnames, cols);
                        cm.Connection = conn;
                        conn.Open();
                        cm.ExecuteNonQuery();
                        conn.Close();
                    }
                    //последнее прибежище OleDb
                    using (System.Data.DataSet ds2 = new DataSet())
                    {
                        ad.Fill(ds2);
                        if (ds2.Tables[0].Rows.Count != ds.Tables[tablename].Rows.Count)
                        {
                            Logger.DEBUG("Запуск ОДБЦ: Выгруженная через OleDb таблица пуста");
                            // The partly written file is deleted before saveDS1 creates the table
                            // again over ODBC.
                            System.IO.FileInfo fltmp = new System.IO.FileInfo(this.m_pathDbf + tablename + ".dbf");
                            if (fltmp.Exists)
                                fltmp.Delete();
                            saveDS1(ds, t, crCom.Replace(" Y null", " Currency null"));
                        }
                    }
                }
            }
        }
        catch (OleDbException e)
        {
            Logger.ERROR("Ошибка при выгрузке дбф", e);
            conn.Close();
            File.Delete(m_pathDbf + tablename + ".dbf");
            throw;
        }
        catch (Exception e)
        {
            Logger.ERROR("Ошибка при выгрузке дбф", e);
            conn.Close();
            File.Delete(m_pathDbf + tablename + ".dbf");
            throw;
        }
        #region Перекодировка
        string psPath = m_pathDbf + tablename + ".dbf";
        if (System.IO.File.Exists(psPath))
        {
            FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
            Byte[] b = new Byte[32];
            psFS.Read(b, 0, 31);
            Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
            Int32 len2 = (Int32)(b[10] + 256 * b[11]);
            b[29] = 201;
            TmpFS.Write(b, 0, 31);
            b = new byte[len1 + 1];
            psFS.Read(b, 0, len1);
            TmpFS.Write(b, 0, len1);
            b = new byte[len2 + 1];
            Int32 offset;
            while ((offset = psFS.Read(b, 0, len2)) > 0)
            {
                TmpFS.Write(b, 0, offset);
            }
            TmpFS.Close();
            psFS.Close();
        }

        System.IO.File.Delete(psPath);
        System.IO.File.Move(psPath + "tmp", psPath);
        System.IO.File.Delete(psPath + "tmp");
        Logger.DEBUG("Завершение выгрузки в стандартном режиме");
        #endregion
    }


    /// <summary>
    /// ODBC fallback. It rewrites sss.dsn, creates the table with foxCreateTables through the dBase
    /// driver, and inserts each row as a literal INSERT, opening and closing the connection for
    /// every row. The file is then rewritten, with records converted from code page 866 to 1251
    /// when byte 29 was not yet 201. Here string values have their single quotes doubled.
    /// </summary>
    private void saveDS1(DataSet dsf, int t, string foxCreateTables)
    {
        Logger.DEBUG("Выгрузка через ОДБЦ");
        Logger.DEBUG("Количество строк:" + dsf.Tables[t].Rows.Count);
        // The connection string names the file DSN sss.dsn, which WriteDsn, called next, points at
        // the session folder before the first Open.
        string connectionString = string.Format("CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir={0};FILEDSN={1};DriverId=533;DBQ={0};Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;", this.m_pathDbf, this.dsnPath + "\\sss.dsn") + "Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";

        OdbcConnection myConn = new OdbcConnection(connectionString);
        WriteDsn();
        OdbcCommand odbccmd = new OdbcCommand(foxCreateTables, myConn);
        if (myConn.State != ConnectionState.Open)
            myConn.Open();
        odbccmd.ExecuteNonQuery();
        if (myConn.State != ConnectionState.Closed)
            myConn.Close();
        foreach (DataRow dr in dsf.Tables[t].Rows)
        {
            if (myConn.State != ConnectionState.Open)
                myConn.Open();
            string colnames = "";
            string cols = "";
            foreach (DataColumn dc in dsf.Tables[t].Columns)
            {
                colnames += "[" + dc.ColumnName + "],";
                if (dr[dc.ColumnName] != DBNull.Value)
                {
                    if (dc.DataType.ToString() == "System.String")
                        cols += string.Format("'{0}',", dr[dc.ColumnName].ToString().Replace("'", "''"));
                    else if (dc.DataType.ToString() == "System.DateTime")
                    {
                        cols += DateTime.Parse(dr[dc.ColumnName].ToString().Split(new[] { ' ' })[0]).ToOADate() + ",";
                    }
                    else
                        cols += dr[dc.ColumnName].ToString().Replace(',', '.') + ",";
                }
                else
                    cols += "null,";
            }
            colnames = colnames.Substring(0, colnames.Length - 1);
            cols = cols.Substring(0, cols.Length - 1);
            string sss = string.Format("Insert into {0}({1}) values({2})", dsf.Tables[t].TableName, colnames, cols);
            odbccmd = new OdbcCommand(sss, myConn);
            odbccmd.ExecuteNonQuery();
            if (myConn.State != ConnectionState.Closed)
                myConn.Close();
        }
        #region Перекодировка
        bool isEDU866 = true;
        string psPath = this.m_pathDbf + "//" + dsf.Tables[t].TableName + ".dbf";
        if (System.IO.File.Exists(psPath))
        {
            FileStream psFS = File.Open(psPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            FileStream TmpFS = File.Open(psPath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);
            Byte[] b = new Byte[32];
            psFS.Read(b, 0, 31);
            Int32 len1 = (Int32)(b[8] + 256 * b[9]) - 32;
            Int32 len2 = (Int32)(b[10] + 256 * b[11]);
            if (b[29] != 201)
            {
                isEDU866 = false;
                b[29] = 201;
            }
            TmpFS.Write(b, 0, 31);
            b = new byte[len1 + 1];
            psFS.Read(b, 0, len1);
            TmpFS.Write(b, 0, len1);
            b = new byte[len2 + 1];
            Int32 offset;
            while ((offset = psFS.Read(b, 0, len2)) > 0)
            {
                if (!isEDU866)
                    b = Encoding.GetEncoding(1251).GetBytes(Encoding.GetEncoding(866).GetChars(b, 0, len2), 0, len2);
                TmpFS.Write(b, 0, offset);
            }
            TmpFS.Close();
            psFS.Close();
        }
        psPath = this.m_pathDbf + "//" + dsf.Tables[t].TableName + ".dbf";

        System.IO.File.Delete(psPath);
        System.IO.File.Move(psPath + "tmp", psPath);
        System.IO.File.Delete(psPath + "tmp");
        Logger.DEBUG("Завершение выгрузки через ОДБЦ");
        #endregion
    }

    /// <summary>
    /// Maps a type name and width to a field type. Int16, Int32 and Int64 give Int, and strings
    /// give Char(width) below 255 or Memo otherwise. Decimal gives Currency, Boolean gives Logical
    /// and DateTime gives DateTime. Any other type yields an empty string. For example,
    /// ("System.String", 12) gives Char(12), and ("System.String", 300) gives Memo.
    /// </summary>
    public static string GetStrFieldTypeName(string type, int max)
    {
        string sType = "";

        switch (type)
        {
            case "System.Int64":
                sType = "Int";
                break;
            case "System.Int32":
                sType = "Int";
                break;
            case "System.Int16":
                sType = "Int";
                break;
            case "System.String":
                if (max < 255)
                    sType = string.Format("Char({0})", max);
                else sType = "Memo";
                break;
            case "System.Decimal":
                sType = "Currency";
                break;
            case "System.Boolean":
                sType = "Logical";
                break;
            case "System.DateTime":
                sType = "DateTime";
                break;
        }
        return sType;
    }

    #region Web Form Designer generated code
    /// <summary>
    /// InitializeComponent runs before base.OnInit, so oc1e exists before Page_Load.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      InitializeComponent();
      base.OnInit(e);
    }

    /// <summary>
    /// oc1e's connection string is built from fixed driver settings around m_pathDbf as initialised
    /// from the web root, not from the per-session folder that excelGenerate sets later.
    /// </summary>
    private void InitializeComponent()
    {
      this.oc1e = new System.Data.Odbc.OdbcConnection();
      this.oc1e.ConnectionString = "CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir=D:\\\\WORK\\\\WEB\\\\DKS_WEB\\\\DBF;DRIVER=Driver do Microsoft dBase (*.dbf);UID=admin;UserCommitSync=Yes;Threads=3;Statistics=0;SafeTransactions=0;PageTimeout=5;MaxScanRows=8;MaxBufferSize=2048;FIL=dBase 5.0;DriverId=533;Deleted=0;" + String.Format("DefaultDir={0}", m_pathDbf) + String.Format("DBQ={0}", m_pathDbf) + "CollatingSequence=ASCII;DriverId=533;DBQ=D:\\WORK\\WEB\\DKS_WEB\\DBF;Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";
    }

    protected System.Data.Odbc.OdbcConnection oc1e;
    #endregion

   
  }
}
