/*
 * Tests the report editor (EditReport.aspx and its Ajax methods) and the FormSave page that
 * reports a save. Each test calls Seed, which first runs Clean and then builds one fixed report in
 * the 10000–10999 link range. That report has form 10010 with header controls, table 10102 and an
 * organisation tree, saved form 10020 with two rows, consolidation form 10022 and a settings
 * object. xUnit disposes the class after each test, so Clean runs again at the end. Within a test,
 * the editor is first opened with Get under an rn value. Later Ajax calls pass the same rn to work
 * on that opened editor, and EraseCacheEditReport ends it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using NPOI.HSSF.UserModel;
using WebDKS;
using Xunit;

// редактор отчета EditReport (открытие и просмотр, правка и сохранение) и FormSave
[Collection("site")]
public class EditReportTests : IDisposable
{
    /// <summary>
    /// The open query names object FORMRRO_EDIT, saved form 10020, table node 10102, form code
    /// EDITF and organisation 10030, all created by Seed.
    /// </summary>
    const string Open = "code=FORMRRO_EDIT&link=10020&nodelink=10102&fc=EDITF&orglink=10030";

    // Форма 10010 (заголовок - контролы, таблица 1, организации), сохраненная форма 10020 с двумя строками;
    // консолидируемая форма 10012 (10022); настройка EDIT_XNASTR (класс XNASTR_CLASS), поля объектов
    const string Clean = @"delete from s_object_values where object like 'edit%' or object like 'FORMRRO_EDIT%'
delete from s_objects where link between 10000 and 10999
delete from report_tables where link_table between 10000 and 10999
delete from report_forms where link_form between 10000 and 10999
delete from report_saved_forms where link_saved_form between 10000 and 10999
delete from report_saved_head where link_saved_form between 10000 and 10999
delete from report_saved_rows where link_saved_form between 10000 and 10999
delete from report_table_skelet where link_table between 10000 and 10999
delete from report_locks where link_saved_form between 10000 and 10999
delete from report_notes where link_saved_form between 10000 and 10999
delete from report_itog where link_saved_form between 10000 and 10999
delete from dictionary_department where link between 10000 and 10999
delete from ro_news_oper where link = 10901
delete from ro_news_oper_shown where link = 10901
delete from s_object_values where object = 'DICTIONARY_DEPARTMENT' and login = 'webdks_test'
";

    /// <summary>
    /// xUnit creates the class for each test and calls Dispose when the test ends, so every test
    /// leaves the seeded range empty.
    /// </summary>
    public void Dispose()
    {
        Db.Exec(Clean);
    }

    /// <summary>
    /// All inserts are built into one SQL batch and run at once. XNASTR_CLASS is inserted only when
    /// missing, and EDIT_XNASTR takes the link of whichever row has that code. The skeleton row 3
    /// ("Строка 3") is what BuildSkelet adds later.
    /// </summary>
    static void Seed()
    {
        var sql = new StringBuilder(Clean + @"insert into s_objects (link, code, link_class, name) values (10001, 'FORMRRO_EDIT', 10002, 'Форма'), (10002, 'EDIT_REPORT_CLASS', 10002, 'Отчеты'),
  (10005, 'RN_WEB_KONS', 10002, 'Консолидация'), (10050, 'FORMRRO_EDIT 10102', 10002, 'Колонки'), (10051, 'RN_WEB_KONS 10121', 10002, 'Колонки')
if not exists (select 1 from s_objects where code = 'XNASTR_CLASS') insert into s_objects (link, code, link_class, name) values (10004, 'XNASTR_CLASS', 10004, 'Настройки')
insert into s_objects (link, code, link_class, name) select 10003, 'EDIT_XNASTR', link, 'Настройка' from s_objects where code = 'XNASTR_CLASS'
insert into report_forms values (10010, 'EDITF', 'Форма EDIT'), (10011, 'EDIT_XNASTR', 'Настройка EDIT'), (10012, 'EDITK', 'Консолидация EDIT')
insert into report_tables (link_table, link_form, name, table_type, alias) values (10101, 10010, 'Заголовок', 2, 'head'),
  (10102, 10010, 'Таблица 1', 1, 't1'), (10103, 10010, 'Организации', 3, 'orgs'), (10111, 10011, 'Параметры', 1, 'xn'), (10121, 10012, 'Правила', 1, 'kr')
insert into dictionary_department (link, main_link, name) values (10030, null, 'Организация EDIT'), (10031, 10030, 'Филиал EDIT')
insert into report_saved_forms (link_saved_form, link_form, link_organization) values (10020, 10010, 10030), (10022, 10012, 10030)
insert into report_saved_head values (10020, 'Отчет EDIT', 'первичный', 1, 'B', '20240131', 'H1')
insert into report_saved_rows values (10020, 10102, 1, '01', 'Строка 1', 'текст 1', 10.25, 1.5), (10020, 10102, 2, '02', 'Строка 2', 'текст 2', 2000, 3),
  (10022, 10121, 1, 'R1', 'Правило 1', 'все', 1, 0)
insert into report_table_skelet values (10102, 3, '03', 'Строка 3')
insert into s_object_values (object, field, value) values ('FORMRRO_EDIT', 'SAVE_OBJECT_METHOD_SQL', 'RO_SAVE_REPORT')
");
        // ++n is a pre-increment, so the first generated object gets link 10201 and each later one
        // the next number.
        int n = 10200;
        // Appends one s_objects row plus one s_object_values row per name/value pair in props,
        // read two at a time. For example, {"ASPTYPE","textbox","FIELD_DATA","name",...} gives
        // edit_name five value rows.
        Action<int, string, string[]> field = (up, code, props) =>
        {
            sql.AppendFormat("insert into s_objects (link, code, link_up, link_class) values ({0}, '{1}', {2}, 10002)\n", ++n, code, up);
            for (int i = 0; i < props.Length; i += 2)
                sql.AppendFormat("insert into s_object_values (object, field, value) values ('{0}', '{1}', '{2}')\n", code, props[i], props[i + 1]);
        };
        // Six header controls under FORMRRO_EDIT, one per ASP type. Options in kind's DICTIONARY
        // are text#value separated by @, which is why the page shows value B as "Вид Б".
        foreach (string[] c in new[] { new[] { "name", "textbox", "" }, new[] { "note", "textbox", "" }, new[] { "is_final", "checkbox", "" },
            new[] { "kind", "dropdownlist", "Вид А#A@Вид Б#B" }, new[] { "doc_date", "webdatechooser", "" }, new[] { "hidden_code", "hiddencontrol", "" } })
            field(10001, "edit_" + c[0], new[] { "ASPTYPE", c[1], "FIELD_DATA", c[0], "TITLE", c[0], "VISIBLE", "2", "DICTIONARY", c[2] });
        // The same six columns are created under 10050 (table 10102) and 10051 (table 10121), with
        // codes such as edit_10050col2. c[1] is EDITABLE and c[2] is VAL_TYPE.
        foreach (int up in new[] { 10050, 10051 })
            foreach (string[] c in new[] { new[] { "row_no", "0", "0" }, new[] { "code", "0", "1" }, new[] { "name", "1", "1" },
                new[] { "col1", "1", "1" }, new[] { "col2", "0", "0" }, new[] { "col3", "0", "0" } })
                field(up, "edit_" + up + c[0], new[] { "FIELD_DATA", c[0], "TITLE", "Графа " + c[0], "VISIBLE", "1", "EDITABLE", c[1], "VAL_TYPE", c[2], "VAL_LEN", "2" });
        Db.Exec(sql.ToString());
    }

    /// <summary>
    /// Reads what is committed for saved form 10020 as "row:name:col1:col2;", ordered by row_no. A
    /// NULL prints empty, as in "2:Новая::;".
    /// </summary>
    static string Rows()
    {
        var cn = new System.Data.SqlClient.SqlConnection(Db.User().ConnectionString);
        cn.Open();
        var r = new System.Data.SqlClient.SqlCommand("select row_no, name, col1, col2 from report_saved_rows where link_saved_form = 10020 order by row_no", cn).ExecuteReader();
        var s = new StringBuilder();
        while (r.Read())
            s.AppendFormat("{0}:{1}:{2}:{3};", r[0], r[1], r[2], r[3]);
        cn.Close();
        return s.ToString();
    }

    static Client User(string name = Db.Login)
    {
        var c = new Client();
        c.SignIn(Db.User(name));
        return c;
    }

    static string Ajax(Client c, string method, string json)
    {
        return c.Ajax(typeof(EditReport), method, json);
    }

    // страница данных так, как ее просит грид страницы: POST start/limit/sort/dir на EditReport.aspx?action=getDataPage
    static string DataPage(Client c, string rn, string form)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Site.Port + "/EditReport.aspx?action=getDataPage&idxtab=1&rn=" + rn);
        req.CookieContainer = c.Cookies;
        req.Method = "POST";
        req.ContentType = "application/x-www-form-urlencoded";
        byte[] body = Encoding.UTF8.GetBytes(form);
        using (var s = req.GetRequestStream())
            s.Write(body, 0, body.Length);
        using (var resp = req.GetResponse())
            return new StreamReader(resp.GetResponseStream(), Encoding.UTF8).ReadToEnd();
    }

    // Редактируемая числовая графа - WebNumericEdit, он останавливается на проверке лицензии,
    // исключение доходит до Application_Error и показывается на Error.aspx
    [Fact]
    public void EditableNumericColumnStopsAtLicenceCheck()
    {
        // Making col2 editable is what puts a WebNumericEdit on the page. Without this update the
        // page opens normally.
        Seed();
        Db.Exec("update s_object_values set value = '1' where object = 'edit_10050col2' and field = 'EDITABLE'");
        var a = User();
        SelectionTests.StopsAtLicence(a, "EditReport.aspx?rn=805&" + Open, "WebNumericEdit");
    }

    [Fact]
    public void OpenDrawsTabsFromDocEditAndLocksTheForm()
    {
        Seed();
        Db.AddLogin("edit_other", Db.Password);
        var a = User();
        // td carries the report and tab titles joined by "^".
        string page = a.Get("EditReport.aspx?rn=801&" + Open + "&td=" + Uri.EscapeDataString("Отчет EDIT^Таблица 1"));
        Assert.Contains("<b>Отчет EDIT [EDITF]</b>", page);
        // контролы заголовка заполнены из данных: текст, флажок, список, дата, скрытое поле
        Assert.Contains("value=\"Отчет EDIT\" name=\"edit_name\"", page);
        Assert.Contains("id=\"edit_is_final\" type=\"checkbox\" name=\"edit_is_final\" checked=\"checked\"", page);
        Assert.Contains("<option selected=\"selected\" value=\"B\">Вид Б</option>", page);
        Assert.Contains("value=\"31.01.2024\"", page);
        Assert.Contains("id=\"edit_hidden_code\" type=\"hidden\" value=\"H1\"", page);
        // вкладка грида (Ext) и дерево организаций с отмеченной организацией
        Assert.Contains("id=\"allGridIDXs\" value=\"1,\"", page);
        Assert.Contains("id=\"ExtButtons_1\" type=\"hidden\" value=\"btAdd, btDel, btCopy,btClear,btFilter,btSaveGridSettings,btItogi,btSkelet,btUnlock,btExcel\"", page);
        Assert.Contains("data-path=\"10030\" data-tag=\"10030\"><a href=\"javascript:__doPostBack(&#39;Tree&#39;,&#39;0&#39;)\">[+]</a> <input type=\"checkbox\" name=\"Tree$0\" checked=\"checked\"", page);
        // Opening the editor as the first user writes a lock row for form 10020, table 10102.
        Assert.Equal("webdks_test", Db.Scalar("select login from report_locks where link_saved_form = 10020 and link_table = 10102"));
        // другой пользователь видит, кто держит форму, и дальше не идет
        var b = User("edit_other");
        // A second user opening the same form is told in hihBlockedUsers who holds the lock.
        Assert.Contains("id=\"hihBlockedUsers\" value=\"webdks_test\"", b.Get("EditReport.aspx?rn=802&" + Open));
        // закрытие окна: форма снята с блокировки
        Assert.Contains("\"error\":null", Ajax(a, "EraseCacheEditReport", "{\"rn\":\"801\"}"));
        // The empty result means no lock row is left for the form.
        Assert.Equal("", Db.Scalar("select login from report_locks where link_saved_form = 10020"));
        Assert.DoesNotContain("id=\"hihBlockedUsers\"", b.Get("EditReport.aspx?rn=802&" + Open));
    }

    [Fact]
    public void ConsolidationAndSettingsBranches()
    {
        Seed();
        var c = User();
        // The RN_WEB_KONS branch opens saved form 10022 and lists the rules seeded in table 10121.
        string kons = c.Get("EditReport.aspx?rn=803&code=RN_WEB_KONS&link=10022&links=10030&message=x");
        Assert.Contains("<b>Консолидация. Список правил</b>", kons);
        Assert.Contains("src=\"ks_images/consolidation32.png\"", kons);
        Assert.Contains("Правило 1", kons);
        // With link=-1 and a settings code, the page shows the object's class code and its table
        // Параметры.
        string xn = c.Get("EditReport.aspx?rn=804&code=EDIT_XNASTR&link=-1&links=&orglink=&linkSF=");
        Assert.Contains("id=\"hihClassCode\" value=\"XNASTR_CLASS\"", xn);
        Assert.Contains("src=\"ks_images/mdks.png\"", xn);
        Assert.Contains(">Параметры</span>", xn);
    }

    [Fact]
    public void GridPagesSortFilterAndSettings()
    {
        Seed();
        var c = User();
        c.Get("EditReport.aspx?rn=805&" + Open);
        // Sorting col2 descending puts row 2 (3) before row 1 (1.5). total still counts both rows.
        Assert.StartsWith("{'total': 2, 'rows':[ {'row_no':'2','code':'02','name':'Строка 2'", DataPage(c, "805", "start=0&limit=50&sort=col2&dir=DESC"));
        // With limit 1 and ascending row_no, only row 1 comes back, while total stays 2.
        Assert.Contains("'total': 2, 'rows':[ {'row_no':'1'", Ajax(c, "GetExtPageDataTable",
            "{\"idxTab\":1,\"start\":\"0\",\"limit\":\"1\",\"sort\":\"row_no\",\"dir\":\"ASC\",\"cellsValues\":\"\",\"deletedLinks\":\"\",\"rn\":\"805\"}"));
        Assert.Contains("\"1,1,1\"", Ajax(c, "GetPage", "{\"idxTab\":1,\"numberPage\":1,\"rn\":\"805\"}"));
        // Page 3 of a two-row table is out of range and returns the error text.
        Assert.Contains("превышающим количество страниц", Ajax(c, "GetPage", "{\"idxTab\":1,\"numberPage\":3,\"rn\":\"805\"}"));
        // cellsValues carries unsaved edits in the form the page script sends. Here col1 of index
        // 0 becomes "новый", and the returned page already shows it.
        Assert.Contains("\"col1\":\"новый\"", Ajax(c, "GetPageDataTable",
            "{\"idxTab\":1,\"numberPage\":1,\"rn\":\"805\",\"cellsValues\":\"link_close_code?col1|0?новый\",\"deletedLinks\":\"\"}"));
        // The filter "name#Строка 2;" keeps only row 2.
        string filtered = Ajax(c, "SaveFilterCurrentTab", "{\"idxTab\":1,\"filter\":\"name#Строка 2;\",\"rn\":\"805\",\"deletedLinks\":\"\",\"cellsValues\":\"\"}");
        Assert.Contains("\"1,1,0\"", filtered);
        Assert.DoesNotContain("Строка 1", filtered);
        // Both replies are joined, so "Строка 1" must be back in at least one of them once the
        // selection and filter are cleared.
        Assert.Contains("Строка 1", Ajax(c, "ClearSelection", "{\"idxTab\":1,\"rn\":\"805\"}") + Ajax(c, "SaveFilterCurrentTab",
            "{\"idxTab\":1,\"filter\":\"\",\"rn\":\"805\",\"deletedLinks\":\"\",\"cellsValues\":\"\"}"));
        // The layout "col2:120" is stored and comes back in the hidden gridSettings_1 field when
        // the editor is reopened under a new rn.
        Ajax(c, "SaveGridSettings", "{\"idxTab\":1,\"lays\":\"col2:120\",\"rn\":\"805\"}");
        Assert.Contains("\"Title\":\"Таблица 1\"", Ajax(c, "GetGridSettings", "{\"idxTab\":1,\"rn\":\"805\"}"));
        Assert.Contains("id=\"gridSettings_1\" type=\"hidden\" value=\"col2:120\"", c.Get("EditReport.aspx?rn=806&" + Open));
    }

    [Fact]
    public void ExcelExportNotesMessagesAndDictionary()
    {
        Seed();
        var c = User();
        c.Get("EditReport.aspx?rn=807&" + Open);
        // The reply is {"value":"<url>",...}. Splitting on the double quote gives "{", "value",
        // ":", url, so index 3 is the URL.
        string url = Ajax(c, "ExcelExport", "{\"idxTab\":1,\"rn\":\"807\"}").Split('"')[3];
        var xls = new HSSFWorkbook(new MemoryStream(Site.Download(url))).GetSheetAt(0);
        Assert.Equal("Форма: EDITF Отчет EDIT", xls.GetRow(0).GetCell(0).StringCellValue);
        Assert.Equal("Графа col1|Графа col2|Графа col3", string.Join("|", xls.GetRow(3).Cells.Select(x => x.StringCellValue)));
        // 2000 is the numeric value seeded on the second saved row.
        Assert.Equal(2000, xls.GetRow(5).GetCell(1).NumericCellValue);
        // The first field of the reply is expected to be null. The apostrophe in the note must
        // reach the table unchanged.
        Assert.Equal("null", Ajax(c, "AddNote", "{\"linkSavedForm\":\"10020\",\"note\":\"O'Brien\"}").Split(':')[1].Split(',')[0]);
        Assert.Equal("O'Brien", Db.Scalar("select note from report_notes where link_saved_form = 10020"));
        // A non-numeric form link comes back as a number-format error text in the reply, not as a
        // failed request.
        Assert.Contains("Input string was not in a correct format", Ajax(c, "AddNote", "{\"linkSavedForm\":\"x\",\"note\":\"n\"}"));
        Db.Exec("insert into ro_news_oper values (10901, 'Админ EDIT', '20240201', 'Срок продлен')");
        // The first check returns the seeded message, author followed by "|". The second check no
        // longer returns it.
        Assert.Contains("Админ EDIT|", Ajax(c, "CheckNewMessages", "{}"));
        Assert.DoesNotContain("Админ EDIT", Ajax(c, "CheckNewMessages", "{}"));
        // Per-login dictionary settings for DICTIONARY_DEPARTMENT: which columns and headers to
        // show, and the column and field lists that map the result back to cells.
        Db.Exec("insert into s_object_values (object, field, value, login) values ('DICTIONARY_DEPARTMENT', 'DICTIONARY_COLUMNS_SHOW', 'link,name', 'webdks_test'), " +
            "('DICTIONARY_DEPARTMENT', 'DICTIONARY_HEADERS_SHOW', 'Код,Имя', 'webdks_test'), ('DICTIONARY_DEPARTMENT', 'DICTIONARY_COLUMNS_LIST', 'col1,name', 'webdks_test'), " +
            "('DICTIONARY_DEPARTMENT', 'DICTIONARY_FIELDS_LIST', 'link,name', 'webdks_test')");
        string dict = "{\"cellValue\":\"10031\",\"dictInfo\":\"EDITF.DICTIONARY_DEPARTMENT\",\"rn\":\"807\",\"colKey\":\"col1\"}";
        // Organisation 10031 is found, and the reply joins link, name and the target columns with
        // "^". An unknown value, 999, gives an empty value.
        Assert.Contains("\"10031^Филиал EDIT^@col1,name\"", Ajax(c, "GetDictionaryResult", dict));
        Assert.Contains("\"value\":\"\"", Ajax(c, "GetDictionaryResult", dict.Replace("10031", "999")));
    }

    [Fact]
    public void EditingCellsRowsAndTableOperations()
    {
        Seed();
        var c = User();
        c.Get("EditReport.aspx?rn=808&" + Open);
        // Sets col1 of row index 0 to "правка" in the cached editor.
        Assert.Contains("\"OK\"", Ajax(c, "SaveCell", "{\"value\":\"правка\",\"colKey\":\"col1\",\"lccValue\":\"0\",\"rn\":\"808\",\"idxTab\":1,\"updCellsMask\":\"100\"}"));
        // SavePageValues/DeletePageRecords принимают WebTab: скрипт страницы доходит до них через SavePageGrid (вкладка по номеру)
        Ajax(c, "SavePageGrid", "{\"idxTab\":1,\"cellsValues\":\"link_close_code?name|5?Новая\",\"deletedLinks\":\"1\",\"rn\":\"808\"}");
        // mult1000 and then round0 turn the seeded 10.25 and 1.5 into 10250.0 and 1500.0.
        Assert.Contains("\"OK\"", Ajax(c, "TableOperation", "{\"idxTab\":1,\"operation\":\"mult1000\",\"rn\":\"808\"}"));
        Assert.Contains("\"OK\"", Ajax(c, "TableOperation", "{\"idxTab\":1,\"operation\":\"round0\",\"rn\":\"808\"}"));
        // rn 899 was never opened, so the operation returns ERR.
        Assert.Contains("\"ERR\"", Ajax(c, "TableOperation", "{\"idxTab\":1,\"operation\":\"clear\",\"rn\":\"899\"}"));
        string page = Ajax(c, "GetPage", "{\"idxTab\":1,\"numberPage\":1,\"rn\":\"808\"}");
        Assert.Contains("\"col1\":\"правка\",\"col2\":10250.0,\"col3\":1500.0", page);
        Assert.Contains("\"name\":\"Новая\"", page);
        // The SavePageGrid call above removed "Строка 2" and added a row named "Новая".
        Assert.DoesNotContain("Строка 2", page);
        Assert.Contains("\"value\":0", Ajax(c, "SaveToSession", "{\"varName\":\"editvar\",\"varVal\":\"x\"}"));
    }

    [Fact]
    public void SaveRunsTheSaveProcedureThroughFormSave()
    {
        Seed();
        var c = User();
        c.Get("EditReport.aspx?rn=809&" + Open);
        // The first save marks row 1 for deletion and adds a row with an empty name, so the save
        // procedure refuses it and the stored rows stay as seeded.
        Ajax(c, "SaveCell", "{\"value\":\"правка\",\"colKey\":\"col1\",\"lccValue\":\"0\",\"rn\":\"809\",\"idxTab\":1,\"updCellsMask\":\"100\"}");
        Ajax(c, "SavePageGrid", "{\"idxTab\":1,\"cellsValues\":\"link_close_code?name|5?\",\"deletedLinks\":\"1\",\"rn\":\"809\"}");
        // allControlValues holds three "|"-separated groups of "^"-separated entries: control
        // names, their new values, and a third group left empty. allTreeValues keeps organisation
        // 10030 selected.
        string save = "{\"allControlValues\":\"edit_name^edit_note^edit_is_final^edit_kind^edit_doc_date^edit_hidden_code^|Отчет изм^второй^0^A^20240229^H2^|^^^^^^\"," +
            "\"allgridValues\":\"1^\",\"allGridDeletedLinks\":\"1^\",\"allTreeValues\":\"10030^Организация EDIT|\",\"rn\":\"809\"}";
        Assert.Contains("\"error\":null", Ajax(c, "SaveReport", save));
        // строка без наименования: процедура отказывает, FormSave показывает ее текст
        Assert.Contains("Таблица \"Таблица 1\": не заполнено наименование в строках новая.", c.Get("FormSave.aspx?rn=809"));
        Assert.Contains("\"ERR\"", Ajax(c, "SaveTable", "{\"mks\":0,\"fi\":0,\"rn\":\"809\"}"));
        Assert.Equal("1:Строка 1:текст 1:10.25;2:Строка 2:текст 2:2000.00;", Rows());
        // Giving the added row the name "Новая" lets the next save pass.
        Ajax(c, "SavePageGrid", "{\"idxTab\":1,\"cellsValues\":\"link_close_code?name|5?Новая\",\"deletedLinks\":\"\",\"rn\":\"809\"}");
        Ajax(c, "SaveReport", save);
        string ok = c.Get("FormSave.aspx?rn=809");
        Assert.Contains("Документ сохранен.", ok);
        Assert.Contains("<td>Таблица 1</td><td>2</td><td>Строка 2</td><td>удалена</td>", ok);
        // After the save, row 1 holds the edited col1 and row 2 is the new row with empty value
        // columns.
        Assert.Equal("1:Строка 1:правка:10.25;2:Новая::;", Rows());
        // после сохранения страница открывается заново: сохраненные значения
        Ajax(c, "EraseCacheEditReport", "{\"rn\":\"809\"}");
        string reload = c.Get("EditReport.aspx?rn=810&" + Open);
        Assert.Contains("value=\"Отчет изм\" name=\"edit_name\"", reload);
        Assert.Contains("<option selected=\"selected\" value=\"A\">Вид А</option>", reload);
        Assert.Contains("'name':'Новая'", DataPage(c, "810", "start=0&limit=50&sort=&dir="));
        // скелет таблицы (RO_CALC_SKELET) и сохранение без вопросов (SaveTable)
        Assert.Contains("\"name\":\"Строка 3\"", Ajax(c, "BuildSkelet", "{\"idxTab\":1,\"rn\":\"810\",\"cellsValues\":\"\",\"deletedLinks\":\"\"}"));
        // добавленная строка без отметки (checked пусто) и при следующем пересчете без отметки
        Assert.Contains("\"name\":\"Строка 3\",\"col1\":null,\"col2\":null,\"col3\":null,\"checked\":null", Ajax(c, "BuildSkelet", "{\"idxTab\":1,\"rn\":\"810\",\"cellsValues\":\"\",\"deletedLinks\":\"\"}"));
        save = save.Replace("809", "810");
        Ajax(c, "SaveReport", save);
        // SaveTable returns the saved form link, and row 3 is now stored.
        Assert.Contains("\"10020\"", Ajax(c, "SaveTable", "{\"mks\":0,\"fi\":0,\"rn\":\"810\"}"));
        Assert.Equal("1:Строка 1:правка:10.25;2:Новая::;3:Строка 3::;", Rows());
        // итоги: SaveReport('itogi') - FormSave с fi=1, затем EditTree.ComputeTotal по сохраненной форме
        Ajax(c, "SaveReport", save);
        Assert.Contains("id=\"linkForItog\" value=\"10020\"", c.Get("FormSave.aspx?rn=810&fi=1"));
        Assert.Contains("\"OK\"", c.Ajax(typeof(EditTree), "ComputeTotal", "{\"stLinks\":\"\",\"formLink\":\"10020\"}"));
        Assert.Equal("3", Db.Scalar("select count(*) from report_itog where link_saved_form = 10020"));
    }
}
