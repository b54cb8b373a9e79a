using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using WebDKS;
using Xunit;

// загрузка отчета из файла (DocEodLoad), импорт процедурой объекта (ImportFile), загрузка порциями (FormUplFSO)
[Collection("site")]
public class ImportTests : IDisposable
{
    /// <summary>
    /// This link is the object key under which WEB_IMPORT_PROC is seeded, and it is placed in the
    /// session Properties.
    /// </summary>
    const string Object = "92790";
    /// <summary>
    /// Also run before the inserts, so leftovers from a stopped run do not duplicate rows.
    /// </summary>
    const string Delete = @"delete from report_values where link_saved_form in (select link_saved_form from report_saved_forms where link_form = 92701)
            delete from report_saved_forms where link_form = 92701 delete from report_forms where link_form = 92701
            delete from report_tables where link_form = 92701 delete from report_coloumns where link_table in (92711, 92712)
            delete from departments where link in (92731, 92732) delete from ro_svod_tree where link in (92741, 92742)
            delete from user_form_access where dep_link in (92731, 92732) delete from s_object_values where object = '92790'
            delete from ra_import_parcels where parcel in (select parcel from ra_import_parcels where txt = 'ФОРМА=T17F') ";

    public ImportTests()
    {
        // suser_sid() grants form access to the login the site connects with.
        Db.Exec(Delete + @"insert report_forms values (92701, 'T17F', 'Форма T17')
            insert report_tables (link_table, link_form, name, orders) values (92711, 92701, 'Доходы', 1)
            insert report_tables (link_table, link_form, name, orders) values (92712, 92701, 'Расходы', 2)
            insert report_coloumns (link_col, link_table, name, orders) values (92721, 92711, 'План', 1)
            insert report_coloumns (link_col, link_table, name, orders) values (92722, 92711, 'Факт', 2)
            insert report_coloumns (link_col, link_table, name, orders) values (92723, 92712, 'Сумма', 1)
            insert departments (link, code, name) values (92731, 'T17A', 'Школа T17')
            insert departments (link, code, name) values (92732, 'T17B', 'Гимназия T17')
            insert ro_svod_tree values (92741, null, 'Управление T17', 92731, null)
            insert ro_svod_tree values (92742, 92741, 'Гимназия T17', 92732, null)
            insert user_form_access values (suser_sid(), 92731, null)
            insert user_form_access values (suser_sid(), 92732, null)
            insert s_object_values (object, field, value) values ('92790', 'WEB_IMPORT_PROC', 'RA_IMPORT_REPORT_WEB')");
    }

    public void Dispose()
    {
        Db.Exec(Delete);
    }

    // Отчет: в 866, а с первой строкой #% - в 1251
    static byte[] Report(string org, string date, string body)
    {
        // A leading "#%" selects 1251. The marker is written as its own first line and removed
        // from the body.
        bool win = body.StartsWith("#%");
        return Encoding.GetEncoding(win ? 1251 : 866).GetBytes((win ? "#%\r\n" : "") + "ФОРМА=T17F\r\nОРГ=" + org + "\r\nДАТА=" + date + "\r\n" + body.Replace("#%", ""));
    }

    // Пользователь за проверкой регистрации, объект импорта выбран (WSCache Properties, как его оставляет EditTree)
    static Client SignedIn()
    {
        var c = new Client();
        c.SignIn(Db.User());
        using (var f = File.Create(Path.Combine(c.SessionDir, "Properties")))
            new BinaryFormatter().Serialize(f, new ObjectProperties { Link = Object, Code = "T17_IMPORT" });
        return c;
    }

    // Отправка формы страницы, как браузер: ее скрытые поля и отмеченные флажки (кроме cleared), поля fields, файл
    static string Post(Client c, string page, string html, Dictionary<string, string> fields, string fileName = null, byte[] file = null, string cleared = null)
    {
        // Collects what a browser would send: hidden inputs, plus checked checkboxes except
        // cleared. A checkbox with no value attribute is sent as "on".
        var form = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(html, "<input([^>]*)>"))
        {
            var a = new Dictionary<string, string>();
            foreach (Match x in Regex.Matches(m.Groups[1].Value, "(\\w+)=\"([^\"]*)\""))
                a[x.Groups[1].Value] = WebUtility.HtmlDecode(x.Groups[2].Value);
            if (a.ContainsKey("name") && (a["type"] == "hidden" || a["type"] == "checkbox" && a.ContainsKey("checked") && a["name"] != cleared))
                form[a["name"]] = a.ContainsKey("value") ? a["value"] : "on";
        }
        foreach (var f in fields)
            form[f.Key] = f.Value;
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Site.Port + "/" + page);
        req.CookieContainer = c.Cookies;
        // The redirect is not followed, so the Location header can be read by the test.
        req.AllowAutoRedirect = false;
        req.Method = "POST";
        // The boundary b17 must not occur in any field value or in the file bytes.
        req.ContentType = "multipart/form-data; boundary=b17";
        var body = new MemoryStream();
        Action<string> w = s => { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
        foreach (var f in form)
            w("--b17\r\nContent-Disposition: form-data; name=\"" + f.Key + "\"\r\n\r\n" + f.Value + "\r\n");
        if (fileName != null)
        {
            w("--b17\r\nContent-Disposition: form-data; name=\"UploadedFile\"; filename=\"" + fileName + "\"\r\nContent-Type: text/plain\r\n\r\n");
            body.Write(file, 0, file.Length);
            w("\r\n");
        }
        w("--b17--\r\n");
        using (var s = req.GetRequestStream())
            body.WriteTo(s);
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        {
            c.Location = resp.Headers["Location"];
            return r.ReadToEnd();
        }
    }

