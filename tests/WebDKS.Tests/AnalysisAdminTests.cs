/*
 * Tests the analysis, maintenance, query-console and work-period settings pages of the WebDKS site
 * against a shared database. Every test signs in with one analyst login, created once by the
 * static constructor. Each test seeds its own rows through Db.Exec or writes a log file. It then
 * drives the site through a Client using Get, Post and Ajax, and checks the returned HTML, JSON or
 * Excel file. The settings page stops at a licence check, so its tab and save handlers are run
 * in-process through a SettingsProbe subclass instead of over HTTP.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Infragistics.WebUI.UltraWebGrid;
using Infragistics.WebUI.UltraWebTab;
using PelvaVo;
using WebDKS;
using Xunit;

// анализ строки сводного отчета, обслуживание (журналы, сообщения, запросы), консоль запросов, настройки периода
[Collection("site")]
public class AnalysisAdminTests
{
    const string Login = "analitik18", Password = "Анализ-1";

    /// <summary>
    /// The static constructor runs once, before the class is first used, so the login exists before
    /// SignedIn or InProcess.Run looks it up.
    /// </summary>
    static AnalysisAdminTests()
    {
        Db.AddLogin(Login, Password);
    }

    /// <summary>
    /// Each call builds a fresh Client, so tests share no cookies or session.
    /// </summary>
    static Client SignedIn()
    {
        var c = new Client();
        c.SignIn(Db.User(Login, Password));
        return c;
    }

    // Отправка формы страницы (postback) с ее __VIEWSTATE
    static string Post(Client c, string page, string fields)
    {
        // The page is fetched first so the post carries its current view state. If the page has no
        // __VIEWSTATE field the match fails, Groups[1].Value is an empty string, and the post goes
        // out with an empty state. The value is escaped because it is placed inside a form-encoded
        // body.
        string state = Regex.Match(c.Get(page), "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
        return c.Post(page, "__VIEWSTATE=" + Uri.EscapeDataString(state) + "&" + fields);
    }

    [Fact]
    public void RowAnalysisShowsOrganisationsColoursAndExcel()
    {
        // Rows under lsf 'T18' are deleted before the insert so reruns don't duplicate them. Table
        // 1801 row 010 gets two organisations, Север and Юг, and table 1802 row 200 gets one.
        Db.Exec("delete from rn_analiz where lsf = 'T18' insert into rn_analiz values ('T18', 1801, 'Доходы', '010', null, 'Север', 100, 120), "
            + "('T18', 1801, 'Доходы', '010', null, 'Юг', 80, 60), ('T18', 1802, 'Расходы', '200', null, 'Юг', 50, 40)");
        var c = SignedIn();
        string page = c.Get("FormAnalizeReport.aspx?link=T18&rn=1");
        // The hidden value lists each seeded table#row pair, each followed by "|@": 1801#010 and
        // 1802#200.
        Assert.Contains("value=\"1801#010|@1802#200|@\"", page);
        Assert.Contains("<th>Исполнено</th>", page);
        // The Юг row's last value, 60, is the cell the test expects drawn on a red background.
        Assert.Matches("style=\"background-color:#FF0000;\">60.00</td>", page);
        // urlProtocol holds the site-relative path of the Excel copy built for this view. Its name
        // starts with the signed-in login.
        string url = Regex.Match(page, "id=\"urlProtocol\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
        Assert.StartsWith("TEMP/AnalizedSvod/" + Login + "_", url);
        // The download is opened as an HSSF workbook, so the export is an .xls file.
        var book = new NPOI.HSSF.UserModel.HSSFWorkbook(new MemoryStream(Site.Download(url)));
        Assert.Equal("Таблица : Доходы", book.GetSheetAt(0).GetRow(2).GetCell(1).StringCellValue);
        Assert.Equal("Юг", book.GetSheetAt(0).GetRow(7).GetCell(0).StringCellValue);
        // tb and rw switch the view to table 1802 row 200, which has a single organisation whose
        // last value is 40.
        page = c.Get("FormAnalizeReport.aspx?link=T18&rn=1&tb=1802&rw=200&redirect=1");
        Assert.Contains("<option selected=\"selected\" value=\"1802\">Расходы</option>", page);
        Assert.Contains(">40.00</td>", page);
        // An lsf with no rows has to end in a redirect to Error.aspx, not in a page.
        c.Get("FormAnalizeReport.aspx?link=NO_SUCH&rn=2");
        Assert.Contains("Error.aspx?number=", c.Location);
    }

    [Fact]
    public void MaintenanceReadsLogsAndSendsMessageAndQuery()
    {
        // The log file goes into the site's LOGS folder. Its three lines carry a USERSCOUNT tag, a
        // DURATION tag and an ERROR entry with no tag, all inside the startTime/endTime range used
        // below.
        File.WriteAllLines(Path.Combine(Site.Dir, "LOGS", "_2001.02.03.log"), new[] {
            "[03.02.2001 09:00:00] INFO [petrov18:10.0.0.5] Вход в программу пользователя <USERSCOUNT>3<USERSCOUNT>(3 by Application)",
            "[03.02.2001 09:05:00] INFO [petrov18:10.0.0.5] Выполнено КС <DURATION>00:00:02.5<DURATION>",
            "[03.02.2001 09:06:00] ERROR [sidorova18:10.0.0.6] Ошибка при расчете итогов" });
        // The users named in the log need db_users rows. Their uids, 91801 and 91802, are what
        // SendOperMessage stores later.
        Db.Exec("delete from db_users where login in ('petrov18', 'sidorova18') insert into db_users (login, uid) values ('petrov18', 91801), ('sidorova18', 91802)");
        var c = SignedIn();
        string page = c.Get("Maintenance.aspx");
        Assert.Contains("id=\"hfCategories\" value=\"ВСЕ,Вход,Контроль,Редактирование,Ошибки\"", page);
        Assert.DoesNotContain("id=\"pwd\"", page);
        const string days = "\"startTime\":\"2001-02-01\",\"endTime\":\"2001-02-28\"";
        // The list starts with the "ВСЕ" entry and then has each user found in the log for the
        // range.
        Assert.Contains("\"value\":\"ВСЕ,petrov18,sidorova18\"", c.Ajax(typeof(Maintenance), "GetUsersList", "{" + days + "}"));
        // A tagged line gives a TagName/TagValue pair, for example DURATION becomes Длительность
        // with value 00:00:02.5. The untagged ERROR line comes back as TagName Текст holding the
        // whole message, with Action Ошибка.
        string counters = c.Ajax(typeof(Maintenance), "GetCountersValues", "{\"user\":\"ВСЕ\",\"category\":\"ВСЕ\"," + days + "}");
        Assert.Contains("\"UserName\":\"petrov18\",\"IP\":\"10.0.0.5\",\"TagName\":\"Длительность\",\"TagValue\":\"00:00:02.5\",\"Action\":\"Выполнено КС\"", counters);
        Assert.Contains("\"TagName\":\"Текст\",\"TagValue\":\"Ошибка при расчете итогов\",\"Action\":\"Ошибка\"", counters);
        // The names arrive with spaces and a trailing comma. The returned value is the link of the
        // new ro_news_oper row, which stores the matching uids as "91801,91802".
        string link = Regex.Match(c.Ajax(typeof(Maintenance), "SendOperMessage", "{\"userNames\":\"petrov18, sidorova18,\",\"msgText\":\"Сдайте отчет\"}"), "\"value\":\"(\\d+)\"").Groups[1].Value;
        Assert.Equal("91801,91802|Сдайте отчет", Db.Scalar("select users + '|' + text from ro_news_oper where link = " + link));
        // A null pwd still runs the query. The count of the two seeded users comes back as Result
        // "2".
        Assert.Contains("\"Result\":\"2\"", c.Ajax(typeof(Maintenance), "SendCustomSQLQuery",
            "{\"query\":\"select count(*) from db_users where login in ('petrov18', 'sidorova18')\",\"uid\":\"" + Login + "\",\"pwd\":null}"));
        // An empty query returns a result whose StartTimeStamp is null.
        Assert.Contains("\"StartTimeStamp\":null", c.Ajax(typeof(Maintenance), "SendCustomSQLQuery", "{\"query\":\"\",\"uid\":\"" + Login + "\",\"pwd\":\"" + Password + "\"}"));
        // The data grid asks for its page by posting start/limit to action=getDataPage. The reply
        // is a single-quoted object that starts with the total.
        string grid = Post(c, "Maintenance.aspx?action=getDataPage&idxtab=0", "start=0&limit=2");
        Assert.StartsWith("{'total': 100, 'rows':[ {'LINK_SAVED_ROW':'0'", grid);
    }

    [Fact]
    public void QueryConsoleRunsOnlyWithTodaysNumber()
    {
        Db.Exec("delete from db_users where login = 'ivanov18' insert into db_users (login, uid) values ('ivanov18', 91803)");
        var c = SignedIn();
        DateTime now = DateTime.Now;
        string query = "tbQuery=" + Uri.EscapeDataString("SELECT uid, 'Иванов' AS fio FROM db_users WHERE login = 'ivanov18'") + "&btExecute=Run&tbQuestion=";
        // The answer field must equal hour × day × days in the current month. For example, at
        // 14:00 on the 10th of a 30-day month it is 14 × 10 × 30 = 4200.
        string page = Post(c, "FormExecuteQuery.aspx", query + now.Hour * now.Day * DateTime.DaysInMonth(now.Year, now.Month));
        Assert.Contains("<td>91803</td><td>Иванов</td>", page);
        // A wrong answer gets the required-field message, and the query result is not rendered.
        string refused = Post(c, "FormExecuteQuery.aspx", query + "1");
        Assert.Contains("Не заполнено обязательное поле.", refused);
        Assert.DoesNotContain("91803", refused);
    }

    /// <summary>
    /// The subclass reaches protected members of the page. It fills the controls that page markup
    /// would otherwise create, and the values 25, 30, 40, 18 and the checked box reappear as
    /// "25|30|40|18|1" in the saved settings file.
    /// </summary>
    class SettingsProbe : SettingsWorkPeriod
    {
        public SettingsProbe()
        {
            uwg = new UltraWebGrid("uwg");
            docsInDocList = new TextBox { Text = "25" };
            docsInDictionary = new TextBox { Text = "30" };
            docsInEditReport = new TextBox { Text = "40" };
            rowHeightInEditReport = new TextBox { Text = "18" };
            nstNumberingRow = new CheckBox { Checked = true };
        }

        public UltraWebGrid Grid { get { return uwg; } }
        /// <summary>
        /// Simulates a click on the tab keyed "Organisations", which fills uwg.
        /// </summary>
        public void Organisations() { UltraWebTab1TabClick(null, new WebTabEvent(new Tab { Key = "Organisations" })); }
        public void Save() { BtnSaveClick(null, EventArgs.Empty); }
    }

    // Страница ставит WebNumericEdit (wneYear) и останавливается на проверке лицензии; обработчики вкладки и сохранения - без него
    [Fact]
    public void SettingsPageStopsAtLicenceButItsHandlersWork()
    {
        var c = SignedIn();
        SelectionTests.StopsAtLicence(c, "SettingsWorkPeriod.aspx", "WebNumericEdit");
        // Seeds department 9181810 with one official (Петров П.П.) and an RT_VIEW_WEB_BOSS object
        // with three child column objects described by FIELD_DATA/TITLE/EDITABLE/VISIBLE values.
        // In the expected result, post and name_org take their TITLE as header, with AllowUpdate
        // Yes and No from EDITABLE 1 and 0. The fio column keeps its field name as header.
        Db.Exec("delete from s_objects where link between 9181801 and 9181804 delete from s_object_values where object like 'BOSS18_%' "
            + "delete from dict_print where dep_link = 9181810 delete from dictionary_department where link = 9181810 "
            + "insert into dictionary_department (link, name) values (9181810, 'Район 18') insert into dict_print (dep_link, post, fio) values (9181810, 'Глава', 'Петров П.П.') "
            + "insert into s_objects (link, code, name, link_up) values (9181801, 'RT_VIEW_WEB_BOSS', 'Должностные лица', null), (9181802, 'BOSS18_POST', 'post', 9181801), "
            + "(9181803, 'BOSS18_ORG', 'name_org', 9181801), (9181804, 'BOSS18_HIDDEN', 'fio', 9181801) insert into s_object_values (object, field, value) values "
            + "('BOSS18_POST', 'FIELD_DATA', 'post'), ('BOSS18_POST', 'TITLE', 'Должность'), ('BOSS18_POST', 'EDITABLE', '1'), ('BOSS18_POST', 'VISIBLE', '2'), "
            + "('BOSS18_ORG', 'FIELD_DATA', 'name_org'), ('BOSS18_ORG', 'TITLE', 'Организация'), ('BOSS18_ORG', 'EDITABLE', '0'), ('BOSS18_ORG', 'VISIBLE', '32'), "
            + "('BOSS18_HIDDEN', 'FIELD_DATA', 'fio'), ('BOSS18_HIDDEN', 'TITLE', 'ФИО'), ('BOSS18_HIDDEN', 'VISIBLE', '1')");
        // The expected string is built in the order SettingsHandlers appends its parts, ending
        // with the settings file text.
        Assert.Equal("Должность:Yes|Организация:No|fio|Петров П.П.|NullReferenceException|25|30|40|18|1", InProcess.Run(SettingsHandlers, "SettingsWorkPeriod.aspx", "", Db.User(Login, Password)));
    }

    static string SettingsHandlers()
    {
        var p = new SettingsProbe();
        p.Organisations();
        UltraGridRow row = null;
        // If several rows hold that fio, the last one wins.
        foreach (UltraGridRow r in p.Grid.Rows)
            if (Equals(r.Cells.FromKey("fio").Value, "Петров П.П."))
                row = r;
        string result = string.Format("{0}:{1}|{2}:{3}|{4}|{5}|", p.Grid.Columns.FromKey("post").HeaderText, p.Grid.Columns.FromKey("post").AllowUpdate,
            p.Grid.Columns.FromKey("name_org").HeaderText, p.Grid.Columns.FromKey("name_org").AllowUpdate, p.Grid.Columns.FromKey("fio").HeaderText, row.Cells.FromKey("fio").Value);
        // Only Save is guarded. Its exception type name, expected to be NullReferenceException, is
        // appended to the result, and the test goes on to read the file.
        try
        {
            p.Save();
        }
        catch (Exception ex)
        {
            result += ex.GetType().Name;
        }
        // The settings are read from UserSettings_<login>.nst in UserID.TempFolder.
        return result + "|" + File.ReadAllText(UserID.TempFolder + "/UserSettings_" + Login + ".nst");
    }
}
