using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using WebDKS;
using Xunit;

// выборки - FormSelection (Selection), DynamicSelection (DynSelection), FilterList; справочник в режиме dynsel
[Collection("site")]
public class SelectionTests
{
    /// <summary>
    /// A link entry is "form,table,column,1|". Ajax closes the JSON body, and each ap entry ends
    /// with ":@".
    /// </summary>
    const string Links = "1301,1311,1321,1|", Ajax = "\"links\":\"" + Links + "\",\"ap\":\"'NAME_DEP',2,0,0,0,0,1:@\"}";
    /// <summary>
    /// A JSON fragment ending in a comma, placed before links and ap.
    /// </summary>
    const string Period = "\"comment\":\"\",\"periodType\":1,\"startPeriodNumber\":1,\"startPeriodDate\":\"01.01.2026 0:00:00\",\"endPeriodNumber\":1,"
        + "\"endPeriodDate\":\"01.01.2026 0:00:00\",\"startPeriodType\":1,\"endPeriodType\":1,\"status\":255,";

    static SelectionTests()
    {
        // Every insert follows a delete of the same key, so reruns start from the same seed.
        Db.Exec("delete from report_forms where link_form = 1301 insert into report_forms (link_form, code, name) values (1301, 'SELF', 'Форма 12') "
            + "delete from report_tables where link_table = 1311 insert into report_tables (link_table, link_form, name) values (1311, 1301, 'Таблица 1') "
            + "delete from report_coloumns where link_col in (1321, 1322) "
            + "insert into report_coloumns (link_col, link_table, name) values (1321, 1311, 'Гр. 3 План'), (1322, 1311, 'Гр. 4 Факт') "
            + "delete from report_selection_data where link_col in (1321, 1322) "
            + "insert into report_selection_data values (1321, 'D1', 'Школа №1', 2026, 1, 1, 0, 2, 100), (1322, 'D1', 'Школа №1', 2026, 1, 1, 0, 2, 80), "
            + "(1321, 'D2', 'Школа №2', 2026, 1, 1, 0, 2, 50) "
            + "delete from report_selection_an where code = 'name_dep' insert into report_selection_an values ('name_dep', 'Учреждение') "
            + "delete from report_selection where link = 1331 insert into report_selection values (1331, 'w1213', 'Выборка', 1, 2026, 1, 0, 63) "
            + "delete from report_selection_links where link_up = 1331 insert into report_selection_links values (1331, 1321) "
            + "delete from report_analitics where link = 1341 insert into report_analitics values (1341, 'Анализ', '', 1, 1, '01.01.2026 0:00:00', 1, "
            + "'01.01.2026 0:00:00', 1, 1, 'w1213', 255) "
            + "delete from report_analitics_nastr where link_up = 1341 insert into report_analitics_nastr values (1341, 'SIMPLE_NASTR', '0', -1) "
            + "delete from report_analitics_forms where link_up = 1341 insert into report_analitics_forms values (1341, 1301, 1311, 1321, 1) "
            + "delete from web_save_points where link = 1341 insert into web_save_points (link, login, name) values (1341, 'w1213', 'Анализ')");
    }

    // объект страницы, созданный кодом проекта в процессе, - в файловый кеш сессии пользователя (его Page_Load не доходит из-за лицензии)
    static void PutInSession(Client c, string key, Func<string> build)
    {
        // build runs inside the site process as the dictionary user and returns base64 bytes. They
        // are stored under the key the page reads.
        byte[] data = Convert.FromBase64String(InProcess.Run(build, uid: Db.User(DictionaryTests.Login, DictionaryTests.Password)));
        File.WriteAllBytes(Path.Combine(c.SessionDir, key), data);
    }

    static string Serialized(object obj)
    {
        var ms = new MemoryStream();
        new BinaryFormatter().Serialize(ms, obj);
        return Convert.ToBase64String(ms.ToArray());
    }

    static string NewSelection() { return Serialized(new Selection("1331")); }

    static string NewDynSelection() { return Serialized(new DynSelection("1341")); }

