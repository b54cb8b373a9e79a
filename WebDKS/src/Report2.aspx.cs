/*
 * Turns the document held in WSCache into a spreadsheet report package. Page_Load reads the
 * document keys from the cache, PrepareForPrint builds per-session DBF and output folders and a
 * Document, and PrepareData decides whether the form14 path applies. The form14 path
 * (excelGenerate) writes the data, settings and sklon tables as dBase files through ODBC and the
 * VFP OLE DB provider. The other path (excelGenerate1) builds an in-memory DataSet and hands it to
 * ExportDBF. Both then call AfterExport, which reads template names from the header row, writes
 * v_report.ini and zips templates, modules and DBF files into the session output folder, and
 * OpenReport redirects to CallExcl.aspx with the zip locations. Most DBF writers finish by copying
 * the file to a temp name with header byte 29 set, sometimes recoding records from CP866 to
 * windows-1251, and swapping the copy in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Principal;
using System.Text;
using Microsoft.ApplicationBlocks.Data;
using Keysystems.Repmaker;
using Keysystems.CellConvert;
using OneZip;
using static ReportMaker.Lib;


namespace WebDKS
{
    /// <summary>
    /// Форма подготовки эксель шаблона
    /// </summary>
    public partial class Report2 : Page, IRequiresSessionState
    {
        /// <summary>
        /// Typed accessor over Context.Profile; the cast throws at run time if the profile object
        /// is of another type.
        /// </summary>
        protected System.Web.Profile.DefaultProfile Profile
        {
            get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
        }
        /// <summary>
        /// Typed accessor over Context.ApplicationInstance, cast to the site's global_asax class.
        /// </summary>
        protected ASP.global_asax ApplicationInstance
        {
            get { return (ASP.global_asax)Context.ApplicationInstance; }
        }
        //для generateFromExcelTemplateNew
        private string m_pathTempl = HttpContext.Current.Server.MapPath("") + @"\new_rep\";
        /// <summary>
        /// The three folder fields start from the application root when the page object is built.
        /// PrepareForPrint overwrites them with the report directory and per-session subfolders, so
        /// anything that runs before PrepareForPrint, such as InitializeComponent, sees the
        /// root-level values.
        /// </summary>
        private string m_pathOut = HttpContext.Current.Server.MapPath("") + @"\out\"; // Выходной
        private string m_pathDbf = HttpContext.Current.Server.MapPath("") + @"\DBF\"; // Папка для генерации dbf
        private string m_repmakerName = "";
        /// <summary>
        /// Takes the drive part of the system directory, up to its first backslash, and appends the
        /// common ODBC data-source folder. A system directory of C:\Windows\System32 gives
        /// C:\program files\common files\odbc\data sources. Math.Max keeps Substring from failing
        /// when there is no backslash; the result is then just the suffix.
        /// </summary>
        private string dsnPath = System.Environment.SystemDirectory.Substring(0, Math.Max(0, System.Environment.SystemDirectory.IndexOf(Convert.ToChar(@"\"))))
                                 + @"\program files\common files\odbc\data sources";
        /// <summary>
        /// Writes a file DSN named sss.dsn into dsnPath that points the dBase ODBC driver at
        /// m_pathDbf. saveDS1 refers to this file through FILEDSN and calls this method before
        /// opening its connection. Any failure, such as no write access to that folder, is logged
        /// and swallowed, so the caller only notices when its connection later fails.
        /// </summary>
        public void WriteDsn()
        {
            try
            {
                FileInfo file = new FileInfo(dsnPath + @"\sss.dsn");
                System.IO.StreamWriter filestr = file.CreateText();

                filestr.WriteLine("[ODBC]");
                filestr.WriteLine("DRIVER=Driver do Microsoft dBase (*.dbf)");
                filestr.WriteLine("UID=admin");
                filestr.WriteLine("UserCommitSync=Yes");
                filestr.WriteLine("Threads=3");
                filestr.WriteLine("Statistics=0");
                filestr.WriteLine("SafeTransactions=0");
                filestr.WriteLine("PageTimeout=5");
                filestr.WriteLine("MaxScanRows=8");
                filestr.WriteLine("MaxBufferSize=2048");
                filestr.WriteLine("FIL=dBase 5.0");
                filestr.WriteLine("DriverId=533");
                filestr.WriteLine("Deleted=0");
                // DefaultDir and DBQ take m_pathDbf as it is at call time, so after
                // PrepareForPrint they name the per-session folder.
                filestr.WriteLine(String.Format("DefaultDir={0}", m_pathDbf));
                filestr.WriteLine(String.Format("DBQ={0}", m_pathDbf));
                filestr.WriteLine("CollatingSequence=ASCII");
                filestr.Close();
            }
            catch (Exception e)
            {
                string lcError = $"Ошибка при записи DSN<br>{e.Message}";
                Logger.ERROR(lcError, e);
            }
        }
        /// <summary>
        /// pathOut1 is the URL of the session output folder and templName1 the template name
        /// without its .xlt extension. PrepareForPrint and generateIni set them, and OpenReport
        /// builds the zip links from them.
        /// </summary>
        private string pathOut1 = "";
        private string templName1 = "";
        //-------------------------------------
        private const string INST_PATH = @"c:\client_Svod\";
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        /// <summary>
        /// Cache key under which CurDoc is stored. PrepareForPrint builds it from code, link and
        /// nodelink, so CurDoc only works after that call.
        /// </summary>
        private string m_editReportSession;

        /// <summary>
        /// Текущий документ
        /// </summary>
        public Document CurDoc
        {
            // Each read and write goes straight to WSCache. The getter yields null when the key
            // holds nothing or holds something other than a Document.
            get { return WSCache.Get(m_editReportSession) as Document; }
            set { WSCache.Set(value, m_editReportSession); }
        }

        /// <summary>
        /// Строка соединения
        /// </summary>
        protected OdbcConnection oc1e;
        string code;
        string link;
        string delEmptyRow;
        string nodelink;
        /// <summary>
        /// ODBC connection to the session DBF folder through the dBase driver. excelGenerate
        /// creates it, and exportDataDbf, exportNastrDbf, exportSklonDbf and insertIntoCNastr share
        /// it, opening and closing it between steps. Those methods therefore need excelGenerate to
        /// have run first.
        /// </summary>
        private OdbcConnection oc1;

        /// <summary>
        /// Колы.
        /// </summary>
        /// <param name="sender">Вызыватель</param>
        /// <param name="e">Аргументы события загрузки (не используется)</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Marks the response as not cacheable, so the browser does not reuse an earlier
            // response for this page.
            Page.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            code = WSCache.Get("code") as string;
            // Unlike the other keys, link is read with ToString, so a missing link entry throws a
            // NullReferenceException here instead of yielding null.
            link = WSCache.Get("link").ToString();
            delEmptyRow = WSCache.Get("delEmptyRow") as string;
            nodelink = WSCache.Get("nodeLink") as string;
            WSCache.Set(code, "erDocCode");
            WSCache.Set(link, "erDocLink");
            using (SqlCommand command = CreateCommand(UserID.Current.ConnectionString,
                                                      "select dbo.rn_get_print_generator(@link)",
                                                      UserID.Current.CommandTimeout))
            {
                command.Parameters.AddWithValue("@link", link);
                ExecuteScalar(command).ToString().Trim();
            }
            // Object properties are cached per code under Properties_<code>. On a miss they are
            // loaded once and stored, and later requests for the same code reuse them.
            ObjectProperties prop = WSCache.Get("Properties_" + code) as ObjectProperties;
            if (prop == null)
            {
                // Берем объект недиференцированный по владельцу
                prop = ObjectProperties.GetObjectProperty(code);
                WSCache.Set(prop, "Properties_" + code);
            }

            // PrepareForPrint must run first: it sets the session folders, m_editReportSession and
            // CurDoc, which the following lines read.
            PrepareForPrint();
            string url = "";
            // The report's Values DataSet is changed in place below (tables renamed, removed or
            // added) and disposed when the block ends.
            using (DataSet ds1 = CurDoc.report.Values)
            {
                // PrepareData returns true for a form14 document. False sends the data through
                // excelGenerate1 and the in-memory ExportDBF path; true sends it through
                // excelGenerate and the ODBC/OLE DB export. Either call returns the
                // Query_Add_Module value read in AfterExport.
                bool f14 = PrepareData(ds1);
                if (!f14)
                {
                    url = excelGenerate1(ds1, f14);
                }
                else
                {
                    url = excelGenerate(ds1, f14);
                }
            }
            // The returned value only decides whether OpenReport adds a bas module path;
            // OpenReport ends the request with a redirect.
            OpenReport(url);
        }

        /// <summary>
        /// Builds a report with the Repmaker generator. It loads the data set and the script table
        /// from RN_PRINT_SVOD (third argument 1 for data, 0 for script), gets the template file
        /// name, and converts that template from the report directory into a DataSet with
        /// CellConvert. It then branches on repType to HTML, XLS or ODS output. The result is a
        /// redirect to the single generated file, or an HTML list of links when the generator split
        /// the report into several books.
        /// </summary>
        private void dllGenerate(String repType)
        {
            DataSet data;
            using (SqlCommand command = CreateCommand(UserID.Current.ConnectionString,
                                                      "exec RN_PRINT_SVOD    @link,@delEmptyRow,1,0",
                                                      UserID.Current.CommandTimeout))
            {
                command.Parameters.AddWithValue("@link", link);
                // DBNull is sent when delEmptyRow is missing, because a parameter whose Value is
                // null is not sent to SQL Server at all.
                command.Parameters.AddWithValue("@delEmptyRow", (object)delEmptyRow ?? DBNull.Value);
                data = ExecuteDataSet(command);
            }
            Repmaker m_Repmaker = new Repmaker();// объект repmaker
            // path is the physical report folder and vpath its URL. Links are made by replacing
            // path with vpath inside the generator's file names, so both must name the same
            // folder.
            var path = HttpContext.Current.Server.MapPath("") + @"\temp\report\"; // Путь в файловой системе сервера
            var vpath = UserID.Current.RealServerAddress + @"temp/report/"; // Путь в виртуальной директории IIS сервера
            DataTable m_Script;
            using (SqlCommand command = CreateCommand(UserID.Current.ConnectionString,
                                                      "exec RN_PRINT_SVOD    @link,@delEmptyRow,0,0",
                                                      UserID.Current.CommandTimeout))
            {
                command.Parameters.AddWithValue("@link", link);
                command.Parameters.AddWithValue("@delEmptyRow", (object)delEmptyRow ?? DBNull.Value);
                m_Script = ExecuteDataSet(command).Tables[0];
            }
            string template;
            using (SqlCommand command = CreateCommand(UserID.Current.ConnectionString,
                                                      "select dbo.rn_get_name_shablon(@link)",
                                                      UserID.Current.CommandTimeout))
            {
                command.Parameters.AddWithValue("@link", link);
                template = ExecuteScalar(command).ToString().Trim();
            }
            CellConvert cls;
            DataSet template1;
            try
            {
                cls = new CellConvert();
                // The template path is ReportDir with leading and trailing backslashes trimmed,
                // one backslash, and the template name; a ReportDir of \rep\ with a template a.xls
                // gives rep\a.xls.
                template1 = cls.ConvertToDataSet(UserID.Current.ReportDir.Trim(new char[] { '\\' }) + "\\" + template);
            }
            catch (Exception e)
            {
                Logger.ERROR(
                    $"Ошибка при чтении шаблона из файла {UserID.Current.ReportDir.Trim(new char[] {'\\'}) + "\\" + template} в датасет",
                    e);
                // The error is logged with the full path and rethrown, so a missing or unreadable
                // template aborts the request.
                throw;
            }
            switch (repType)
            {
                // "0" is handled as HTML too; only the log text differs, naming it the fallback
                // when the format setting is absent.
                case "0":
                case "3":
                    Logger.DEBUG(repType != "0"
                                     ? "Формат генерируемых отчётов - HTML."
                                     : "Настройка 'Формат генерируемых отчётов' в базе не найдена. Используем HTML формат.");
                    m_Repmaker.reportType = 4; // Тип отчетов htm
                    List<string> result;
                    try
                    {
                        // If generation throws, the generator's protocol is logged and written to
                        // the response, and the method returns without a redirect.
                        result = m_Repmaker.ReportGenerate(template1, data, m_Script, path, vpath, template);
                        Logger.DEBUG(m_Repmaker.protocol.ToString());
                    }
                    catch (Exception e)
                    {
                        Logger.ERROR(
                            String.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.",
                                          path, vpath), e);
                        Logger.ERROR("Протокол:" + m_Repmaker.protocol);
                        Response.Write(m_Repmaker.protocol.ToString());
                        return;
                    }
                    // More than one file means the report was split into books. The response is
                    // cleared and a table of numbered links Книга1, Книга2, … is written, with
                    // backslashes turned into slashes for the URLs.
                    if (result.Count > 1)
                    {
                        Response.Clear();
                        Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                        int i = 0;
                        foreach (var fileName in result)
                        {
                            i++;
                            string url = fileName.Replace(path, vpath).Replace('\\', '/');
                            Response.Write(String.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>",
                                                         url, i));
                        }
                    }
                    else
                    {
                        string fileName = result[0];
                        // A file name starting with # is an error code from the generator, not a
                        // path; getErrorMessage turns it into text for the response.
                        if (fileName.StartsWith("#") == true)
                        {
                            Response.Write(m_Repmaker.getErrorMessage(fileName));
                            return;
                        }
                        string url = fileName.Replace(path, vpath);
                        // Response.Redirect ends the request by default, so the break after it is
                        // reached only in the multi-book case.
                        Response.Redirect(url);
                    }
                    break;
                // Отчет в Excel 97-2003
                case "1":
                    Logger.DEBUG("Формат генерируемых отчётов - Excel.");
                    m_Repmaker.reportType = 1; // Тип отчетов xls
                    // XLS output goes to an excel subfolder of the report folder, created on first
                    // use; its URL is vpath plus excel/.
                    DirectoryInfo dir = new DirectoryInfo(path + "excel\\");
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                    try
                    {
                        result = m_Repmaker.ReportGenerate(template1, data, m_Script, path + "excel\\", vpath + "excel/",
                                                           template);
                        Logger.DEBUG(m_Repmaker.protocol.ToString());
                    }
                    catch (Exception e)
                    {
                        Logger.ERROR(
                            String.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.",
                                          path + "excel\\", vpath + "excel/"), e);
                        Logger.ERROR($"Протокол:{m_Repmaker.protocol}");
                        Response.Write(m_Repmaker.protocol.ToString());
                        return;
                    }
                    if (result.Count > 1)
                    {
                        Response.Clear();
                        Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                        int i = 0;
                        foreach (var fileName in result)
                        {
                            i++;
                            string url = fileName.Replace(path, vpath).Replace('\\', '/');
                            Response.Write(String.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>",
                                                         url, i));
                        }
                    }
                    else
                    {
                        string fileName = result[0];
                        if (fileName.StartsWith("#") == true)
                        {
                            Response.Write(m_Repmaker.getErrorMessage(fileName));
                            return;
                        }
                        string url = fileName.Replace(path, vpath).Replace('\\', '/');
                        Response.Redirect(url);

                    }
                    break;
                case "2": //генерация для OPenOffice
                    Logger.DEBUG("Формат генерируемых отчётов - Open Office.");
                    m_Repmaker.reportType = 2; // Тип отчетов ods
                    // ODS files are generated into the process TEMP folder and then copied into
                    // the report folder so they can be served from vpath.
                    var TempPath = Environment.GetEnvironmentVariable("TEMP");
                    try
                    {
                        result = m_Repmaker.ReportGenerate(template1, data, m_Script, TempPath, vpath, template);
                        Logger.DEBUG(m_Repmaker.protocol.ToString());
                    }
                    catch (Exception e)
                    {
                        Logger.ERROR(
                            String.Format("Ошибка при вызове генератора отчетов.Физический путь:{0}; Виртуальный путь:{1}.",
                                          TempPath, vpath), e);
                        Logger.ERROR("Протокол:" + m_Repmaker.protocol);
                        Response.Write(m_Repmaker.protocol.ToString());
                        return;
                    }
                    if (result.Count > 1)
                    {
                        Response.Clear();
                        Response.Write("Отчет содержит слишком много страниц, поэтому будет разбит на книги<br><table>");
                        var i = 0;
                        foreach (var fileName in result)
                        {
                            i++;
                            string url = fileName.Replace(path, vpath).Replace('\\', '/');
                            Response.Write(String.Format("<tr><td><a href={0} target='_blank'>Книга{1}</a></td></tr>",
                                                         url, i));
                        }
                    }
                    else
                    {
                        var fileName = result[0];
                        if (fileName.StartsWith("#"))
                        {
                            Response.Write(m_Repmaker.getErrorMessage(fileName));
                            return;
                        }
                        FileInfo fileInfo = new FileInfo(fileName);
                        // File.Copy without overwrite throws if a file of that name is already in
                        // the report folder.
                        File.Copy(fileName, path + "\\" + fileInfo.Name);
                        Response.Redirect(vpath + "/" + fileInfo.Name);
                    }
                    break;
            }
            return;
        }

        /// <summary>
        /// Генерирует выходной файл на основе xlt и дополнительных данных
        /// </summary>
        /// <param name="ds">Данные</param>
        /// <param name="form14">Применен к 2НДФЛ</param>
        /// <returns>Название директории для формирования итоговых файлов</returns>
        private string excelGenerate(DataSet ds, bool form14)
        {
            // lresult receives the Query_Add_Module value from AfterExport and is returned to
            // Page_Load.
            var lresult = "";
            string strConn =
                "DRIVER=Driver do Microsoft dBase (*.dbf);UID=admin;UserCommitSync=Yes;Threads=3;Statistics=0;SafeTransactions=0;"
                + "PageTimeout=5;MaxScanRows=8;MaxBufferSize=2048;FIL=dBase 5.0;DriverId=533;Deleted=0;"
                + $"DefaultDir={m_pathDbf}"
                + $"DBQ={m_pathDbf}"
                + "CollatingSequence=ASCII";
            Logger.DEBUG($"st: {strConn}");
            // для ODCB (всегда id шники конкретные)
            var strC = String.Format(
                "CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir={0};{1};DriverId=533;DBQ={0};Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;",
                m_pathDbf,
                strConn)
                + "Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";

            // strC repeats the driver settings with DefaultDir and DBQ set to m_pathDbf and
            // inserts strConn as one more segment. The shared oc1 connection uses it for every DBF
            // statement on this path.
            Logger.DEBUG("strC: " + strC);
            // oc1 is created anew on each call so it points at the current session folder; all the
            // export methods below use it.
            oc1 = new OdbcConnection(strC);
            // сохранение Данных
            exportDataDbf(ds, form14, link);
            //сохранение настроек
            exportNastrDbf(ds);

            /// ФОРМ 2.31 - 18.08.2010 - Склонения
            exportSklonDbf(UserID.Current.ConnectionString);
            // The order matters. exportDataDbf empties the DBF and output folders before writing,
            // and the two exports that follow add c_nastr and sklon to that folder. AfterExport
            // then writes v_report.ini and zips the folder, so calling it earlier would package
            // incomplete data.
            AfterExport(ref lresult, ds);
            return lresult;
        }

        /// <summary>
        /// Вторичный вариант генерации на основе Excel шаблона
        /// </summary>
        /// <param name="ds">Данные</param>
        /// <param name="form14">Применен к 2НДФЛ</param>
        /// <returns>Название выходной директории для формирования итоговых файлов</returns>
        private string excelGenerate1(DataSet ds, bool form14)
        {
            // Builds the same kinds of tables as excelGenerate, but in memory. ModifyDs renames
            // the source tables to data, data2… with 10-character column names, CreateNastrTable
            // and CreateSklonTable add the nastr and sklon tables, and ExportDBF writes them.
            // CreateNastrTable reads ds.Tables["data"], which exists only because ModifyDs renamed
            // the REP_HEAD table inside ds itself.
            string lresult = "";

            //Заполнение таблиц датасета
            DataSet dsData = ModifyDs(ds, form14);

            //Настройки
            dsData.Tables.Add(CreateNastrTable(ds.Tables["data"], ds.Tables["REP_NASTR"]));

            //Склонения
            dsData.Tables.Add(CreateSklonTable().Copy());
            //Генерация отчётов
            ExportDBF exportdbf = new ExportDBF(dsData, m_pathTempl, m_pathOut, m_pathDbf, 0);
            exportdbf.createReport(templName1, m_repmakerName);

            // AfterExport reads the header row from ds, now named data after ModifyDs, then writes
            // v_report.ini and zips the folders.
            AfterExport(ref lresult, ds);

            return lresult;
        }

        /// <summary>
        /// Loads the whole dictionary_sklon table through SQLCommon and names it sklon, the table
        /// name the DBF export also uses for this data.
        /// </summary>
        private DataTable CreateSklonTable()
        {
            DataTable dt = SQLCommon.ExecuteDataTable("select * from dictionary_sklon");
            dt.TableName = "sklon";

            return dt;
        }
        /// <summary>
        /// Составление таблицы настроек
        /// </summary>
        /// <param name="c_data">Настроечная таблица</param>
        /// <param name="nastr">Мастер-таблица настроек</param>
        /// <returns>Таблица настроек</returns>
        private DataTable CreateNastrTable(DataTable c_data, DataTable nastr)
        {
            //Создание новой таблицы
            DataTable dtC_nastr = new DataTable("nastr");
            // Each setting is one row of two string columns, nastr (the name) and value. Rows are
            // appended in call order and names are not made unique, so a name added twice, such as
            // LONGNAME_OUR or a REP_NASTR column with a built-in name, appears twice.
            dtC_nastr.Columns.Add("nastr");
            dtC_nastr.Columns.Add("value");

            // doc_num always gets a single space as its value.
            string strNastrVal = " ";
            //Добавление строк в таблицу
            insertIntoCNastr1("doc_num", strNastrVal, ref dtC_nastr);

            // Only row 0 of the data table is read, and begin_date must convert to DateTime.
            // period_typ picks the period. The full-year defaults stay in force when period_typ is
            // not 1, 2 or 3, and then no REM_YEAR or REM_DATE_TYPE rows are written.
            DateTime calcDate = Convert.ToDateTime(c_data.Rows[0]["begin_date"]);
            var periodBeg = new DateTime(calcDate.Year, 1, 1);
            var periodEnd = new DateTime(calcDate.Year, 12, 31);
            switch (c_data.Rows[0]["period_typ"].ToString())
            {
                case "1":
                    strNastrVal = Convert.ToDateTime(c_data.Rows[0]["begin_date"]).Year.ToString().Trim();

                    // Имя переменной присвоено неправильно с точки зрения СОРМКЛ, содержит является дублирующим.
                    insertIntoCNastr1("cYear1", strNastrVal, ref dtC_nastr);
                    insertIntoCNastr1("REM_YEAR", strNastrVal, ref dtC_nastr);
                    insertIntoCNastr1("REM_DATE_TYPE", "1", ref dtC_nastr);

                    periodBeg = new DateTime(calcDate.Year, 1, 1);
                    periodEnd = new DateTime(calcDate.Year, 12, 31);

                    break;
                // For a quarter, periodBeg is the first day of the quarter holding begin_date and
                // periodEnd is the day before the date three months later. For a begin_date in
                // month 5, quarter gives 2, periodBeg falls on the 1st of month 4 and periodEnd on
                // the last day of month 6. REM_QUART comes from the period column, not from this
                // calculation.
                case "2":
                    strNastrVal = Convert.ToDateTime(c_data.Rows[0]["begin_date"]).Year.ToString().Trim();

                    insertIntoCNastr1("REM_YEAR", strNastrVal, ref dtC_nastr);
                    insertIntoCNastr1("REM_DATE_TYPE", "2", ref dtC_nastr);

                    strNastrVal = c_data.Rows[0]["period"].ToString().Trim();
                    insertIntoCNastr1("REM_QUART", strNastrVal, ref dtC_nastr);

                    periodBeg = new DateTime(calcDate.Year, (quarter(calcDate) - 1) * 3 + 1, 1);
                    periodEnd = periodBeg.AddMonths(3).AddDays(-1);

                    break;
                // For a month, REM_MONTH holds the full begin_date text as ToString formats it,
                // not a month number. The period runs from the first to the last day of that
                // month, for example the 1st to the 28th or 29th for month 2.
                case "3":
                    strNastrVal = Convert.ToDateTime(c_data.Rows[0]["begin_date"]).Year.ToString().Trim();
                    insertIntoCNastr1("REM_YEAR", strNastrVal, ref dtC_nastr);
                    insertIntoCNastr1("REM_DATE_TYPE", "3", ref dtC_nastr);

                    strNastrVal = c_data.Rows[0]["begin_date"].ToString().Trim();
                    insertIntoCNastr1("REM_MONTH", strNastrVal, ref dtC_nastr);

                    periodBeg = new DateTime(calcDate.Year, calcDate.Month, 1);
                    periodEnd = periodBeg.AddMonths(1).AddDays(-1);

                    break;
            }
            strNastrVal = c_data.Rows[0]["dep_name"].ToString().Trim();
            insertIntoCNastr1("dep_name1", strNastrVal, ref dtC_nastr);

            // The dates are formatted with ToShortDateString, so their text follows the current
            // culture of the request thread; doc_date repeats the period end.
            strNastrVal = periodBeg.ToShortDateString();
            insertIntoCNastr1("date_BEG", strNastrVal, ref dtC_nastr);

            strNastrVal = periodEnd.ToShortDateString();
            insertIntoCNastr1("date_END", strNastrVal, ref dtC_nastr);

            strNastrVal = periodEnd.ToShortDateString();
            insertIntoCNastr1("doc_date", strNastrVal, ref dtC_nastr);

            // doc_quarter is computed from periodBeg, so for a year period it is 1.
            strNastrVal = quarter(periodBeg).ToString();
            insertIntoCNastr1("doc_quarter", strNastrVal, ref dtC_nastr);

            // Organisation details come from the first row of PrintDoc_GetDepData. If that returns
            // no rows, none of these settings are added.
            DataSet ds = SQLCommon.ExecuteDataSet("SELECT * FROM dbo.PrintDoc_GetDepData()");
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr1("LONGNAME_OUR", Comm.nvl(ds.Tables[0].Rows[0]["LONGNAME"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("LONGNAME_OUR", Comm.nvl(ds.Tables[0].Rows[0]["LONGNAME"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("ORGNAME_OUR", Comm.nvl(ds.Tables[0].Rows[0]["ORGNAME"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("GLBUH_OUR", Comm.nvl(ds.Tables[0].Rows[0]["GLBUH"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("chief_OUR", Comm.nvl(ds.Tables[0].Rows[0]["chief"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("CHIEF_POST_OUR", Comm.nvl(ds.Tables[0].Rows[0]["CHIEF_POST"].ToString().Trim(), ""), ref dtC_nastr);
                // OKPO, SONO and PPP_CODE also get a variant with a leading #, or a lone # when
                // the column is NULL; REM_SONO and PPP_CODE keep the plain value. Comm.nvl
                // receives strings already made by ToString, so a DBNull reaches it as an empty
                // string.
                if (ds.Tables[0].Rows[0]["OKPO"] == DBNull.Value)
                {
                    insertIntoCNastr1("OKPO_OUR", "#", ref dtC_nastr);
                }
                else
                {
                    insertIntoCNastr1("OKPO_OUR", "#" + ds.Tables[0].Rows[0]["OKPO"].ToString().Trim(), ref dtC_nastr);
                }
                if (ds.Tables[0].Rows[0]["SONO"] == DBNull.Value)
                {
                    insertIntoCNastr1("SONO_OUR", "#", ref dtC_nastr);
                }
                else
                {
                    insertIntoCNastr1("SONO_OUR", "#" + ds.Tables[0].Rows[0]["SONO"].ToString().Trim(), ref dtC_nastr);
                }
                insertIntoCNastr1("REM_SONO", Comm.nvl(ds.Tables[0].Rows[0]["SONO"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("REGION_OUR", Comm.nvl(ds.Tables[0].Rows[0]["REGION"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("USER_POST", Comm.nvl(ds.Tables[0].Rows[0]["USER_POST"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("CURR_USER", Comm.nvl(ds.Tables[0].Rows[0]["CURR_USER"].ToString().Trim(), ""), ref dtC_nastr);
                insertIntoCNastr1("PPP_CODE", Comm.nvl(ds.Tables[0].Rows[0]["PPP_CODE"].ToString().Trim(), ""), ref dtC_nastr);
                if (ds.Tables[0].Rows[0]["PPP_CODE"] == DBNull.Value)
                {
                    insertIntoCNastr1("PPP_CODE1", "#", ref dtC_nastr);
                }
                else
                {
                    insertIntoCNastr1("PPP_CODE1", "#" + ds.Tables[0].Rows[0]["PPP_CODE"].ToString().Trim(), ref dtC_nastr);
                }
                insertIntoCNastr1("PPP_NAME", Comm.nvl(ds.Tables[0].Rows[0]["PPP_NAME"].ToString().Trim(), ""), ref dtC_nastr);
            }
            String workDate = SQLCommon.ExecuteScalar("select workdate from user_info");
            //fl-13567 Как оказалось, табличка дата может быть пуста, но при этом мы не должны вызывать ошибку маппинга в шаблонах 
            if (String.IsNullOrEmpty(workDate))
                workDate = " ";
            insertIntoCNastr1("PERIOD_WORK", workDate, ref dtC_nastr);

            // ds is cleared and replaced by each following query. Each lookup reads only the first
            // row, so if several people match a role, only one face_name is used.
            ds.Clear();

            ds = SQLCommon.ExecuteDataSet(
                @"select face_name from dictionary_otv_face dotf, user_info ui
                                                  where ui.dep_link = dotf.dep_link and dotf.name = 'Кассир'");
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr1("kassir_OUR", Comm.nvl(ds.Tables[0].Rows[0]["face_name"].ToString(), ""), ref dtC_nastr);
            }
            ds.Clear();

            ds = SQLCommon.ExecuteDataSet(
                @"select face_name from dictionary_otv_face dotf, user_info ui
                                                  where ui.dep_link = dotf.dep_link and dotf.name = 'Рук.кадровой службы'");
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr1("kadr_OUR", Comm.nvl(ds.Tables[0].Rows[0]["face_name"].ToString(), ""), ref dtC_nastr);
            }
            ds.Clear();

            ds = SQLCommon.ExecuteDataSet(
                @"SELECT * FROM dbo.GET_KADR_ORDER_HEADER_DATA()");
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr1("HEAD", Comm.nvl(ds.Tables[0].Rows[0]["ORD_HEAD"].ToString(), ""), ref dtC_nastr);
                insertIntoCNastr1("TOWN", Comm.nvl(ds.Tables[0].Rows[0]["TOWN"].ToString().Trim(), ""), ref dtC_nastr);
            }

            // Last, every column of row 0 of the master settings table becomes a setting keyed by
            // the column name; a nastr table with no rows throws at Rows[0].
            foreach (DataColumn col in nastr.Columns)
            {
                insertIntoCNastr1(col.ColumnName, nastr.Rows[0][col.ColumnName].ToString(), ref dtC_nastr);
            }

            return dtC_nastr;
        }

        /// <summary>
        /// Appends a row in column order, so the name must come first and the value second,
        /// matching the columns created in CreateNastrTable.
        /// </summary>
        private void insertIntoCNastr1(string name, string value, ref DataTable dt)
        {
            object[] str = new object[2];
            str[0] = name;
            str[1] = value;
            dt.Rows.Add(str);
        }

        /// <summary>
        /// Модификация датасета для вторичной версии
        /// </summary>
        /// <param name="ds">Исходный датасет</param>
        /// <param name="form14">Применен к 2НДФЛ</param>
        /// <returns>Датасет из правильных таблиц</returns>
        private DataSet ModifyDs(DataSet ds, bool form14)
        {
            // n counts the REP_* tables already copied. The first such table is named data and
            // later REP_TABLE ones data2, data3 and so on: with REP_HEAD first and two REP_TABLE
            // tables after it, the names are data, data2 and data3. A REP_HEAD table always gets
            // data.
            int n = 0;
            var dsData = new DataSet();

            foreach (DataTable dt in ds.Tables)
            {
                if (dt.TableName.ToUpper().StartsWith("REP_TABLE") || dt.TableName.ToUpper().StartsWith("REP_HEAD"))
                {
                    string v = "";
                    if (dt.TableName.ToUpper().StartsWith("REP_TABLE") && n > 0)
                    {
                        v = (n + 1).ToString();
                    }
                    // The rename is made on the source table inside ds, so ds itself now uses the
                    // data… names; AfterExport and CreateNastrTable rely on that later.
                    dt.TableName = "data" + v;
                    dsData.Tables.Add(dt.TableName);
                    //Настройка колонок
                    {
                        string arFields = "";
                        foreach (DataColumn col in dt.Columns)
                        {
                            // Detail tables keep only del, code, orders and columns starting with
                            // col. The table named data keeps every column, and so does every
                            // table when form14 is true.
                            if (col.ColumnName == "del"
                                || col.ColumnName == "code"
                                || col.ColumnName == "orders"
                                || col.ColumnName.StartsWith("col")
                                //Добавлено для 2НДФЛ
                                || dt.TableName == "data" || dt.TableName == "c_data" || form14)
                            {
                                // dBase field names hold at most 10 characters, so names are
                                // lowercased and cut to 10. A cut name already used in this table
                                // gets 2, 3 … in place of its tenth character: longcolumnname and
                                // longcolumnother both cut to longcolumn, and the second becomes
                                // longcolum2. Only names of exactly 10 characters are checked, by
                                // a plain substring search over the comma-separated list.
                                string curColnew = col.ColumnName.ToLower();
                                if (curColnew.Length > 10)
                                {
                                    curColnew = curColnew.Substring(0, 10);
                                }

                                int numberField = 2;
                                while ((curColnew.Length == 10) && (arFields.IndexOf(curColnew, StringComparison.Ordinal) > -1))
                                {
                                    curColnew = curColnew.Substring(0, 9) + numberField;
                                    ++numberField;
                                }
                                arFields = arFields + curColnew + ",";
                                // The source column is renamed too, which lets the copy loop below
                                // look up values by the new name.
                                col.ColumnName = curColnew;
                                dsData.Tables[dt.TableName].Columns.Add(curColnew, col.DataType);
                            }
                        }
                    }
                    //Заполнение колонок
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            // Values are copied in the order of the new table's columns, each
                            // looked up by name in the source row.
                            object[] rows = new object[dsData.Tables[dt.TableName].Columns.Count];
                            int i = 0;

                            foreach (DataColumn cols in dsData.Tables[dt.TableName].Columns)
                            {
                                rows[i] = row[cols.ColumnName];
                                i++;
                            }

                            dsData.Tables[dt.TableName].Rows.Add(rows);
                        }

                        n++;

                        // A table with no rows gets one placeholder row: 0 for non-string columns
                        // and empty text for strings.
                        if (dsData.Tables[dt.TableName].Rows.Count == 0)
                        {
                            DataRow emptyRow = dsData.Tables[dt.TableName].NewRow();
                            foreach (DataColumn emptyCol in dsData.Tables[dt.TableName].Columns)
                            {
                                if (emptyCol.DataType != Type.GetType("System.String"))
                                {
                                    emptyRow[emptyCol] = 0;
                                }
                                else
                                {
                                    emptyRow[emptyCol] = string.Empty;
                                }
                            }
                            dsData.Tables[dt.TableName].Rows.Add(emptyRow);
                        }
                    }
                }
            }
            return dsData;
        }

        private void OpenReport(String lcAddModule)
        {
            Session.Remove(m_editReportSession);
            // The query string carries INST_PATH and the URLs of the four zips made by packFiles:
            // start from the repmaker name, xlt from the template name, then modules and v_report.
            // bas names the extra module under the install modules folder only when lcAddModule is
            // not empty. rapath and raname are always empty.
            var lcName = lcAddModule != ""
                             ? string.Format(
                                 @"CallExcl.aspx?instpath={0}&start={1}&xlt={2}&modules={3}&data={4}&bas={5}&rapath={6}&raname={7}",
                                 INST_PATH,
                                 pathOut1 + m_repmakerName + ".zip",
                                 pathOut1 + templName1 + ".zip", pathOut1 + "modules.zip",
                                 pathOut1 + "v_report.zip",
                                 @"c:\client_Svod\modules\" + lcAddModule,
                                 "",
                                 "")
                             : string.Format(
                                 @"CallExcl.aspx?instpath={0}&start={1}&xlt={2}&modules={3}&data={4}&bas={5}&rapath={6}&raname={7}",
                                 INST_PATH,
                                 pathOut1 + m_repmakerName + ".zip",
                                 pathOut1 + templName1 + ".zip", pathOut1 + "modules.zip",
                                 pathOut1 + "v_report.zip", @"",
                                 "",
                                 "");
            // The redirect ends the request, so nothing after OpenReport in Page_Load runs.
            Response.Redirect(lcName);
        }

        private void AfterExport(ref String lcAddModule, DataSet ds)
        {
            // The header row is looked up as data (the excelGenerate1 path) and falls back to
            // c_data (the excelGenerate path). Only its first row is read, so a missing or empty
            // table throws.
            DataTable data = ds.Tables["data"] ?? ds.Tables["c_data"];
            String templ = GetDbfFieldValue(data.Rows[0], "Query_Report");
            // Query_RepMaker loses a .xls suffix and anything after it, found in any case, so
            // Rep.XLS becomes Rep. packFiles then zips Rep.xls into Rep.zip, which OpenReport
            // links.
            m_repmakerName = GetDbfFieldValue(data.Rows[0], "Query_RepMaker");

            int del = m_repmakerName.ToLower().IndexOf(".xls");
            if (del > -1)
            {
                m_repmakerName = m_repmakerName.Substring(0, m_repmakerName.ToLower().IndexOf(".xls"));
            }

            lcAddModule = GetDbfFieldValue(data.Rows[0], "Query_Add_Module");

            // generateIni must run before packFiles, because v_report.zip includes the
            // v_report.ini it writes; it also sets templName1, which packFiles and OpenReport use.
            generateIni(templ);
            packFiles();
        }

        private string GetDbfFieldValue(DataRow row, string field)
        {
            // Returns the trimmed text of a field, or an empty string when the column is absent.
            // When the full name is missing it tries the first 10 characters, matching the cut
            // made when columns were named for dBase; Query_Add_Module is then looked up as
            // Query_Add_. Columns.Contains ignores case, so the lowercased export names still
            // match.
            string lres = string.Empty;

            if (!row.Table.Columns.Contains(field))
            {
                if (field.Length >= 10)
                {
                    field = field.Substring(0, 10);
                }
            }

            if (row.Table.Columns.Contains(field))
            {
                lres = row[field].ToString().Trim();
            }
            return lres;
        }

        /// <summary>
        /// Подготовка данных для работы
        /// </summary>
        /// <param name="ds">Данные</param>
        private bool PrepareData(DataSet ds)
        {
            // A document is form14 when the Object value in row 0 of REP_HEAD starts with
            // form14_edit, ignoring case. A missing or empty REP_HEAD table throws here.
            bool isForm14 = ds.Tables["REP_HEAD"].Rows[0]["Object"].ToString().ToLower().IndexOf("form14_edit") == 0;
            if (isForm14)
            {
                int i = 0;
                // Every table whose name starts with rep_table is removed. The index advances only
                // when nothing was removed, because a removal shifts the following tables down by
                // one.
                while (i < ds.Tables.Count)
                {
                    DataTable t = ds.Tables[i];
                    if (t.TableName.ToLower().IndexOf("rep_table") == 0)
                    {
                        ds.Tables.Remove(t);
                    }
                    else
                    {
                        ++i;
                    }
                }

                // They are replaced by a single REP_TABLE_1 built from RO_VIEW_FORM14_NASTR. The
                // table is copied because the original belongs to ds1, which is disposed, and a
                // DataTable cannot belong to two DataSets.
                using (SqlCommand command = CreateCommand(UserID.GetUID().ConnectionString,
                                                          "dbo.RO_VIEW_FORM14_NASTR @link, NULL, 1, 1",
                                                          UserID.CmdTimeout))
                {
                    command.Parameters.AddWithValue("@link", link);
                    using (DataSet ds1 = ExecuteDataSet(command))
                    {
                        ds1.Tables[0].TableName = "REP_TABLE_1";
                        ds.Tables.Add(ds1.Tables[0].Copy());
                    }
                }
            }

            return isForm14;
        }

        /// <summary>
        /// Подготовки данных к печати
        /// </summary>
        private void PrepareForPrint()
        {
            // m_pathTempl becomes the user's report directory, the template source for packFiles
            // and ExportDBF. The DBF and output folders get a subfolder per session ID, and
            // pathOut1 is the matching URL. Because exportDataDbf empties these folders,
            // per-session subfolders limit that cleanup to the current session's files.
            m_pathTempl = UserID.Current.ReportDir;
            m_pathOut = HttpContext.Current.Server.MapPath("") + @"\out\" + Session.SessionID + @"\";
            m_pathDbf = HttpContext.Current.Server.MapPath("") + @"\DBF\" + Session.SessionID + @"\";
            pathOut1 = UserID.Current.RealServerAddress + @"/out/" + Session.SessionID + @"/";

            if (!Directory.Exists(m_pathDbf))
            {
                Directory.CreateDirectory(m_pathDbf);
            }
            if (!Directory.Exists(m_pathOut))
            {
                Directory.CreateDirectory(m_pathOut);
            }

            // The cache key joins code, link and nodelink as EditReport_<code>_<link>_<nodelink>;
            // a null part adds nothing to the concatenation.
            m_editReportSession = "EditReport_" + code + "_" + link + "_" + nodelink;

            DataSet dsPO = WSCache.Get(String.Format("PrintOptions_{0}", link)) as DataSet;

            // printOptions must be in the cache. It is a comma-separated list of CODE^VALUE pairs:
            // A^1,B^x sets VALUE to 1 in the option row whose CODE is A and to x in the row whose
            // CODE is B. Entries without ^ are ignored, and a later duplicate overwrites an
            // earlier one.
            string[] vals = WSCache.Get("printOptions").ToString().Split(',');

            if(dsPO != null)
            foreach (DataRow r in dsPO.Tables[1].Rows)
            {
                // Single quotes in each option NAME are doubled, the form used inside SQL string
                // literals, before the Document is built.
                r["NAME"] = String.Format("{0}", r["NAME"]).Replace("'", "''");
                foreach (string vl in vals)
                {
                    if (!Utils.IsStringEmpty(vl))
                    {
                        string[] pars = vl.Split('^');
                        if (pars.Length >= 2 && Utils.IsStringsEqual(r["CODE"], pars[0]))
                        {
                            r["VALUE"] = pars[1];
                        }
                    }
                }
            }

            // The new Document is stored in WSCache through the CurDoc setter; dsPO is null when
            // no print options were cached for this link.
            CurDoc = new Document(link, code, nodelink, Report.TIP.PRINT, "", "", dsPO);

        }

        /// <summary>
        /// Выгрузка справочника cклонений в дбф
        /// </summary>
        /// <param name="conStr">conStr</param>
        private void exportSklonDbf(string conStr)
        {
            // Copies the sklon table into sklon.dbf in the session folder in four steps. A CREATE
            // TABLE runs through the shared ODBC connection, and an OLE DB read of the new, empty
            // table puts its schema into dsf. One parameterised INSERT per row follows through
            // ODBC, and recodeDBF runs on dsf last. The connection string argument is used only
            // for the SQL Server query.
            DataSet ds = SQLCommon.ExecuteDataSet(conStr, @"select * from dictionary_sklon");
            ds.Tables[0].TableName = "sklon";

            // The OLE DB connection is opened once with MACHINE collation and closed, then
            // switched to RUSSIAN collation for later use; the other DBF writers here follow the
            // same open-close-switch sequence.
            OleDbConnection oc = new OleDbConnection(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
            oc.Open();
            oc.Close();
            oc.ConnectionString = @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
            DataSet dsf = new DataSet("DSF");
            DataTable dt = ds.Tables[0];

            this.oc1.Close();
            this.oc1.Open();
            string fields = "";
            StringBuilder sb = new StringBuilder(500);
            foreach (DataColumn col in dt.Columns)
            {
                string curCol = col.ColumnName.ToLower();
                if (curCol.Length > 10)
                {
                    curCol = curCol.Substring(0, 10);
                }
                string sqlType = "";
                // Int32, Int16, Byte and Boolean become Int, strings VarChar sized to the longest
                // value in the column, Decimal Money, and DateTime DateTime.
                switch (col.DataType.ToString())
                {
                    case "System.Int32":
                    case "System.Int16":
                    case "System.Byte":
                    case "System.Boolean":
                        sqlType = "Int";
                        break;
                    case "System.String":
                        int max = 0;
                        foreach (DataRow r in dt.Rows)
                        {
                            if (r[col.ColumnName].ToString().Length > max)
                            {
                                max = r[col.ColumnName].ToString().Length;
                            }
                        }
                        sqlType = String.Format("VarChar({0})", max);
                        break;
                    case "System.Decimal":
                        sqlType = "Money";
                        break;
                    case "System.DateTime":
                        sqlType = "DateTime";
                        break;
                }

                // Names cut to 10 characters are made unique as in ModifyDs, here by a substring
                // search in the comma-separated list held in sb.
                int numberField = 2;
                while ((curCol.Length == 10) && (sb.ToString().IndexOf(curCol) > -1))
                {
                    curCol = curCol.Substring(0, 9) + numberField;
                    ++numberField;
                }

                fields = fields + "[" + curCol + "] " + sqlType + " null,";
                sb.AppendFormat("{0},", curCol);
            }
            fields = fields.Substring(0, fields.Length - 1);
            // The table is named after dt.TableName, sklon, in the folder the ODBC connection
            // points at.
            OdbcCommand createCommand = new OdbcCommand(String.Format("create table {1}({0})", fields, dt.TableName), this.oc1);
            createCommand.ExecuteNonQuery();

            string fldsName = sb.ToString();
            fldsName = fldsName.Substring(0, fldsName.Length - 1);
            string sel1 = String.Format("select {1} from {0}", dt.TableName, fldsName);
            this.oc1.Close();
            oc.Open();
            // Filling dsf from the table just created gives recodeDBF a table named sklon; dsf
            // gets only the name and schema, no rows.
            OleDbDataAdapter obdae = new OleDbDataAdapter(new OleDbCommand(sel1, oc));
            obdae.Fill(dsf, dt.TableName);
            oc.Close();
            this.oc1.Close();

            string strInsert = "";
            sb = new StringBuilder(500);
            // The column names are rebuilt with the same cut and numbering as above. This loop and
            // the CREATE loop must stay in step, or the INSERT names fields that do not exist.
            foreach (DataColumn col in ds.Tables["sklon"].Columns)
            {
                string curCol = col.ColumnName.ToLower();
                if (curCol.Length > 10)
                {
                    curCol = curCol.Substring(0, 10);
                }
                int numberField = 2;
                while ((curCol.Length == 10) && (sb.ToString().IndexOf(curCol) > -1))
                {
                    curCol = curCol.Substring(0, 9) + numberField;
                    ++numberField;
                }
                sb.AppendFormat("{0},", curCol);
                strInsert += String.Format("[{0}],", curCol);
            }
            strInsert = strInsert.Substring(0, strInsert.Length - 1);

            this.oc1.Open();
            foreach (DataRow row in ds.Tables["sklon"].Rows)
            {
                string values = "";
                OdbcCommand insertCommand = new OdbcCommand();
                foreach (DataColumn col in ds.Tables["sklon"].Columns)
                {
                    string str;
                    // The ODBC provider binds ? markers by position, not by the @ names, so
                    // parameters must be added in column order. Strings go in as parameters and
                    // other non-date values as literal text. Dates are written as the short date
                    // with dots turned into slashes, and NULL dates as null.
                    if (col.DataType.ToString() == "System.String")
                    {
                        str = "?";
                        insertCommand.Parameters.AddWithValue("@" + col.ColumnName, row[col.ColumnName].ToString());
                    }
                    else if (col.DataType.ToString() != "System.DateTime")
                    {
                        str = row[col.ColumnName].ToString();
                    }
                    else if (row[col.ColumnName] != DBNull.Value)
                    {
                        str = Convert.ToDateTime(row[col.ColumnName]).ToShortDateString();
                        str = str.Replace('.', '/');
                    }
                    else
                    {
                        str = "null";
                    }

                    // A non-string value whose text is empty, such as DBNull in a numeric column,
                    // is written as null.
                    if (string.IsNullOrEmpty(str))
                    {
                        str = "null";
                    }

                    values = values + str + ",";
                }
                values = values.Substring(0, values.Length - 1);

                insertCommand.CommandText = String.Format("insert into sklon({0}) values({1})", strInsert, values);
                insertCommand.Connection = this.oc1;
                insertCommand.ExecuteNonQuery();
            }
            this.oc1.Close();

            // recodeDBF rewrites sklon.dbf with header byte 29 set and, when it was not set
            // before, recodes the records from CP866 to windows-1251.
            recodeDBF(dsf);
        }

        private void packFiles()
        {
            // Each archive is built in its own try block, so a failure is logged and the others
            // are still attempted; OpenReport links all four regardless. The first three take from
            // m_pathTempl the .xlt template, the MODULES entry and the repmaker .xls.
            try
            {
                Zipper.compress(m_pathOut + templName1 + ".zip", m_pathTempl, false, String.Format("{0}", templName1 + ".xlt"));
            }
            catch (Exception e)
            {
                Logger.ERROR(e);
            }
            try
            {
                Zipper.compress(m_pathOut + "modules.zip", m_pathTempl, true, "MODULES");
            }
            catch (Exception e)
            {
                Logger.ERROR(e);
            }
            try
            {
                Zipper.compress(m_pathOut + m_repmakerName + ".zip", m_pathTempl, false, m_repmakerName + ".xls");
            }
            catch (Exception e)
            {
                Logger.ERROR(e);
            }
            try
            {
                // v_report.zip takes from the DBF folder whatever matches the regular expression:
                // v_report.ini and every file ending in .dbf or .fpt.
                Zipper.compress(m_pathOut + "v_report.zip", m_pathDbf, false, @"((v_report.ini)|(\.dbf$)|(\.fpt$))");
            }
            catch (Exception e)
            {
                Logger.ERROR(e);
            }
        }

        private void generateIni(string templ)
        {
            // templName1 is the template name up to .xlt in any case, so Rep.XLT gives Rep; a name
            // without .xlt makes Substring throw. The ini goes into the DBF folder so that
            // packFiles puts it into v_report.zip. Its cells A2–D2 hold the install path, the full
            // template name, the install path again and a query over c_data2.dbf.
            string templName = templ;
            templName1 = templName.Substring(0, templName.ToLower().IndexOf(".xlt"));
            FileInfo file = new FileInfo(m_pathDbf + "v_report.ini");
            StreamWriter writer = file.CreateText();
            writer.WriteLine("[Cells]");
            writer.WriteLine(String.Format("A2={0}", INST_PATH));
            writer.WriteLine(String.Format("B2={0}", templName));
            writer.WriteLine(String.Format("C2={0}", INST_PATH));
            writer.WriteLine(String.Format("D2={0}", "select * from c_data2.dbf"));
            writer.Close();
        }

        /// <summary>
        /// Экспорт настроек
        /// </summary>
        /// <param name="ds">Данные для экспорта</param>
        private void exportNastrDbf(DataSet ds)
        {

            // Creates c_nastr.dbf through the shared ODBC connection, with a 20-character name
            // field and a text value field. It then inserts the same settings as CreateNastrTable,
            // but reads c_data instead of data and period_type instead of period_typ. The
            // connection is closed after CREATE and reopened, then stays open for every
            // insertIntoCNastr call, which needs it open.
            oc1.Open();
            string query = "create table c_nastr(nastr varChar(20), [value] text)";
            OdbcCommand oc = new OdbcCommand(query, oc1);
            oc.ExecuteNonQuery();
            oc1.Close();
            string strNastrVal = " ";

            oc1.Open();
            // doc_num is inserted with its value formatted into the SQL text; every later row goes
            // through insertIntoCNastr with parameters.
            query = String.Format("insert into c_nastr(nastr,[value]) values('{0}','{1}')",
                                                       "doc_num",
                                                       strNastrVal);
            oc = new OdbcCommand(query, oc1);
            oc.ExecuteNonQuery();

            // The period rules match CreateNastrTable. With period_type outside 1–3 the year
            // defaults stand and no REM_ rows are written.
            DateTime calcDate = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]);
            var periodBeg = new DateTime(calcDate.Year, 1, 1);
            var periodEnd = new DateTime(calcDate.Year, 12, 31);
            switch (ds.Tables["c_data"].Rows[0]["period_type"].ToString())
            {
                case "1":
                    strNastrVal = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();

                    // Имя переменной присвоено неправильно с точки зрения СОРМКЛ, содержит является дублирующим.
                    insertIntoCNastr("cYear1", strNastrVal);
                    insertIntoCNastr("REM_YEAR", strNastrVal);
                    insertIntoCNastr("REM_DATE_TYPE", "1");

                    periodBeg = new DateTime(calcDate.Year, 1, 1);
                    periodEnd = new DateTime(calcDate.Year, 12, 31);

                    break;
                case "2":
                    strNastrVal = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();

                    insertIntoCNastr("REM_YEAR", strNastrVal);
                    insertIntoCNastr("REM_DATE_TYPE", "2");

                    strNastrVal = ds.Tables["c_data"].Rows[0]["period"].ToString().Trim();
                    insertIntoCNastr("REM_QUART", strNastrVal);

                    periodBeg = new DateTime(calcDate.Year, (quarter(calcDate) - 1) * 3 + 1, 1);
                    periodEnd = periodBeg.AddMonths(3).AddDays(-1);

                    break;
                case "3":
                    strNastrVal = Convert.ToDateTime(ds.Tables["c_data"].Rows[0]["begin_date"]).Year.ToString().Trim();
                    insertIntoCNastr("REM_YEAR", strNastrVal);
                    insertIntoCNastr("REM_DATE_TYPE", "3");

                    strNastrVal = ds.Tables["c_data"].Rows[0]["begin_date"].ToString().Trim();
                    insertIntoCNastr("REM_MONTH", strNastrVal);

                    periodBeg = new DateTime(calcDate.Year, calcDate.Month, 1);
                    periodEnd = periodBeg.AddMonths(1).AddDays(-1);

                    break;
            }
            strNastrVal = ds.Tables["c_data"].Rows[0]["dep_name"].ToString().Trim();
            insertIntoCNastr("dep_name1", strNastrVal);

            strNastrVal = periodBeg.ToShortDateString();
            insertIntoCNastr("date_BEG", strNastrVal);

            strNastrVal = periodEnd.ToShortDateString();
            insertIntoCNastr("date_END", strNastrVal);

            strNastrVal = periodEnd.ToShortDateString();
            insertIntoCNastr("doc_date", strNastrVal);

            strNastrVal = quarter(periodBeg).ToString();
            insertIntoCNastr("doc_quarter", strNastrVal);

            DataSet ds1 = SQLCommon.ExecuteDataSet("SELECT * FROM dbo.PrintDoc_GetDepData()");
            if (ds1.Tables.Count > 0 && ds1.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr("LONGNAME_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["LONGNAME"].ToString().Trim(), ""));
                insertIntoCNastr("LONGNAME_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["LONGNAME"].ToString().Trim(), ""));
                insertIntoCNastr("ORGNAME_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["ORGNAME"].ToString().Trim(), ""));
                insertIntoCNastr("GLBUH_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["GLBUH"].ToString().Trim(), ""));
                insertIntoCNastr("chief_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["chief"].ToString().Trim(), ""));
                insertIntoCNastr("CHIEF_POST_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["CHIEF_POST"].ToString().Trim(), ""));
                if (ds1.Tables[0].Rows[0]["OKPO"] == DBNull.Value)
                {
                    insertIntoCNastr("OKPO_OUR", "#");
                }
                else
                {
                    insertIntoCNastr("OKPO_OUR", "#" + ds1.Tables[0].Rows[0]["OKPO"].ToString().Trim());
                }
                if (ds1.Tables[0].Rows[0]["SONO"] == DBNull.Value)
                {
                    insertIntoCNastr("SONO_OUR", "#");
                }
                else
                {
                    insertIntoCNastr("SONO_OUR", "#" + ds1.Tables[0].Rows[0]["SONO"].ToString().Trim());
                }
                insertIntoCNastr("REM_SONO", Comm.nvl(ds1.Tables[0].Rows[0]["SONO"].ToString().Trim(), ""));
                insertIntoCNastr("REGION_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["REGION"].ToString().Trim(), ""));
                insertIntoCNastr("USER_POST", Comm.nvl(ds1.Tables[0].Rows[0]["USER_POST"].ToString().Trim(), ""));
                insertIntoCNastr("CURR_USER", Comm.nvl(ds1.Tables[0].Rows[0]["CURR_USER"].ToString().Trim(), ""));
                insertIntoCNastr("PPP_CODE", Comm.nvl(ds1.Tables[0].Rows[0]["PPP_CODE"].ToString().Trim(), ""));
                if (ds1.Tables[0].Rows[0]["PPP_CODE"] == DBNull.Value)
                {
                    insertIntoCNastr("PPP_CODE1", "#");
                }
                else
                {
                    insertIntoCNastr("PPP_CODE1", "#" + ds1.Tables[0].Rows[0]["PPP_CODE"].ToString().Trim());
                }
                insertIntoCNastr("PPP_NAME", Comm.nvl(ds1.Tables[0].Rows[0]["PPP_NAME"].ToString().Trim(), ""));
            }
            string workDate = SQLCommon.ExecuteScalar("select workdate from user_info");
            //fl-13567 Как оказалось, табличка дата может быть пуста, но при этом мы не должны вызывать ошибку маппинга в шаблонах 
            if (String.IsNullOrEmpty(workDate))
                workDate = " ";
            insertIntoCNastr("PERIOD_WORK", workDate);

            ds1.Clear();
            ds1 =
                SQLCommon.ExecuteDataSet(
                    @"select face_name from dictionary_otv_face dotf, user_info ui
                                                  where ui.dep_link = dotf.dep_link and dotf.name = 'Кассир'");
            if (ds1.Tables.Count > 0 && ds1.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr("kassir_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["face_name"].ToString(), ""));
            }
            ds1.Clear();
            ds1 =
                SQLCommon.ExecuteDataSet(
                    @"select face_name from dictionary_otv_face dotf, user_info ui
                                                  where ui.dep_link = dotf.dep_link and dotf.name = 'Рук.кадровой службы'");
            if (ds1.Tables.Count > 0 && ds1.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr("kadr_OUR", Comm.nvl(ds1.Tables[0].Rows[0]["face_name"].ToString(), ""));
            }
            ds1.Clear();
            ds1 =
                SQLCommon.ExecuteDataSet(
                    @"SELECT * FROM dbo.GET_KADR_ORDER_HEADER_DATA()");
            if (ds1.Tables.Count > 0 && ds1.Tables[0].Rows.Count > 0)
            {
                insertIntoCNastr("HEAD", Comm.nvl(ds1.Tables[0].Rows[0]["ORD_HEAD"].ToString(), ""));
                insertIntoCNastr("TOWN", Comm.nvl(ds1.Tables[0].Rows[0]["TOWN"].ToString().Trim(), ""));
            }

            // Every column of row 0 of REP_NASTR is appended as a setting after the built-in ones.
            foreach (DataColumn col in ds.Tables["REP_NASTR"].Columns)
            {
                insertIntoCNastr(col.ColumnName, ds.Tables["REP_NASTR"].Rows[0][col.ColumnName].ToString());
            }
            // The ODBC connection is closed before c_nastr.dbf is rewritten below.
            oc1.Close();

            // Актуализация кодовой страницы c_nastr.dbf
            {
                // bTxt stays true when header byte 29 already holds the flag value. Otherwise the
                // flag is set and each record-sized chunk is recoded from CP866 to windows-1251.
                bool bTxt = true;
                if (File.Exists(m_pathDbf + @"\c_nastr.dbf"))
                {
                    // The copy goes to c_nastr.tmp, opened with CreateNew, which throws if a
                    // c_nastr.tmp is left over from an earlier run.
                    FileStream fs = File.Open(m_pathDbf + @"\c_nastr.dbf", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    FileStream fst = File.Open(m_pathDbf + @"\c_nastr.tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                    byte[] header = new byte[32];
                    fs.Read(header, 0, 31);
                    // dBase header bytes 8–9 and 10–11 hold the header length and the record
                    // length, low byte first. poz_b is the header length less 32, and poz_o is one
                    // record: bytes 97,0 and 21,0 give poz_b 65 and poz_o 21.
                    int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                    int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                    if (header[29] != 201)
                    {
                        bTxt = false;
                        header[29] = 201; // флаг что дбф в русской кодировке
                    }
                    // The header, then poz_b bytes of field descriptors, then the records in
                    // chunks of poz_o bytes are copied to the temp file.
                    fst.Write(header, 0, 31);

                    // переносим оглавление таблицы
                    header = new byte[(poz_b)+1];
                    fs.Read(header, 0, poz_b);
                    fst.Write(header, 0, poz_b);

                    header = new byte[(poz_o)+1];
                    int read = 0;
                    while ((read = fs.Read(header, 0, poz_o)) > 0)
                    {
                        if (!bTxt)
                            header = Encoding.GetEncoding(@"windows-1251").GetBytes(Encoding.GetEncoding(@"CP866").GetChars(header, 0, poz_o), 0, poz_o);
                        fst.Write(header, 0, read);
                    }

                    fst.Close();
                    fs.Close();

                    File.Delete(m_pathDbf + @"\c_nastr.dbf");
                    File.Move(m_pathDbf + @"\c_nastr.tmp", m_pathDbf + @"\c_nastr.dbf");
                    File.Delete(m_pathDbf + @"\c_nastr.tmp");
                }
            }
        }

        /// <summary>
        /// Выгрузка dbf из таблиц
        /// </summary>
        /// <param name="ds">Датасет с данных. Таблицы: data - основные данные и data{0} дополнительные</param>
        /// <param name="form14">Примение к 2НДФЛ</param>
        /// <param name="link">Ссылка на документ</param>
        private void exportDataDbf(DataSet ds, bool form14, string link)
        {
            // Writes the REP_* tables as c_data, c_data2 … dBase files into the session folder. It
            // empties the folders, creates each table through the shared ODBC connection with the
            // kept columns, and reads the empty tables back through OLE DB into dsf to get their
            // schemas. It then fills dsf with the rows of the extra tables and inserts the single
            // c_data row through ODBC. Last, it writes each dsf table again through the one-table
            // exportDataDbf overload and recodes the files.
            string[] lstSelect = new string[ds.Tables.Count + 1];
            string[] lstCreate = new string[ds.Tables.Count + 1];

            DirectoryInfo dbfPath = new DirectoryInfo(m_pathDbf);
            FileInfo[] fi = dbfPath.GetFiles();
            // Every file except empty.dbf is deleted from the DBF folder, and the output folder is
            // emptied completely, so each run starts from clean folders.
            foreach (FileInfo f in fi)
            {
                if (f.Name != "empty.dbf")
                    f.Delete();
            }

            DirectoryInfo outPath = new DirectoryInfo(m_pathOut);
            fi = outPath.GetFiles();
            foreach (FileInfo f in fi)
            {
                f.Delete();
            }

			OleDbConnection oc = new OleDbConnection(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
				@";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
            oc.Open();
            oc.Close();
			oc.ConnectionString = @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
				@";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
            OleDbCommand oc2 = new OleDbCommand();
            // This oc1 is a local OdbcCommand that hides the field of the same name; the ODBC
            // connection is reached as this.oc1.
            OdbcCommand oc1 = new OdbcCommand();
            OdbcDataAdapter obda = new OdbcDataAdapter();
            obda.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            OleDbDataAdapter obdae = new OleDbDataAdapter();
            obdae.MissingSchemaAction = MissingSchemaAction.AddWithKey;
            oc2.Connection = oc;
            oc1.Connection = this.oc1;
            DataSet dsf = new DataSet("DSF");
            StringBuilder sb = new StringBuilder(500);
            StringBuilder sb1 = new StringBuilder(500);
            int i = 0;
            // i counts only REP_* tables, giving c_data for the first, c_data2 for a second
            // REP_TABLE and so on, as in ModifyDs. The rename is made on the table inside ds.
            foreach (DataTable dt in ds.Tables)
            {
                if (dt.TableName.ToUpper().StartsWith("REP_TABLE") || dt.TableName.ToUpper().StartsWith("REP_HEAD"))
                {
                    string v = "";
                    if (dt.TableName.ToUpper().StartsWith("REP_TABLE") && i > 0)
                    {
						v = (i + 1).ToString();
                    }
                    dt.TableName = "c_data" + v;
                    //Выгрузка в эксель
                    this.oc1.Close();
                    this.oc1.Open();
                    string fields = "";
                    sb = new StringBuilder(500);
                    sb1 = new StringBuilder(500);
                    foreach (DataColumn col in dt.Columns)
                    {
                        // Detail tables keep only del, code, orders and col… columns. The c_data
                        // table keeps every column, and so does every table when form14 is true.
                        if (col.ColumnName == "del" || col.ColumnName == "code" || col.ColumnName == "orders" || col.ColumnName.StartsWith("col") || dt.TableName == "c_data" || form14)
                        {
                            string curCol = col.ColumnName.ToLower();
                            if (curCol.Length > 10)
                            {
                                curCol = curCol.Substring(0, 10);
                            }
                            string type = col.DataType.ToString();
                            string sqlType = "";
                            switch (type)
                            {
                                case "System.Int32":
                                    sqlType = "Int";
                                    break;
                                case "System.Int16":
                                    sqlType = "Int";
                                    break;
                                case "System.Byte":
                                    sqlType = "Int";
                                    break;

                                case "System.Boolean":
                                    sqlType = "Int";
                                    break;

                                // Strings become Char sized to the longest value, at least 1, and
                                // lengths of 255 or more are capped at VarChar(254). Values abc
                                // and abcdef give Char(6); Decimal and Double both become Money.
                                case "System.String":
                                    int max = 1;

                                    foreach (DataRow r in dt.Rows)
                                    {
                                        if (r[col.ColumnName].ToString().Length > max)
                                        {
                                            max = r[col.ColumnName].ToString().Length;
                                        }
                                    }

                                    if (max < 255)
                                        sqlType = String.Format("Char({0})", max);
                                    else
                                        sqlType = String.Format("VarChar({0})", 254);

                                    break;
                                case "System.Decimal":
                                case "System.Double":
                                    sqlType = "Money";
                                    break;
                                case "System.DateTime":
                                    sqlType = "DateTime";
                                    break;
                            }

                            int numberField = 2;
                            while ((curCol.Length == 10) && (sb.ToString().IndexOf(curCol) > -1))
                            {
                                curCol = curCol.Substring(0, 9) + numberField;
                                ++numberField;
                            }

                            fields = fields + "[" + curCol + "] " + sqlType + " null,";
                            sb.AppendFormat("{0},", curCol);
                            sb1.AppendFormat("[{0}],", curCol);
                        }
                    }
                    // The trailing comma is cut from fields; a table that keeps no column leaves
                    // fields empty and Substring throws.
                    fields = fields.Substring(0, fields.Length - 1);
                    OdbcCommand oc6 = new OdbcCommand(String.Format("create table {1}({0})", fields, dt.TableName), this.oc1);
                    Logger.DEBUG("exportDataDbf ExecuteNonQuery(1)");
                    Logger.DEBUG("TableName: " + dt.TableName);
                    Logger.DEBUG("fields: " + fields);
                    oc6.ExecuteNonQuery();
                    {
                        string fldsName = sb1.ToString();
                        fldsName = fldsName.Substring(0, fldsName.Length - 1);
                        string sel1 = String.Format("select {1} from {0}", dt.TableName, fldsName);
                        lstSelect[i] = sel1;
                        lstCreate[i] = String.Format("create table {1}({0})", fields, dt.TableName);
                        this.oc1.Close();
						oc.Open();
                        // dsf is filled through a SELECT of the kept names, brackets removed, on
                        // the RUSSIAN-collation OLE DB connection. The table is still empty here,
                        // so dsf receives only its schema under the c_data… name.
                        obdae = new OleDbDataAdapter("select * from " + dt.TableName, @"User ID=;DSN=;Collating Sequence=MACHINE;Data Source=""" + m_pathDbf +
							@""";Provider=""VFPOLEDB.1"";Cache Authentication=False;Mask Password=False;persist security info=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
                        oc1.CommandText = sel1;
                        obda.SelectCommand = oc1;
                        obdae.SelectCommand = new OleDbCommand(oc1.CommandText.Replace("[", "").Replace("]", ""));
                        obdae.SelectCommand.Connection = oc;
                        obdae.Fill(dsf, dt.TableName);
                        oc.Close();
                        i++;
                    }
                }
            }
            oc.Close();
            this.oc1.Close();

            // For each extra table (c_data2 and later, not c_data), an empty source first gets one
            // placeholder row of empty strings and zeros. Each row's kept columns are then copied,
            // with their MaxLength, into the dsf table of the same name. Values are matched by the
            // source column name, so the dsf table must have a column with exactly that name.
            for (int j = 0; j < ds.Tables.Count; j++)
                if (ds.Tables[j].TableName.ToUpper().StartsWith("C_DATA") && ds.Tables[j].TableName.ToUpper() != "C_DATA")
                {
                    if (ds.Tables[j].Rows.Count == 0)
                    {
                        object[] o2 = new object[ds.Tables[j].Columns.Count];
                        for (int o = 0; o < ds.Tables[j].Columns.Count; ++o)
                        {
                            if (ds.Tables[j].Columns[o].DataType == Type.GetType("System.String"))
                                o2[o] = "";
                            else
                                o2[o] = 0;
                        }
                        ds.Tables[j].Rows.Add(o2);
                    }
                    foreach (DataRow r in ds.Tables[j].Rows)
                    {
                        DataRow newR = dsf.Tables[ds.Tables[j].TableName].NewRow();

                        for (int j1 = 0; j1 < ds.Tables[j].Columns.Count; j1++)
                        {
                            if (ds.Tables[j].Columns[j1].ColumnName == "orders" || ds.Tables[j].Columns[j1].ColumnName == "del" || ds.Tables[j].Columns[j1].ColumnName == "code" || ds.Tables[j].Columns[j1].ColumnName.StartsWith("col") || form14)
                            {
                                dsf.Tables[ds.Tables[j].TableName].Columns[ds.Tables[j].Columns[j1].ColumnName].MaxLength = ds.Tables[j].Columns[j1].MaxLength;
                                newR[ds.Tables[j].Columns[j1].ColumnName] = r[j1];
                            }
                        }

                        dsf.Tables[ds.Tables[j].TableName].Rows.Add(newR);

                    }
                }

            {
                // c_data is written as a single INSERT built from its row 0. Strings become
                // positional ? parameters, dates the short date with dots replaced by slashes,
                // other values literal text, and empty text null.
                string strInsert = "";
                {
                    string strInsert1 = "";
                    OdbcCommand oc5 = new OdbcCommand();
                    sb = new StringBuilder(500);
                    foreach (DataColumn col in ds.Tables["c_data"].Columns)
                    {
                        string curCol = col.ColumnName.ToLower();
                        if (curCol.Length > 10)
                        {
                            curCol = curCol.Substring(0, 10);
                        }
                        int numberField = 2;
                        while ((curCol.Length == 10) && (sb.ToString().IndexOf(curCol) > -1))
                        {
                            curCol = curCol.Substring(0, 9) + numberField;
                            ++numberField;
                        }

                        sb.AppendFormat("{0},", curCol);
                        strInsert = strInsert + String.Format("[{0}],", curCol);
                        string str;
                        if (col.DataType.ToString() == "System.String")
                        {
                            str = "?";
                            oc5.Parameters.AddWithValue("@" + curCol, ds.Tables["c_data"].Rows[0][col.ColumnName].ToString());
                        }
                        else
                        {
                            if (col.DataType.ToString() != "System.DateTime")
                            {
                                str = ds.Tables["c_data"].Rows[0][col.ColumnName].ToString();
                            }
                            else
                            {
                                str = Convert.ToDateTime(ds.Tables["c_data"].Rows[0][col.ColumnName]).ToShortDateString();
                                str = str.Replace('.', '/');
                            }
                        }

                        if (string.IsNullOrEmpty(str))
                        {
                            str = "null";
                        }

                        strInsert1 = strInsert1 + str + ",";
                    }
                    strInsert1 = strInsert1.Substring(0, strInsert1.Length - 1);

                    strInsert = strInsert.Substring(0, strInsert.Length - 1);
                    string insrt = String.Format("insert into c_data({0}) values({1})", strInsert, strInsert1);
                    oc5.CommandText = insrt;
                    oc5.Connection = this.oc1;
                    this.oc1.Open();
                    oc5.ExecuteNonQuery();
                    this.oc1.Close();
                    OdbcCommandBuilder oc4 = new OdbcCommandBuilder(obda);
					// Each dsf table is written by exportDataDbf(DataSet) inside a one-table
					// DataSet. For c_data, the ds table with all its rows is used instead of the
					// dsf one. With form14, c_data2 is not taken from dsf: RO_VIEW_FORM14_NASTR
					// runs again and SqlToDbf writes its result straight from SQL Server.
					for (int j = 0; j < dsf.Tables.Count; j++)
						if (dsf.Tables[j].TableName != "c_data2" || !form14)
						{
							if (dsf.Tables[j].TableName != "c_data")
							{
								using (DataSet dsf1 = new DataSet())
								{
									//Вывод в эксель для doc_head
									dsf1.Tables.Add(dsf.Tables[j].Copy());
									exportDataDbf(dsf1);
								}
							}
							else
							{
								using (DataSet dsf1 = new DataSet())
								{
									//Вывод в эксель для c_data
									dsf1.Tables.Add(ds.Tables["c_data"].Copy());
									exportDataDbf(dsf1);
								}
							}
						}
						else
                        {
                            // The command gets a fresh SqlConnection; SqlToDbf opens it and, since
                            // it was closed on entry, closes it in its finally block.
                            SqlCommand command = new SqlCommand("dbo.RO_VIEW_FORM14_NASTR @link, NULL, 1, 1",
                                                                    new SqlConnection(UserID.GetUID().ConnectionString));
                            command.Parameters.AddWithValue("@link", link);

                            SqlToDbf(command, "c_data.dbf");
                        }
                    // recodeDBF then rewrites every file named after a dsf table.
                    recodeDBF(dsf);
                }
            }
        }

        /// <summary>
        /// Перевод дбф в кодировку, поддерживаемой FOX
        /// </summary>
        /// <param name="dsf">набор из таблиц дбф</param>
        private void recodeDBF(DataSet dsf)
        {
            // For each table in dsf whose file exists, copies it to <name>.dbftmp with header byte
            // 29 set to 201. When the byte held another value, record chunks are recoded from
            // CP866 to windows-1251. The second loop puts each temp copy in place of its original.
            bool bTxt = true;
            int j;
            string fname;
            for (j = 0; j < dsf.Tables.Count; j++)
            {
                fname = m_pathDbf + @"//" + dsf.Tables[j].TableName + ".dbf";
                if (File.Exists(fname))
                {
                    FileStream fs = File.Open(fname, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    FileStream fst = File.Open(fname + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                    byte[] header = new byte[32];
                    fs.Read(header, 0, 31);
                    int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                    int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                    if (header[29] != 201) // не для дбф написанный fox
                    {
                        bTxt = false;
                        header[29] = 201;
                    }

                    fst.Write(header, 0, 31);

                    // переносим оглавление таблицы
                    header = new byte[poz_b + 1];
                    fs.Read(header, 0, poz_b);
                    fst.Write(header, 0, poz_b);

                    header = new byte[poz_o + 1];
                    int read = 0;
                    while ((read = fs.Read(header, 0, poz_o)) > 0)
                    {
                        if (!bTxt)
                            header = Encoding.GetEncoding(@"windows-1251").GetBytes(Encoding.GetEncoding(@"CP866").GetChars(header, 0, poz_o), 0, poz_o);
                        fst.Write(header, 0, read);
                    }
                    fst.Close();
                    fs.Close();
                }
            }
            for (int i = 0; i < dsf.Tables.Count; i++)
            {
                fname = m_pathDbf + @"//" + dsf.Tables[i].TableName + ".dbf";
                File.Delete(fname);
                File.Move(fname + "tmp", fname);
                File.Delete(fname + "tmp");
            }
        }

        /// <summary>
        /// Запись настроек в дбф
        /// </summary>
        /// <param name="nastr">Настройка</param>
        /// <param name="val">Значение настройки</param>
        private void insertIntoCNastr(string nastr, string val)
        {
            // Inserts one setting through the shared oc1, which the caller must already have
            // opened. The two ? markers are bound by position, so the name parameter must be added
            // before the value; null arguments become empty strings.
            OdbcCommand oc = new OdbcCommand("insert into c_nastr(nastr,[value]) values(?,?)", oc1);
            oc.Parameters.AddWithValue("@nastr", nastr ?? string.Empty);
            oc.Parameters.AddWithValue("@value", val ?? string.Empty);
            oc.ExecuteNonQuery();
        }

        private static SqlCommand CreateCommand(string connectionString, string commandText, int commandTimeout)
        {
            // Each command gets its own new SqlConnection. ExecuteDataSet and ExecuteScalar
            // dispose that connection, so a command can run only once through them.
            SqlCommand command = new SqlCommand(commandText, new SqlConnection(connectionString));
            command.CommandTimeout = commandTimeout;
            return command;
        }

        private static DataSet ExecuteDataSet(SqlCommand command)
        {
            // SqlDataAdapter.Fill opens the closed connection itself and closes it again; the
            // using then disposes it.
            using (command.Connection)
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                DataSet result = new DataSet();
                adapter.Fill(result);
                return result;
            }
        }

        private static object ExecuteScalar(SqlCommand command)
        {
            using (command.Connection)
            {
                command.Connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Получает номер квартала по дате
        /// </summary>
        /// <param name="date">Дата</param>
        /// <returns>Номер квартала</returns>
        private static int quarter(DateTime date)
        {
            // Builds a month-to-quarter table by integer division: index i (month − 1) maps to i /
            // 3 + 1, so months 1–3 give 1, 4–6 give 2, 7–9 give 3 and 10–12 give 4. For month 8,
            // index 7 / 3 = 2, and the result is 3.
            int[] arQuarter = new int[12];
            int i;

            for (i = 0; i < 12; i++)
            {
                arQuarter[i] = Convert.ToInt32(Math.Round(Convert.ToDouble(i / 3))) + 1;
            }

            int quart = arQuarter[date.Month - 1];
            return quart;
        }

        public void SqlToDbf(SqlCommand aSqlCommand, string aFileName)
        {
            // Copies a SQL Server query result into a dBase file. The command runs once for its
            // schema, which becomes a CREATE TABLE named after the file and a matching SELECT. It
            // runs again through SqlDataAdapter to fetch the rows, which OleDbDataAdapter.Update
            // inserts. The connection is closed in finally only if it was not open on entry.
            ConnectionState lvConnectionState = aSqlCommand.Connection.State;
            SqlDataReader lvReader;
            DataTable lvSchema;
            string lvCreateTableQuery;
            string lvSelectTableQuery;

            try
            {
                // Any earlier file of that name is deleted first; File.Delete does nothing when
                // the file does not exist.
                File.Delete(m_pathDbf + aFileName);
                if (aSqlCommand.Connection.State != ConnectionState.Open)
                    aSqlCommand.Connection.Open();
                // The timeout is raised to 600 seconds for both runs of the command.
                aSqlCommand.CommandTimeout = 600;
                lvReader = aSqlCommand.ExecuteReader();
                lvSchema = lvReader.GetSchemaTable();

                // Path.GetFileName keeps only the file name, so an argument of c_data.dbf gives
                // the table [c_data.dbf] in the folder the OLE DB connection names.
                lvCreateTableQuery = "CREATE TABLE [" + Path.GetFileName(aFileName) + "] (";
                lvSelectTableQuery = "SELECT ";

                for (int i = 0; i < lvReader.FieldCount; i++)
                {
                    // Column names are double-quoted in CREATE but left bare in the SELECT; the
                    // types come from getDbfFieldType(DataRow).
                    if (lvSchema != null)
                    {
                        lvSelectTableQuery += lvSchema.Rows[i]["ColumnName"].ToString();
                        lvCreateTableQuery += String.Format("\"{0}\" {1}", lvSchema.Rows[i]["ColumnName"],
                                                                                         getDbfFieldType(lvSchema.Rows[i]));
                    }
                    if (i + 1 < lvReader.FieldCount)
                    {
                        lvCreateTableQuery += ", ";
                        lvSelectTableQuery += ", ";
                    }
                }

                lvCreateTableQuery += ")";
                lvSelectTableQuery = lvSelectTableQuery + " FROM [" + Path.GetFileName(aFileName) + "]";
                // The reader is closed before the adapter runs the command again, because a
                // SqlConnection with an open reader cannot execute another command.
                lvReader.Close();
				String lcConnection = String.Format(
					@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf);
				String lcConnection1 = String.Format(
					@"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf);

                OleDbConnection lvDbaseConnection = new OleDbConnection(lcConnection);
                lvDbaseConnection.Open();
                lvDbaseConnection.Close();
                lvDbaseConnection.ConnectionString = lcConnection1;

                OleDbCommand lvCreateDbfTable = new OleDbCommand(lvCreateTableQuery, lvDbaseConnection);
                lvDbaseConnection.Open();
                lvCreateDbfTable.ExecuteNonQuery();
                lvDbaseConnection.Close();

                OleDbCommand lvSelectToDbaseCommand = new OleDbCommand(lvSelectTableQuery, lvDbaseConnection);

                SqlDataAdapter lvDataAdapter = new SqlDataAdapter(aSqlCommand);
                OleDbDataAdapter lvOleDbApter = new OleDbDataAdapter(lvSelectToDbaseCommand);
                DataSet lvDataSet = new DataSet();
                // AcceptChangesDuringFill = false leaves the filled rows in the Added state.
                // Update inserts only Added rows, through the INSERT the OleDbCommandBuilder
                // derives from the SELECT, so without this setting no rows would be written.
                lvDataAdapter.AcceptChangesDuringFill = false;
                lvDataAdapter.Fill(lvDataSet, "tmpTable");
                new OleDbCommandBuilder(lvOleDbApter);
                lvOleDbApter.AcceptChangesDuringFill = false;
                lvOleDbApter.Update(lvDataSet, "tmpTable");
            }
            finally
            {
                if (lvConnectionState != ConnectionState.Open)
                    aSqlCommand.Connection.Close();
            }
            // Актуализация кодовой страницы
            string dbfFilePath = m_pathDbf + aFileName;
            // After the insert, the file is copied to <name>tmp with header byte 29 set, without
            // recoding the records, and the copy replaces the original.
            if (File.Exists(dbfFilePath))
            {
                FileStream fs = File.Open(dbfFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                FileStream fst = File.Open(dbfFilePath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                byte[] header = new byte[32];
                fs.Read(header, 0, 31);
                int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                header[29] = 201; // флаг что дбф в русской кодировке
                fst.Write(header, 0, 31);

                // переносим оглавление таблицы
                header = new byte[(poz_b) + 1];
                fs.Read(header, 0, poz_b);
                fst.Write(header, 0, poz_b);

                header = new byte[(poz_o) + 1];
                int read = 0;
                while ((read = fs.Read(header, 0, poz_o)) > 0)
                    fst.Write(header, 0, read);

                fst.Close();
                fs.Close();

            }
            File.Delete(dbfFilePath);
            File.Move(dbfFilePath + "tmp", dbfFilePath);
            File.Delete(dbfFilePath + "tmp");
        }

        public void SqlToDbf(DataTable dt, string aFileName)
        {
            // Writes a DataTable to a dBase file through OLE DB. Field sizes start at 20 and grow
            // to the longest value, but getDbfFieldType(string, int) turns every string into Memo
            // and any size over 254 into Memo. Update inserts only rows whose RowState is Added,
            // so rows already accepted in dt are not written.
            File.Delete(m_pathDbf + aFileName);
            using (DataTable dt1 = dt.Copy())
            {
                string lvCreateTableQuery = "CREATE TABLE [" + Path.GetFileName(aFileName) + "] (";
                string lvSelectTableQuery = "SELECT ";

                for (int i = 0; i < dt1.Columns.Count; i++)
                {
                    int len = 20;
                    foreach (DataRow r in dt1.Rows)
                    {
                        if (r[i].ToString().Length > len)
                            len = r[i].ToString().Length;
                    }
                    lvSelectTableQuery += dt1.Columns[i].ColumnName;
                    lvCreateTableQuery += @"""" + dt1.Columns[i].ColumnName + @""" " +
                                          getDbfFieldType(dt1.Columns[i].DataType.ToString(), len);

                    if (i + 1 < dt1.Columns.Count)
                    {
                        lvCreateTableQuery += ", ";
                        lvSelectTableQuery += ", ";
                    }
                }

                lvCreateTableQuery += ")";
                lvSelectTableQuery = lvSelectTableQuery + " FROM [" + Path.GetFileName(aFileName) + "]";
                string lcConnection = String.Format(
                    @"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf);
                string lcConnection1 = String.Format(
                    @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source={0};Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False", m_pathDbf);

                OleDbConnection lvDbaseConnection = new OleDbConnection(lcConnection);
                lvDbaseConnection.Open();
                lvDbaseConnection.Close();
                lvDbaseConnection.ConnectionString = lcConnection1;
                OleDbCommand lvCreateDbfTable = new OleDbCommand(lvCreateTableQuery, lvDbaseConnection);
                lvDbaseConnection.Open();
                lvCreateDbfTable.ExecuteNonQuery();
                lvDbaseConnection.Close();
                OleDbCommand lvSelectToDbaseCommand = new OleDbCommand(lvSelectTableQuery, lvDbaseConnection);
                OleDbDataAdapter lvOleDbApter = new OleDbDataAdapter(lvSelectToDbaseCommand);
                using (DataSet lvDataSet = new DataSet())
                {
                    // dt.Copy keeps each row's RowState, and the copy keeps dt.TableName, which
                    // Update uses to find the table.
                    lvDataSet.Tables.Add(dt.Copy());
                    new OleDbCommandBuilder(lvOleDbApter);
                    lvOleDbApter.AcceptChangesDuringFill = false;
                    lvOleDbApter.Update(lvDataSet, dt.TableName);
                }
            }
            // Актуализация кодовой страницы
            {
                string dbfFilePath = m_pathDbf + aFileName;
                if (File.Exists(dbfFilePath))
                {
                    FileStream fs = File.Open(dbfFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    FileStream fst = File.Open(dbfFilePath + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                    byte[] header = new byte[32];
                    fs.Read(header, 0, 31);
                    int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                    int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                    header[29] = 201; // флаг что дбф в русской кодировке
                    fst.Write(header, 0, 31);

                    // переносим оглавление таблицы
                    header = new byte[(poz_b) + 1];
                    fs.Read(header, 0, poz_b);
                    fst.Write(header, 0, poz_b);

                    header = new byte[(poz_o) + 1];
                    int read = 0;
                    while ((read = fs.Read(header, 0, poz_o)) > 0)
                        fst.Write(header, 0, read);

                    fst.Close();
                    fs.Close();

                }
                File.Delete(dbfFilePath);
                File.Move(dbfFilePath + "tmp", dbfFilePath);
                File.Delete(dbfFilePath + "tmp");
            }
        }

        // Получение строки о типе данных dbf поля
        private static String getDbfFieldType(DataRow aField)
        {
            // Maps a row of SqlDataReader.GetSchemaTable to a dBase type. A ColumnSize above 254
            // wins over the data type and yields Memo. Strings and byte arrays become
            // Char(ColumnSize), and Decimal becomes Numeric(precision,scale) when NumericPrecision
            // parses above 0, so 18 and 2 give Numeric(18,2). Other numbers become plain Numeric,
            // and unknown types Char.
            String dataType = aField["DataType"].ToString();
            Int32 columnSize = Convert.ToInt32(aField["ColumnSize"]);
            string numeric = "Numeric";
            if (aField.Table.Columns.Contains("NumericPrecision") && aField.Table.Columns.Contains("NumericScale"))
            {
                int i;
                int.TryParse(aField["NumericPrecision"].ToString(), out i);
                if (i > 0)
                    numeric = String.Format("Numeric({0},{1})", aField["NumericPrecision"], aField["NumericScale"]);
            }

            if (columnSize > 254)
            {
                return "Memo";
            }

            if (dataType == "System.Byte[]")
                return String.Format("Char({0})", columnSize);

            if (dataType == "System.String")
                return "Char(" + columnSize + ")";

            if (dataType == "System.Boolean")
                return "Logical";

            if (dataType == "System.DateTime")
                return "Date";
            if (dataType == "System.Int16")
                return "Numeric";

            if (dataType == "System.Int32")
                return "Numeric";

            if (dataType == "System.Int64")
                return "Numeric";

            if (dataType == "System.Decimal")
                return numeric;
            if (dataType == "System.Double")
                return "Numeric";

            if (dataType == "System.Single")
                return "Numeric";

            if (dataType == "System.Byte")
                return "Numeric";

            if (dataType == "System.Guid")
                return "Char(36)";

            return "Char";
        }

        /// <summary>
        /// Получение типа поля в dBase
        /// </summary>
        /// <param name="aDataType">Тип данных поля</param>
        /// <param name="aColumnSize">Размер поля</param>
        /// <returns>Поле dBase</returns>
        private static String getDbfFieldType(String aDataType, Int32 aColumnSize)
        {
            // Same mapping for a .NET type name and a measured length, except that strings always
            // become Memo and Decimal plain Numeric; a length above 254 gives Memo for any type.
            if (aColumnSize > 254)
            {
                return "Memo";
            }

            if (aDataType == "System.Byte[]")
                return String.Format("Char({0})", aColumnSize);

            if (aDataType == "System.String")
                return "Memo";
            if (aDataType == "System.Boolean")
                return "Logical";

            if (aDataType == "System.DateTime")
                return "Date";

            if (aDataType == "System.Int16")
                return "Numeric";

            if (aDataType == "System.Int32")
                return "Numeric";

            if (aDataType == "System.Int64")
                return "Numeric";

            if (aDataType == "System.Decimal")
                return "Numeric";

            if (aDataType == "System.Double")
                return "Numeric";

            if (aDataType == "System.Single")
                return "Numeric";
            if (aDataType == "System.Byte")
                return "Numeric";

            if (aDataType == "System.Guid")
                return "Char(36)";

            return "Char";
        }

        private void saveDS(DataSet ds, String tablename, String selCom, String crCom, String path, int t)
        {
            // Writes the table into a dBase file through VFP OLE DB: CREATE with crCom, then
            // Update through a command builder on selCom. The file is read back; if its row count
            // differs, rows are inserted one by one. If the count still differs, the file is
            // deleted and saveDS1 retries through ODBC. tablename and index t must refer to the
            // same table of ds.
            Logger.DEBUG(@"Выгрузка в стандартном режиме");
            Logger.DEBUG("Количество строк:" + ds.Tables[t].Rows.Count);
            OleDbConnection oc = new OleDbConnection(@"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + path +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
            OleDbConnection oc1 = new OleDbConnection(@"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + path +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False");
            oc.Open();
            oc.Close();
            // oc takes oc1's RUSSIAN connection string after one open and close under MACHINE
            // collation; oc1 itself is never opened.
            oc.ConnectionString = oc1.ConnectionString;
            OleDbCommand oc2 = new OleDbCommand(crCom, oc);
            oc.Open();
            oc2.ExecuteNonQuery();
            oc.Close();
            OleDbCommand oc3 = new OleDbCommand(selCom, oc);
            OleDbDataAdapter oleda = new OleDbDataAdapter(oc3);
            OleDbCommandBuilder oc4 = new OleDbCommandBuilder(oleda);

            try
            {
                // Update inserts only rows in the Added state; the read-back below catches the
                // case where it wrote fewer rows.
                oleda.Update(ds, tablename);
				using (DataSet dsf = new DataSet())
				{
					OleDbDataAdapter obdae = new OleDbDataAdapter("select * from " + tablename, oc);
					obdae.Fill(dsf);
					if (dsf.Tables[0].Rows.Count != ds.Tables[tablename].Rows.Count)
					{
						Logger.DEBUG("Попытка построчного сохранения через OleDb: Update не сработал по неизвестной причине");
						foreach (DataRow r in ds.Tables[tablename].Rows)
						{
							OleDbCommand oc5 = new OleDbCommand();

							string names = "";
							string values = "";

							foreach (DataColumn cols in ds.Tables[tablename].Columns)
							{
								// Strings go in as positional ? parameters. Dates are written as
								// the OLE Automation number of their date part, the text before
								// the first space parsed with the current culture. Other values
								// have commas turned into dots, so 12,5 becomes 12.5, and DBNull
								// becomes null.
								names += String.Format("[{0}],", cols.ColumnName);
								if (r[cols.ColumnName] != DBNull.Value)
								{
									if (cols.DataType == Type.GetType("System.String"))
									{
										values += "?,";
										oc5.Parameters.AddWithValue("@" + cols.ColumnName, r[cols.ColumnName].ToString());
									}
									else
									{
										if (cols.DataType.ToString() == "System.DateTime")
										{
											values += DateTime.Parse(r[cols.ColumnName].ToString().Split(' ')[0]).ToOADate() +
													  ",";
										}
										else
										{
											values += (r[cols.ColumnName].ToString().Replace(',', '.') + ",");
										}
									}
								}
								else
								{
									values += "null,";
								}
							}
							names = names.TrimEnd(',');
							values = values.TrimEnd(',');
							oc5.CommandText = String.Format("insert into {0}({1})values({2})", tablename, names, values);
							oc5.Connection = oc;
							oc.Open();
							oc5.ExecuteNonQuery();
							oc.Close();
						}

						using (DataSet dsf1 = new DataSet())
						{
							obdae.Fill(dsf1);
							if (dsf1.Tables[0].Rows.Count != ds.Tables[tablename].Rows.Count)
							{
								Logger.DEBUG("Запуск ОДБЦ: Выгруженная через OleDb таблица пуста");
								FileInfo f = new FileInfo(m_pathDbf + tablename + ".dbf");
								if (f.Exists)
								{
									f.Delete();
								}
								// saveDS1 gets the same index t, so it writes the same table
								// through ODBC after the OLE DB file has been removed.
								saveDS1(ds, t, crCom.Replace(" Y null", " Currency null"));
							}
						}
					}
				}
            }
			catch (OleDbException o)
			{
				Logger.ERROR("Ошибка при выгрузке дбф", o);
				// The file is removed before rethrowing so the caller's ODBC retry can create the
				// table again.
				oc.Close();
				File.Delete(m_pathDbf + tablename + ".dbf");
				throw;
			}
			catch (Exception e)
            {
                Logger.ERROR("Ошибка при выгрузке дбф", e);
                oc.Close();
                File.Delete(m_pathDbf + tablename + ".dbf");
                throw;
            }
            // After success, header byte 29 is set without recoding the records, using the same
            // temp-copy swap as the other writers.
            string fname = m_pathDbf + tablename + ".dbf";
            if (File.Exists(fname))
            {
                FileStream fs = File.Open(fname, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                FileStream fst = File.Open(fname + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                byte[] header = new byte[32];
                fs.Read(header, 0, 31);
                int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                header[29] = 201;
                fst.Write(header, 0, 31);

                // переносим оглавление таблицы
                header = new byte[poz_b + 1];
                fs.Read(header, 0, poz_b);
                fst.Write(header, 0, poz_b);

                header = new byte[poz_o + 1];
                int read = 0;
                while ((read = fs.Read(header, 0, poz_o)) > 0)
                {
                    fst.Write(header, 0, read);
                }
                fst.Close();
                fs.Close();
            }
            File.Delete(fname);
            File.Move(fname + "tmp", fname);
            File.Delete(fname + "tmp");

            Logger.DEBUG("Завершение выгрузки в стандартном режиме");
        }

        private void saveDS1(DataSet dsf, int t, String foxCreateTables)
        {
            // Writes table t through the dBase ODBC driver, using a connection string that refers
            // to the sss.dsn file DSN. WriteDsn runs before the connection is opened so the file
            // exists and points at the current folder. The table is created, each row is inserted
            // with its own command, and the header flag is then set, with records recoded from
            // CP866 to windows-1251 when it was not set.
            Logger.DEBUG("Выгрузка через ОДБЦ");
            Logger.DEBUG("Количество строк:" + dsf.Tables[t].Rows.Count);
            String sbOdbcDsf = String.Format(
                "CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir={0};FILEDSN={1};DriverId=533;DBQ={0};Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;"
                , m_pathDbf, dsnPath + @"\sss.dsn")
                              + "Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";

            OdbcConnection oc = new OdbcConnection(sbOdbcDsf);
            WriteDsn();
            // foxCreateTables runs as given, so the caller's statement decides the field names and
            // types.
            OdbcCommand oc1 = new OdbcCommand(foxCreateTables, oc);
            if (oc.State != ConnectionState.Open)
            {
                oc.Open();
            }
            oc1.ExecuteNonQuery();
            if (oc.State != ConnectionState.Closed)
            {
                oc.Close();
            }
            // данные
            foreach (DataRow rsf in dsf.Tables[t].Rows)
            {
                // The connection is opened and closed around every row.
                if (oc.State != ConnectionState.Open)
                {
                    oc.Open();
                }

                string names = "";
                string values = "";
                oc1 = new OdbcCommand();

                foreach (DataColumn cols in dsf.Tables[t].Columns)
                {
                    names = names + "[" + cols.ColumnName + "],";
                    if (rsf[cols.ColumnName] != DBNull.Value)
                    {
                        // Strings become positional ? parameters, dates the OLE Automation number
                        // of their date part, other values their text with commas turned into
                        // dots, and DBNull null.
                        if (cols.DataType.ToString() == "System.String")
                        {
                            values += "?,";
                            oc1.Parameters.AddWithValue("@" + cols.ColumnName, rsf[cols.ColumnName].ToString());
                        }
                        else
                        {
                            if (cols.DataType.ToString() == "System.DateTime")
                            {
                                values += DateTime.Parse(rsf[cols.ColumnName].ToString().Split(' ')[0]).ToOADate() + ",";

                            }
                            else
                            {
                                values = values + rsf[cols.ColumnName].ToString().Replace(',', '.') + ",";
                            }
                        }
                    }
                    else
                    {
                        values += "null,";
                    }
                }
                names = names.Substring(0, names.Length - 1);
                values = values.Substring(0, values.Length - 1);

                oc1.CommandText = String.Format("Insert into {0}({1}) values({2})",
                                                dsf.Tables[t].TableName, names, values);
                oc1.Connection = oc;
                oc1.ExecuteNonQuery();
                if (oc.State != ConnectionState.Closed)
                {
                    oc.Close();
                }
            }

            // Актуализация кодовой страницы
            {
                bool bTxt = true;
                string fname = m_pathDbf + @"//" + dsf.Tables[t].TableName + ".dbf";
                if (File.Exists(fname))
                {
                    FileStream fs = File.Open(fname, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                    FileStream fst = File.Open(fname + "tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite);

                    byte[] header = new byte[32];
                    fs.Read(header, 0, 31);
                    int poz_b = Convert.ToInt32(header[8] + 256 * header[9]) - 32;
                    int poz_o = Convert.ToInt32(header[10] + 256 * header[11]);

                    if (header[29] != 201) // не для дбф написанный fox
                    {
                        bTxt = false;
                        header[29] = 201;
                    }
                    fst.Write(header, 0, 31);

                    // переносим оглавление таблицы
                    header = new byte[poz_b + 1];
                    fs.Read(header, 0, poz_b);
                    fst.Write(header, 0, poz_b);

                    header = new byte[poz_o + 1];
                    int read = 0;
                    while ((read = fs.Read(header, 0, poz_o)) > 0)
                    {
                        if (!bTxt)
                        {
                            header = Encoding.GetEncoding(@"windows-1251").GetBytes(Encoding.GetEncoding(@"CP866").GetChars(header, 0, poz_o), 0, poz_o);
                        }
                        fst.Write(header, 0, read);
                    }
                    fst.Close();
                    fs.Close();
                }
                fname = m_pathDbf + @"//" + dsf.Tables[t].TableName + ".dbf";
                File.Delete(fname);
                File.Move(fname + "tmp", fname);
                File.Delete(fname + "tmp");

            }
            Logger.DEBUG("Завершение выгрузки через ОДБЦ");
        }

        public static string GetStrFieldTypeName(string type, int max)
        {
            // Maps a .NET type name to a dBase field type. Integers become Int, strings Char(max)
            // below 255 or Memo, Decimal Currency, Boolean Logical and DateTime DateTime; any
            // other type yields an empty string.
            string typeName = "";
            switch (type)
            {
                // INT
                case "System.Int64":
                case "System.Int32":
                case "System.Int16":
                    typeName = "Int";
                    break;
                // CHAR length
                case "System.String":
                    if (max < 255) typeName = String.Format("Char({0})", max);
                    else typeName = "Memo";
                    break;
                // CURRENCY
                case "System.Decimal":
                    typeName = "Currency";
                    break;
                // Логическое
                case "System.Boolean":
                    typeName = "Logical";
                    break;
                // Дата
                case "System.DateTime":
                    typeName = "DateTime";
                    break;
            }
            return typeName;
        }


        /// <summary>
        /// Выгрузка dbf v2
        //	метод выгружает датасет в дбф базу
        // instance: Odbc (однопоточное выполнение)
        // instance: OleDb (многопоточное выполнение)
        /// </summary>
        /// <param name="ds"></param>
        private void exportDataDbf(DataSet ds)
        {

            // Builds CREATE and SELECT statements for each table of ds with dBase-safe column
            // names, then writes the data with saveDS, falling back to saveDS1 through ODBC when
            // saveDS throws. The loop exits after its first pass in either case, so only table 0
            // is written; every caller in this page passes a one-table DataSet.
            string[] lstSelect = new string[ds.Tables.Count + 1];
            string[] lstCreate = new string[ds.Tables.Count + 1];
            string[] tableNames = new string[ds.Tables.Count + 1];

            OdbcCommand oc1 = new OdbcCommand();
            OdbcDataAdapter obda = new OdbcDataAdapter();
            obda.MissingSchemaAction = MissingSchemaAction.AddWithKey;

            string pathDbfQuoted = @"Collating Sequence=MACHINE;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";
            // connect to DBF
            OleDbConnection oc = new OleDbConnection(pathDbfQuoted);
            oc.Open();
            oc.Close();
            oc.ConnectionString = @"Collating Sequence=RUSSIAN;User ID=;DSN=;Password=;Provider=VFPOLEDB.1;Cache Authentication=False;Data Source=" + m_pathDbf +
                @";Mask Password=False;Mode=Share Deny None;Extended Properties=;Encrypt Password=False";

            // dataset
            using (DataSet dsf = new DataSet("DSF"))
            {
                StringBuilder sb = new StringBuilder(500);
                int i = 0;
                foreach (DataTable dt in ds.Tables)
                {
                    string fields = "";

                    tableNames[i] = dt.TableName;

                    foreach (DataColumn dataColumn in dt.Columns)
                    {
                        // Guid columns get no dBase field: row 0's value is set to DBNull and the
                        // column is skipped, which needs at least one row.
                        if (dataColumn.DataType == typeof(Guid))
                        {
                            dt.Rows[0][dataColumn] = DBNull.Value;
                            continue;
                        }
                        // Columns are renamed in place in ds: lowercased, cut to 10 characters and
                        // numbered on collision as in ModifyDs.
                        string curColnew = dataColumn.ColumnName.ToLower();
                        if (curColnew.Length > 10)
                        {
                            curColnew = curColnew.Substring(0, 10);
                        }
                        int numberField = 2;
                        while ((curColnew.Length == 10) && (sb.ToString().IndexOf(curColnew) > -1))
                        {
                            curColnew = curColnew.Substring(0, 9) + numberField;
                            ++numberField;
                        }
                        dataColumn.ColumnName = curColnew;

                        string type = dataColumn.DataType.ToString();
                        string sqlType = "";
                        switch (type)
                        {
                            case "System.Int64":
                            case "System.Int32":
                            case "System.Int16":
                            case "System.Byte":
                                sqlType = "Int";
                                break;

                            // String and Object columns become Char sized to the longest text, at
                            // least 1, below 255, and Memo otherwise; Decimal becomes N(20,2).
                            case "System.String":
                            case "System.Object":
                                int max = 1;

                                foreach (DataRow r in dt.Rows)
                                {
                                    if (r[dataColumn.ColumnName].ToString().Length > max)
                                    {
                                        max = r[dataColumn.ColumnName].ToString().Length;
                                    }
                                }

                                if (max < 255)
                                    sqlType = String.Format("Char({0})", max);
                                else
                                    sqlType = "Memo";

                                break;
                            // decimal => Currecny
                            case "System.Decimal":
                                sqlType = "N(20,2)";
                                break;
                            // Логическое
                            case "System.Boolean":
                                sqlType = "Logical";
                                break;
                            // datetime
                            case "System.DateTime":
                                sqlType = "DateTime";
                                break;
                        }
                        fields = fields + "[" + curColnew + "] " + sqlType + " null,";
                        sb.AppendFormat("[{0}],", curColnew);
                    }
                    
                    fields = fields.Substring(0, fields.Length - 1);


                    //Выгрузка в dbf
                    string fldsName = sb.ToString();
                    fldsName = fldsName.Substring(0, fldsName.Length - 1);
                    string sel1 = String.Format("select {1} from {0}", dt.TableName, fldsName);
                    lstSelect[i] = sel1;
                    lstCreate[i] = String.Format("create table {1}({0})", fields, dt.TableName);
                    oc1.CommandText = sel1;
                    obda.SelectCommand = oc1;

                    i++;
                }

                // dataSetCopy is taken after the renames, so the ODBC fallback sees the same
                // 10-character names as the CREATE statement.
                using (DataSet dataSetCopy = ds.Copy())
                {
                    int j = 0;
                    while (j < ds.Tables.Count)
                    {
                        try
                        {
                            // The SELECT loses its brackets before it reaches OLE DB.
                            saveDS(ds, tableNames[j], lstSelect[j].Replace("[", "").Replace("]", ""), lstCreate[j],
                                m_pathDbf, j);
                            break;
                        }
                        catch (Exception e)
                        {
                            Logger.DEBUG("Запуск ОДБЦ:" + e.Message);
                            saveDS1(dataSetCopy, j, lstCreate[j].Replace(" Y null", " Currency null"));
                            break;
                        }
                    }
                }

                // close DBF
                if (oc.State == ConnectionState.Open)
                {
                    oc.Close();
                }
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // InitializeComponent runs before base.OnInit. At that point m_pathDbf still holds the
            // root DBF folder from the field initializer, not the session folder.
            InitializeComponent();
            base.OnInit(e);
        }

        /// <summary>
        /// Sets oc1e to an ODBC dBase connection string; the m_pathDbf it includes is the value at
        /// OnInit time.
        /// </summary>
        private void InitializeComponent()
        {
            oc1e = new OdbcConnection();
            oc1e.ConnectionString = "CollatingSequence=ASCII;PageTimeout=5;UserCommitSync=Yes;MaxScanRows=8;DefaultDir=D:\\\\WORK\\\\WEB\\\\DKS_WEB\\\\DBF;DRIVER=Driver do Microsoft dBase (*.dbf);UID=admin;UserCommitSync=Yes;Threads=3;Statistics=0;SafeTransactions=0;PageTimeout=5;MaxScanRows=8;MaxBufferSize=2048;FIL=dBase 5.0;DriverId=533;Deleted=0;"
                                    + String.Format("DefaultDir={0}", m_pathDbf)
                                    + String.Format("DBQ={0}", m_pathDbf)
                                    + "CollatingSequence=ASCII;DriverId=533;DBQ=D:\\WORK\\WEB\\DKS_WEB\\DBF;Deleted=0;Statistics=0;FIL=dBase 5.0;UID=admin;Driver={Driver do Microsoft dBase (*.dbf)};MaxBufferSize=2048;Threads=3;SafeTransactions=0";
        }
    }
}