    /// <summary>
    /// Output is "table:row:col=value", ordered by table, row and column.
    /// </summary>
    static string Values(string org)
    {
        var t = new System.Data.DataTable();
        using (var cn = new System.Data.SqlClient.SqlConnection(Db.User().ConnectionString))
            new System.Data.SqlClient.SqlDataAdapter("select v.link_table, v.row_code, v.col, v.value from report_values v join report_saved_forms s on s.link_saved_form = v.link_saved_form"
                + " where s.link_form = 92701 and s.link_organization = " + org + " order by v.link_table, v.row_code, v.col", cn).Fill(t);
        var sb = new StringBuilder();
        foreach (System.Data.DataRow r in t.Rows)
            sb.AppendFormat("{0}:{1}:{2}={3} ", r[0], r[1], r[2], r[3]);
        return sb.ToString().Trim();
    }

    static Dictionary<string, string> F(string name, string value)
    {
        return new Dictionary<string, string> { { name, value } };
    }

    [Fact]
    public void DocEodLoadAnalysesFileAndHandsExcludedColumnsToImport()
    {
        var c = SignedIn();
        string page = c.Get("DocEodLoad.aspx");
        // An empty file fails analysis instead of producing a report.
        Assert.Contains("Ошибка анализа файла", Post(c, "DocEodLoad.aspx", page, F("btnHihAnalyze", "Анализ"), "empty.txt", new byte[0]));
        page = Post(c, "DocEodLoad.aspx", page, F("btnHihAnalyze", "Анализ"), "a.txt", Report("T17A", "01.04.2024", "ТАБЛИЦА=1\r\n010|100|90\r\n"));
        Assert.Contains("Форма: T17F Форма T17<br>Организация: Школа T17<br>Дата: 01.04.2024<br>Строк: 1", page);
        Assert.Contains("selected=\"selected\" value=\"OEM(866)\"", page);
        // Checkbox uwgColumns$1_0 belongs to column 92722 ("Факт"). Clearing it on save below
        // sends that column as excluded.
        Assert.Matches("data-link_col=\"92722\" data-link_table=\"92711\">\\s*<td[^>]*><input type=\"checkbox\" name=\"uwgColumns\\$1_0\"", page);
        Post(c, "DocEodLoad.aspx", page, new Dictionary<string, string> { { "btnHihSave", "Загрузить" }, { "exTotal", "on" } }, cleared: "uwgColumns$1_0");
        // Ticking exTotal gives exT=1, the excluded column gives ec=92722, and the analysed
        // encoding gives cp=866.
        Assert.EndsWith("ImportFile.aspx?exT=1&et=&ec=92722&cp=866", c.Location);
    }