    // страница ставит WebTextEdit/WebNumericEdit: их создание останавливается на проверке лицензии, запрос уходит на Error.aspx,
    // которая показывает исключение с именем элемента
    internal static void StopsAtLicence(Client c, string page, string control)
    {
        c.Get(page);
        // Location may be absolute or relative, hence IndexOf rather than a fixed offset.
        Assert.Contains("Error.aspx?number=", c.Location);
        string error = c.Get(c.Location.Substring(c.Location.IndexOf("Error.aspx")));
        Assert.Contains("System.ComponentModel.LicenseException", error);
        Assert.Contains(control, error);
    }

    [Fact]
    public void SelectionIsSavedWithItsColumnsAndPrintedToCsv()
    {
        Client c = DictionaryTests.SignIn();
        StopsAtLicence(c, "FormSelection.aspx?link=1331", "WebNumericEdit");
        const string args = "{\"name\":\"Выборка SEL\",\"period_type\":1,\"year\":2026,\"period_number\":1,\"svod\":0,\"mask\":2,\"links\":";
        // выборки, которую кладет Page_Load, нет - метод отвечает своей ошибкой
        Assert.Contains("Object reference not set", c.Ajax(typeof(FormSelection), "SaveSelection", args + "\"1301,1311,1321|@1311,@1301,@@\"}"));
        // Without this object SaveSelection fails, as shown just above.
        PutInSession(c, "Selection", NewSelection);
        // Two columns, 1321 and 1322, hence two links saved for selection 1331.
        Assert.Contains("\"OK\"", c.Ajax(typeof(FormSelection), "SaveSelection", args + "\"1301,1311,1321|1301,1311,1322|@1311,@1301,@@\"}"));
        Assert.Equal("Выборка SEL|2", Db.Scalar("select name + '|' + cast((select count(*) from report_selection_links where link_up = 1331) as varchar) from report_selection where link = 1331"));
        string url = c.Ajax(typeof(FormSelection), "PrintSelection", args + "\"1301,1311,1321|1301,1311,1322|@1311,@1301,@@\"}");
        // The file address is cut from the JSON answer at TEMP/selection/, up to the closing
        // quote.
        url = url.Substring(url.IndexOf("TEMP/selection/")).Split('"')[0];
        string csv = Encoding.GetEncoding(1251).GetString(Site.Download(url));
        Assert.StartsWith("Учреждение;Гр. 3 План;Гр. 4 Факт;Сумма", csv);
        // Sum is 100 + 80 = 180.
        Assert.Contains("Школа №1;100.00;80.00;180.00", csv);
        // Empty links give ERR1.
        Assert.Contains("\"ERR1\"", c.Ajax(typeof(FormSelection), "PrintSelection", args + "\"\"}"));
    }

    [Fact]
    public void DynamicSelectionSavesItsLinksAndFiltersFromDictionary()
    {
        Client c = DictionaryTests.SignIn();
        StopsAtLicence(c, "DynamicSelection.aspx?link=1341", "WebTextEdit");
        Assert.Contains("\"Нет выборки\"", c.Ajax(typeof(DynamicSelection), "SaveSelection", "{\"name\":\"Анализ SEL\"," + Period + Ajax));
        PutInSession(c, "DynamicSelection", NewDynSelection);
        Assert.Contains("\"OK\"", c.Ajax(typeof(DynamicSelection), "SaveSelection", "{\"name\":\"Анализ SEL\"," + Period + Ajax));
        // повторное сохранение - в ту же выборку (ссылка из @new_link)
        c.Ajax(typeof(DynamicSelection), "SaveSelection", "{\"name\":\"Анализ SEL б\"," + Period + Ajax);
        Assert.Equal("Анализ SEL б", Db.Scalar("select name from report_analitics where link = 1341"));
        Assert.Equal("1321|NAME_DEP", Db.Scalar("select cast(link_c as varchar) + '|' + (select code from report_analitics_ap where link_up = 1341) from report_analitics_forms where link_up = 1341"));
        // Empty links and ap give ERR.
        Assert.Contains("\"ERR\"", c.Ajax(typeof(DynamicSelection), "SaveSelection", "{\"name\":\"x\"," + Period + "\"links\":\"\",\"ap\":\"\"}"));
        // фильтр признака через справочник dict=dynsel: отмеченная строка - в фильтры выборки
        string html = c.Get("FormDictionary.aspx?dict=dynsel&rn=1342&code=NAME_DEP&type=2&links=" + Uri.EscapeDataString(Links)
            + "&period_type=1&start_period_date=01.01.2026&start_period_number=1&end_period_date=01.01.2026&end_period_number=1&status=255&linkPoints=");
        Assert.Contains("Школа №2", html);
        // Row index 0 is checked, which is D1.
        Assert.Contains("\"D1\"", c.Ajax(typeof(FormDictionary), "GetCheckedRows", "{\"strLinks\":\",0,\",\"rn\":\"1342\"}"));
        // Each filter value is followed by ", ".
        Assert.Contains("\"D1, \"", c.Ajax(typeof(DynamicSelection), "UpdateFilters", "{\"apCode\":\"NAME_DEP\",\"type\":\"2\",\"rn\":1342}"));
        Assert.Contains("\"OK\"", c.Ajax(typeof(DynamicSelection), "ClearFilter", "{\"apCode\":\"NAME_DEP\"}"));
    }

