using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using WebDKS;
using Xunit;

// печать (Report1), Excel-клиент, выгрузка и отправка в минфин (DownloadDocs), doc_eod_save, проверка отчета
[Collection("site")]
public class PrintExportTests
{
    /// <summary>
    /// Shared folder for report templates and output. It is also the user's ReportDir (see User),
    /// so the pages read prnt.xls and Excel-web.xlt from here.
    /// </summary>
    static readonly string Reports = Path.Combine(Path.GetTempPath(), "webdks-prn-reports");

    /// <summary>
    /// Runs once for the class. Every insert is preceded by a delete of the same keys, so a
    /// database left over from an earlier run takes the seed again without key clashes.
    /// </summary>
    static PrintExportTests()
    {
        // Saved form 8106101 has values only for rows 010 and ИТОГО, so row 020 is empty. Saved
        // form 8106102 has no values at all. Saved form 8106103 carries attribute A86 and one
        // stored document.
        Db.Exec("delete from s_objects where link in (8106101, 8106102) delete from s_object_values where object = 'PRNT'" +
            " delete from report_forms where link_form in (8106101, 8106102) delete from report_tables where link_table in (8106101, 8106102)" +
            " delete from report_rows where link_table = 8106101 delete from report_saved_forms where link_form in (8106101, 8106102)" +
            " delete from report_values where link_table in (8106101, 8106102) delete from report_documents where link_saved_form = 8106103" +
            " delete from dictionary_department where link = 8106101 delete from departments where link = 8106101" +
            " delete from report_send_log where dep_code = 'ORG8106T' delete from doc_signatures where doc_code = 'EXPT'" +
            " insert into s_objects (link, code, name) values (8106102, 'PRNT_CLASS', 'Класс PRN')" +
            " insert into s_objects (link, code, name, link_class) values (8106101, 'PRNT', 'Свод PRN', 8106102)" +
            " insert into s_object_values (object, field, value) values ('PRNT', 'WEB_EXPORT_PROC', 'web_export_docs')" +
            " insert into report_forms (link_form, code, name, print_generator, print_template) values (8106101, 'PRNT', 'Форма PRN', 3, 'prnt.xls')" +
            " insert into report_forms (link_form, code, name) values (8106102, 'EXPT(86н)001', 'Сведения 86н')" +
            " insert into report_tables (link_table, link_form, name) values (8106101, 8106101, 'Таблица 1')" +
            " insert into report_tables (link_table, link_form, name) values (8106102, 8106102, 'Раздел 1')" +
            " insert into report_rows values (8106101, 1, '010', 'Доходы') insert into report_rows values (8106101, 2, '020', 'Расходы')" +
            " insert into report_rows values (8106101, 3, 'ИТОГО', 'Итого')" +
            " insert into dictionary_department (link, name) values (8106101, 'Организация PRN') insert into departments (link, code) values (8106101, 'ORG8106T')" +
            " insert into report_saved_forms (link_saved_form, link_form, link_organization) values (8106101, 8106101, 8106101)" +
            " insert into report_saved_forms (link_saved_form, link_form, link_organization) values (8106102, 8106101, 8106101)" +
            " insert into report_saved_forms (link_saved_form, link_form, link_organization, atr) values (8106103, 8106102, 8106101, 'A86')" +
            " insert into report_values values (8106101, 8106101, '010', 1, '100') insert into report_values values (8106101, 8106101, 'ИТОГО', 1, '100')" +
            " insert into report_values values (8106103, 8106102, '010', 1, '42')" +
            " insert into report_documents values (8106103, 'BUS_1_F_Q1.txt', '2026-10-12', 'F', 'aGVsbG8=')" +
            // печать через Excel-клиент (генератор 0): узел навигатора объекта PRNT, форма PRNX с шаблоном xlt, параметр печати
            " delete from s_navigator where link = 8106101 delete from report_forms where link_form = 8106104 delete from report_tables where link_table = 8106104" +
            " delete from report_rows where link_table = 8106104 delete from report_saved_forms where link_saved_form = 8106104" +
            " delete from report_values where link_saved_form = 8106104 delete from report_print_options where link_form = 8106104" +
            " insert into s_navigator (link, object, name) values (8106101, 8106101, 'Свод PRN')" +
            " insert into report_forms (link_form, code, name, print_xlt, print_template) values (8106104, 'PRNX', 'Форма PRNX', 'prnx.xlt', 'prnx.xls')" +
            " insert into report_tables (link_table, link_form, name) values (8106104, 8106104, 'Таблица X')" +
            " insert into report_rows values (8106104, 1, '010', 'Доходы') insert into report_rows values (8106104, 2, '020', 'Расходы')" +
            " insert into report_saved_forms (link_saved_form, link_form, link_organization) values (8106104, 8106104, 8106101)" +
            " insert into report_values values (8106104, 8106104, '010', 2, '55')" +
            " insert into report_print_options values (8106104, 'PODP', 'Подписал', 'Иванов')");
        // One workbook with placeholders is written under two names: prnt.xls, which Report1
        // fills, and Excel-web.xlt, which the Excel client zip must contain.
        Directory.CreateDirectory(Reports);
        var wb = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var sh = wb.CreateSheet("Свод");
        string[][] rows = { new[] { "#form_name#: #dep_name#" }, new[] { "#Table.code#", "#Table.name#", "#Table.col1#" } };
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                (sh.GetRow(r) ?? sh.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
        foreach (string name in new[] { "prnt.xls", "Excel-web.xlt" })
            using (var f = File.Create(Path.Combine(Reports, name)))
                wb.Write(f);
    }

    // пользователь за проверкой регистрации и ключи WSCache, которые страница читает
    static Client User(params string[] keys)
    {
        // Keys come in name/value pairs. An odd count throws at keys[i + 1].
        var c = new Client();
        UserID uid = Db.User();
        // Addresses the pages build for downloads point back at the local test site.
        uid.RealServerAddress = "http://127.0.0.1:" + Site.Port + "/";
        uid.ReportDir = Reports;
        c.SignIn(uid);
        for (int i = 0; i < keys.Length; i += 2)
            using (var f = File.Create(Path.Combine(c.SessionDir, keys[i])))
                new BinaryFormatter().Serialize(f, keys[i + 1]);
        return c;
    }

    // отправка формы страницы (скрытые поля, поля, файл) как multipart/form-data
    static string Post(Client c, string page, string html, Dictionary<string, string> fields, string file = null, string text = null)
    {
        var all = new Dictionary<string, string>();
        // Only hidden inputs rendered with attributes in the order type, name, id, value are
        // picked up. Values are HTML-decoded because the page encodes them.
        foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            all[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        // Given fields override hidden ones of the same name, for example __EVENTTARGET.
        foreach (var f in fields)
            all[f.Key] = f.Value;
        string b = Guid.NewGuid().ToString("N");
        var sb = new StringBuilder();
        foreach (var f in all)
            sb.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", b, f.Key, f.Value);
        if (file != null)
            sb.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"UploadedFile\"; filename=\"{1}\"\r\n\r\n\0{2}\0\r\n", b, file, text);
        // файл отчета - в кодировке Windows (.win), остальное - UTF-8
        var body = new MemoryStream();
        foreach (string part in sb.Append("--" + b + "--\r\n").ToString().Split('\0'))
        {
            // The encoding is chosen by content, not file name. Only a piece starting with FORM=
            // goes as 1251. An attachment text such as "примечание" stays UTF-8, which the
            // attachment check relies on.
            byte[] bytes = (part.StartsWith("FORM=") ? Encoding.GetEncoding(1251) : Encoding.UTF8).GetBytes(part);
            body.Write(bytes, 0, bytes.Length);
        }
        return Send(c, page, "multipart/form-data; boundary=" + b, body.ToArray());
    }

    static string Send(Client c, string page, string type, byte[] body)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Site.Port + "/" + page);
        req.CookieContainer = c.Cookies;
        // A redirect is returned as it is rather than followed. Error statuses make GetResponse
        // throw.
        req.AllowAutoRedirect = false;
        req.Method = "POST";
        req.ContentType = type;
        using (var s = req.GetRequestStream())
            s.Write(body, 0, body.Length);
        // The response is read as UTF-8 whatever charset the server states.
        using (var r = new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8))
            return r.ReadToEnd();
    }

    [Fact]
    public void Report1WritesHtmlReportWithoutEmptyRows()
    {
        // link is the saved form. With delEmptyRow 1, row 020, which has no value, is dropped from
        // the report.
        var c = User("code", "PRNT", "link", "8106101", "delEmptyRow", "1", "nodeLink", "-1000");
        c.Get("Report1.aspx");
        Assert.Matches(@"/temp/report/prnt_\d+\.htm$", c.Location);
        string report = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(c.Location);
        // Built from template row 0, "#form_name#: #dep_name#".
        Assert.Contains("Форма PRN: Организация PRN", report);
        Assert.Contains("<td>010</td><td>Доходы</td><td>100</td>", report);
        Assert.DoesNotContain("Расходы", report);
        // отчет без строк: только заголовок
        c = User("code", "PRNT", "link", "8106102", "delEmptyRow", "1", "nodeLink", "-1000");
        c.Get("Report1.aspx");
        report = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(c.Location);
        Assert.Contains("Форма PRN", report);
        Assert.DoesNotContain("Доходы", report);
    }

    // страница ошибки, на которую Global.asax перенаправляет при исключении
    static string Fail(Client c, string page)
    {
        c.Get(page);
        Assert.StartsWith("/Error.aspx?number=", c.Location);
        // The leading slash is dropped because pages are passed relative to the site root.
        return c.Get(c.Location.Substring(1));
    }

    [Fact]
    public void ExcelPrintGathersDataUpToDbfDriver()
    {
        // Here code is the object's link (8106101), not PRNT. The session printOptions
        // "PODP^Петров," wins over the stored default Иванов in the data set. GetPrintOptions
        // still returns the stored value.
        var c = User("code", "8106101", "link", "8106104", "delEmptyRow", "0", "nodeLink", "-1000", "printOptions", "PODP^Петров,");
        Assert.Contains("Иванов", c.Ajax(typeof(ProcessDocumentList), "GetPrintOptions", "{\"link\":\"8106104\"}"));
        // Report1: документ печати (DOC_EDIT с #PRINT_OPTIONS) собран, выгрузка в DBF - провайдер VFP OLE DB, которого здесь нет
        string err = Fail(c, "Report1.aspx");
        Assert.Contains("OleDb is not implemented", err);
        Assert.Contains("Report1.exportDataDbf", err);
        DataSet ds;
        // The data set is written to the session before the DBF export fails. The file name is
        // ds_<code>_<link>_<nodeLink>.
        using (var f = File.OpenRead(Path.Combine(c.SessionDir, "ds_8106101_8106104_-1000")))
            ds = SerializerData.DeserializeDataSet(f);
        DataRow head = ds.Tables["REP_HEAD"].Rows[0];
        Assert.Equal("PRNT|prnx.xlt|prnx.xls|Организация PRN", string.Join("|", head["Object"], head["Query_Report"], head["Query_RepMaker"], head["dep_name"]));
        // The value '55' is stored in column 2, so it appears as col2. Row 020 is kept with an
        // empty col2 because delEmptyRow is 0 here.
        Assert.Equal("010 Доходы 55;020 Расходы ;", string.Join("", Array.ConvertAll(ds.Tables["REP_TABLE_1"].Select(),
            r => r["code"] + " " + r["name"] + " " + r["col2"] + ";")));
        Assert.Equal("Петров", ds.Tables["REP_NASTR"].Rows[0]["podp"]);
        // Report2: данные, настройки (c_nastr) и склонения собраны; ExportDBF останавливается на том же провайдере
        err = Fail(c, "Report2.aspx");
        Assert.Contains("OleDb is not implemented", err);
        Assert.Contains("ExportDBF.exportDataDbf", err);
    }

    [Fact]
    public void CallExclPlacesXcryptObject()
    {
        Assert.Contains("classid='CLSID:CF36DAF3-5B42-4BC0-8F1B-43AA7060802D'", User().Get("CallExcl.aspx?instpath=c:\\client_Svod\\&start=http://x/out/s/r.zip"));
    }

    [Fact]
    public void ExcelClientDownloadsValuesAndUploadsThemBack()
    {
        var c = User();
        c.Get("FormExcelClient.aspx?lsf=8106101");
        // The zip address is p0 followed by the first p1.
        Match m = Regex.Match(c.Location, @"^FormExcelClientCalc\.aspx\?p0=(.+?)&p1=(/out/.+/text\.zip)&p1=webdks_test$");
        Assert.True(m.Success, c.Location);
        var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(new MemoryStream(new WebClient().DownloadData(m.Groups[1].Value + m.Groups[2].Value)));
        Assert.NotNull(zip.GetEntry("Excel-web.xlt"));
        // One line per stored value: saved form, table, row, column, value, separated by tabs.
        // Each line ends with a bare CR. For example, row 010 column 1 value 100 becomes
        // "8106101\t8106101\t010\t1\t100".
        string text = new StreamReader(zip.GetInputStream(zip.GetEntry("text.txt")), Encoding.GetEncoding(1251)).ReadToEnd();
        Assert.Equal("8106101\t8106101\t010\t1\t100\r8106101\t8106101\tИТОГО\t1\t100\r", text);
        // строки - как их шлет клиент: через CRLF, и после последней тоже; строка не своей таблицы отклоняется
        string head = Db.Login + "\r\n" + Db.Password + "\r\n1\r\n#KS#1\r\n8106101\t8106101\t020\t1\t70\r\n";
        string res = Send(c, "FormExcelClientRecive.aspx", "application/x-www-form-urlencoded; charset=windows-1251", Encoding.UTF8.GetBytes(
            head + "8106101\t8106101\t030\t1\t20\r\n"));
        // Both lines count, 020 and 030.
        Assert.EndsWith("Сохранено значений: 2ENDMESSAGEEXCELCLIENT", res);
        Assert.Equal("70", Db.Scalar("select value from report_values where link_saved_form = 8106101 and row_code = '020'"));
        // Restores the original values, because text.txt here and EXPT.txt in DocEodSave expect
        // exactly rows 010 and ИТОГО, whatever order the tests run in.
        Db.Exec("delete from report_values where link_saved_form = 8106101 and row_code in ('020', '030')");
        res = Send(c, "FormExcelClientRecive.aspx", "application/x-www-form-urlencoded; charset=windows-1251", Encoding.UTF8.GetBytes(
            head + "8106101\t9\t010\t1\t5\r\n"));
        // The second line names table 9, not a table of saved form 8106101, so only the 020 line
        // is saved.
        Assert.EndsWith("#KS#Сохранено значений: 1. Отклонены строки не своих таблицENDMESSAGEEXCELCLIENT", res);
        Db.Exec("delete from report_values where link_saved_form = 8106101 and row_code = '020'");
        // A fresh client with no session and no body.
        Assert.EndsWith("Нет данных для сохраненияENDMESSAGEEXCELCLIENT", new Client().Get("FormExcelClientRecive.aspx"));
    }

    [Fact]
    public void DownloadDocsExportsAndSendsToMinistry()
    {
        // The stub takes the port and the expected login:password.
        var minfin = Process.Start(new ProcessStartInfo(Path.Combine(Site.Root, "stubs", "Minfin", "run.sh"), "17090 exp:secret")
            { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // Waits for the stub's first output line before the page connects to it.
            minfin.StandardOutput.ReadLine();
            // The key suffix matches random=8106 in the page address.
            var c = User("Links_8106", "8106103");
            const string page = "DownloadDocs.aspx?type=1&link=PRNT&dep=0&sf=0&random=8106";
            string html = c.Get(page);
            // Export file name is form code, underscore, saved form link, .xml, under
            // /eod/<session id>/.
            Assert.Contains("/eod/" + c.SessionId + "/EXPT(86н)001_8106103.xml'>", html);
            Assert.Contains("BUS_1_F_Q1.txt", html);
            string bad = Post(c, page, html, new Dictionary<string, string> { { "tbUser", "exp" }, { "tbPassword", "x" }, { "btnSend", "Отправить" } });
            Assert.Contains("Неверный логин или пароль: exp", bad);
            string ok = Post(c, page, html, new Dictionary<string, string> { { "tbUser", "exp" }, { "tbPassword", "secret" }, { "btnSend", "Отправить" } });
            Assert.Contains("Отчет успешно загружен", ok);
            // ReadLine blocks until the stub prints, so a missing line hangs the run instead of
            // failing it.
            Assert.EndsWith("документов 1 нарушений 1", minfin.StandardOutput.ReadLine());
            string got = minfin.StandardOutput.ReadLine();
            Assert.StartsWith("exp EXPT(86н)001_8106103.xml ", got);
            Assert.EndsWith(" документов 1 нарушений 0", got);
            // Two log rows for this department with attribute A86.
            Assert.Equal("2", Db.Scalar("select count(*) from report_send_log where dep_code = 'ORG8106T' and atr = 'A86'"));
        }
        finally
        {
            // In finally so the stub and its port are released even when an assert fails.
            Process.Start("kill", minfin.Id.ToString()).WaitForExit();
        }
    }

    [Fact]
    public void DownloadDocsAddsAndDeletesAttachment()
    {
        var c = User("Links_8106", "8106103");
        const string page = "DownloadDocs.aspx?type=1&link=PRNT&dep=0&sf=0&random=8106";
        string html = c.Get(page);
        var add = new Dictionary<string, string> { { "btnAdd", "Добавить" } };
        // The rejected post does not replace html, so the next post still uses the first page's
        // hidden fields.
        Assert.Contains("Расширение exe не допустимо", Post(c, page, html, add, "BUS_2_E_Q2.exe", "x"));
        // From here on, html is the returned page, so later posts carry its view state.
        html = Post(c, page, html, add, "BUS_2_E_Q2.txt", "примечание");
        Assert.Contains("Файл добавлен", html);
        // вложение - в кеше пользователя (base64 содержимого), строка - в таблице вложений
        string dir = Path.Combine(Site.Dir, "TEMP", "86n", "Attachments", Db.Login);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("примечание")), Array.ConvertAll(Directory.GetFiles(dir),
            f => { using (var s = File.OpenRead(f)) return (string)new BinaryFormatter().Deserialize(s); }));
        // Finds the postback target of the delete link in the row of the new file. &#39; is the
        // encoded apostrophe.
        string target = Regex.Match(html, @"__doPostBack\(&#39;([^&]+)&#39;,&#39;&#39;\)"">Удалить</a></td><td>BUS_2_E_Q2\.txt<").Groups[1].Value;
        html = Post(c, page, html, new Dictionary<string, string> { { "__EVENTTARGET", target } });
        Assert.DoesNotContain("BUS_2_E_Q2.txt", html);
        // The stored document of saved form 8106103 stays listed.
        Assert.Contains("BUS_1_F_Q1.txt", html);
    }

    [Fact]
    public void DocEodSaveWritesTextFileAndSavesSignatures()
    {
        var c = User();
        // Fields are joined by '|', encoded as 1251, and each line ends with CRLF.
        string html = c.Get("doc_eod_save.aspx?nMode=4&stDocument=EXPT&stLink=8106101");
        Assert.Contains("href=\"http://127.0.0.1:" + Site.Port + "/eod/" + c.SessionId + "/EXPT.txt\"", html);
        Assert.Equal("8106101|8106101|010|1|100\r\n8106101|8106101|ИТОГО|1|100\r\n",
            File.ReadAllText(Path.Combine(Site.Dir, "eod", c.SessionId, "EXPT.txt"), Encoding.GetEncoding(1251)));
        html = c.Get("doc_eod_save.aspx?nMode=3&stDocument=EXPT&stLink=8106101,8106103");
        Assert.Contains("name='link8106103'", html);
        // тексты к подписи (.dat), которые XCrypt берет по адресу из CPGetSignature
        string dat = Regex.Match(html, @"CPGetSignature\('(http://[^']+\.dat)'").Groups[1].Value;
        Assert.Equal("8106101;010;1;100\r\n8106101;ИТОГО;1;100", new WebClient { Encoding = Encoding.GetEncoding(1251) }.DownloadString(dat));
        // An empty signature for 8106103 is not saved, hence one signed document.
        string res = Post(c, "doc_eod_save.aspx?nMode=3&stDocument=EXPT&stLink=8106101,8106103", html,
            new Dictionary<string, string> { { "passw", "x" }, { "link8106101", "SIG" }, { "link8106103", "" } });
        Assert.Contains("Подписано документов: 1", res);
        Assert.Equal("SIG", Db.Scalar("select signature from doc_signatures where doc_code = 'EXPT' and link = 8106101"));
    }

    [Fact]
    public void CheckReportDemoImportsAndShowsProtocol()
    {
        var c = User();
        string html = c.Get("FormCheckReportDemo.aspx");
        // The .win file holds FORM= with the form code, ORG= with the department code, then
        // table|row|column|value lines.
        string res = Post(c, "FormCheckReportDemo.aspx", html, new Dictionary<string, string> { { "btnHihSave", "x" } }, "prn.win",
            "FORM=PRNT\r\nORG=ORG8106T\r\n8106101|010|1|60\r\n8106101|ИТОГО|1|100\r\n");
        Assert.Contains("Протокол внутридокументного контроля", res);
        // Row 010 arrives as 60 while ИТОГО is 100, so the protocol line shows 100 against 60 as
        // an error.
        Assert.Matches(@"<td>Таблица 1</td><td>1</td><td>100</td><td>60</td><td>Ошибка</td>", res);
        res = Post(c, "FormCheckReportDemo.aspx", html, new Dictionary<string, string> { { "btnHihSave", "x" } }, "prn.win", "FORM=NONE\r\nORG=ORG8106T\r\n");
        Assert.Contains("Не найдена форма \"NONE\"", res);
        // Values go first, because their subquery finds the demo saved forms only while those
        // still exist.
        Db.Exec("delete from report_values where link_saved_form in (select link_saved_form from report_saved_forms where link_form = 8106101 and demo = 1)" +
            " delete from report_saved_forms where link_form = 8106101 and demo = 1");
    }
}