    [Fact]
    public void ImportFileRunsProcedureThenItsButtonsAndOrganisationTree()
    {
        var c = SignedIn();
        Post(c, "DocEodLoad.aspx", c.Get("DocEodLoad.aspx"), F("btnHihAnalyze", "Анализ"), "b.txt", Report("T17A", "01.05.2024", "ТАБЛИЦА=1\r\n010|100|90\r\n020|5|4\r\n"));
        string page = c.Get("ImportFile.aspx?exT=1&et=&ec=92722&cp=866");
        // Only "План" is loaded, and with exT=1 a total row ИТОГ = 100 + 5 = 105 is added: 3 rows
        // and 3 values.
        Assert.Contains("<td>Доходы</td><td>3</td><td>3</td>", page);
        Assert.Equal("92711:010:1=100 92711:020:1=5 92711:ИТОГ:1=105", Values("92731"));
        // A second import of the same form, organization and date asks before replacing.
        page = c.Get("ImportFile.aspx?exT=0&cp=866");
        Assert.Contains("Отчет уже загружен", page);
        Assert.Contains("value=\"Заменить\" id=\"Button_1\"", page);
        page = Post(c, "ImportFile.aspx?exT=0&cp=866", page, F("Button_1", "Заменить"));
        // With exT=0 both columns load and no total row is added: 2 rows and 4 values.
        Assert.Contains("<td>Доходы</td><td>2</td><td>4</td>", page);
        Assert.Equal("92711:010:1=100 92711:010:2=90 92711:020:1=5 92711:020:2=4", Values("92731"));

        // The organization code is unknown, and "#%" makes the file 1251, so cp=1251 follows.
        Post(c, "DocEodLoad.aspx", c.Get("DocEodLoad.aspx"), F("btnHihAnalyze", "Анализ"), "c.txt", Report("НЕТ", "01.05.2024", "#%ТАБЛИЦА=2\r\n200|7\r\n"));
        page = c.Get("ImportFile.aspx?exT=0&cp=1251");
        Assert.Contains("Организация НЕТ не найдена", page);
        Assert.Contains("Выберите организацию/бюджет для импорта:", page);
        string rr = Regex.Match(page, "name=\"rr\" id=\"rr\" value=\"(\\d+)\"").Groups[1].Value;
        string node = Regex.Match(page, "<li id=\"uwTree_(\\d+)\" data-path=\"92741\"").Groups[1].Value;
        // A postback on a tree node expands it and shows the child 92742.
        page = Post(c, "ImportFile.aspx?exT=0&cp=1251", page, new Dictionary<string, string> { { "__EVENTTARGET", "uwTree" }, { "__EVENTARGUMENT", node } });
        Assert.Contains("data-path=\"92742\" data-tag=\"92742\"><span>Гимназия T17</span>", page);
        // treeLink picks the organization and rr carries on the pending import.
        Assert.Contains("<td>Расходы</td><td>1</td><td>1</td>", c.Get("ImportFile.aspx?treeLink=92742&rr=" + rr + "&exT=0"));
        Assert.Equal("92712:200:1=7", Values("92732"));
    }

    [Fact]
    public void FormUplFsoImportsChunksAndAsksForChoice()
    {
        var c = SignedIn();
        string folder = Regex.Match(c.Get("FormUplFSO.aspx"), "name=\"wsFolderName\" id=\"wsFolderName\" value=\"([^\"]+)\"").Groups[1].Value;
        string data = Convert.ToBase64String(Report("T17B", "01.06.2024", "ТАБЛИЦА=2\r\n200|33\r\n"));
        Func<string, bool, string> send = (part, eof) => c.Ajax(typeof(FormUplFSO), "ReciveFile", "{\"fileName\":\"f.txt\",\"content\":\"" + part
            + "\",\"wsFolderName\":\"" + folder + "\",\"isEOF\":" + (eof ? "true" : "false") + ",\"doCalc\":false}");
        // Any part with isEOF false is only stored and answered NOEOF. The import runs when the
        // last part arrives.
        Assert.Contains("\"NOEOF\"", send(data.Substring(0, 10), false));
        Assert.Contains("[\"PROTOKOL\",0,[\"Таблица&Строк&Значений\"],[{\"Таблица\":\"Расходы\",\"Строк\":1,\"Значений\":1}", send(data.Substring(10), true));
        Assert.Equal("92712:200:1=33", Values("92732"));
        // Importing the same file again offers choices as "id#text". Sending the id of "Отменить"
        // cancels the import.
        string res = c.Ajax(typeof(FormUplFSO), "ImportDoc", "{\"filePath\":\"" + folder + "/f.txt\",\"fileName\":\"f.txt\",\"repeatValue\":\"\",\"doCalc\":0}");
        string cancel = Regex.Match(res, "\"(\\d+)#Отменить\"").Groups[1].Value;
        Assert.Contains("[\"PROTOKOL\",2,", res);
        Assert.Contains("Импорт отменен", c.Ajax(typeof(FormUplFSO), "ImportDoc", "{\"filePath\":\"" + folder + "/f.txt\",\"fileName\":\"f.txt\",\"repeatValue\":\"" + cancel + "\",\"doCalc\":0}"));
    }
}