    [Fact]
    public void DynamicSelectionPrintsRowsColumnsAndTotalsToExcel()
    {
        Client c = DictionaryTests.SignIn();
        PutInSession(c, "DynamicSelection", NewDynSelection);
        // The ap entry NAME_DEP is placed on rows and COL on columns, and column 1322 is added to
        // the links.
        string print = "{\"name\":\"Анализ\"," + Period + "\"links\":\"" + Links + "1301,1311,1322,1|\",\"ap\":\"'NAME_DEP',0,0,0,1,0,1:@'COL',0,1,0,0,0,1:@\"}";
        string url = c.Ajax(typeof(DynamicSelection), "PrintSelection", print);
        ISheet xls = new HSSFWorkbook(new MemoryStream(Site.Download(url.Substring(url.IndexOf("TEMP/selection/")).Split('"')[0]))).GetSheetAt(0);
        // шапка - колонки, боковик - учреждения и итог по ним (выделен), значения - числа
        Assert.Equal("|Гр. 3 План|Гр. 4 Факт", string.Join("|", xls.GetRow(0).Cells));
        Assert.Equal("Школа №1|100.00|80.00", string.Join("|", xls.GetRow(1).Cells));
        // Row 2 holds Школа №2. The total is 100 + 50 = 150 for 1321 and 80 for 1322.
        Assert.Equal("Итого|150.00|80.00", string.Join("|", xls.GetRow(3).Cells));
        Assert.Equal(FillPattern.SolidForeground, xls.GetRow(3).GetCell(2).CellStyle.FillPattern);
        Assert.NotEqual(FillPattern.SolidForeground, xls.GetRow(1).GetCell(2).CellStyle.FillPattern);
        // With all links removed, there is nothing to print.
        Assert.Contains("\"NODATA\"", c.Ajax(typeof(DynamicSelection), "PrintSelection", print.Replace(Links + "1301,1311,1322,1|", "")));
    }

    [Fact]
    public void FilterListWritesCheckedValuesIntoSelection()
    {
        Client c = DictionaryTests.SignIn();
        PutInSession(c, "DynamicSelection", NewDynSelection);
        string form = "type=2&links=" + Uri.EscapeDataString(Links) + "&period_type=1&start_period_number=1&end_period_number=1&status=255&code=";
        Assert.Contains("Для данного признака фильтр недоступен", c.Post("FilterList.aspx", form + "NO_SUCH"));
        string html = c.Post("FilterList.aspx", form + "NAME_DEP");
        Assert.Contains("Школа №1", html);
        // The 24 skips id="__VIEWSTATE" value=" up to the value itself.
        string state = html.Substring(html.IndexOf("id=\"__VIEWSTATE\" value=\"") + 24).Split('"')[0];
        // %24 is '$'. Only the first grid row is sent as checked.
        c.Post("FilterList.aspx", "__EVENTTARGET=btOk&__EVENTARGUMENT=&uwg=0-2&uwg%240_1=on&__VIEWSTATE=" + Uri.EscapeDataString(state));
        using (var f = File.OpenRead(Path.Combine(c.SessionDir, "DynamicSelection")))
        {
            // The page rewrote the session file, so the test deserializes it again and expects
            // exactly one NAME_DEP filter.
            DataRow[] rows = ((DynSelection)new BinaryFormatter().Deserialize(f)).Filters.Select("code_ap = 'NAME_DEP'");
            Assert.Equal("Школа №1|D1", rows[0]["value"] + "|" + rows[0]["code"]);
            Assert.Single(rows);
        }
    }
}
