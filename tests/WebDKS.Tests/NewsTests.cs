/*
 * xUnit tests in the "site" collection drive the news page, the reporting calendar, the check
 * protocol page with its Excel export, the operative news page, the form hint and the success page
 * through a Client session. A static constructor seeds the page metadata once for the class. Lists
 * resets the news and report-due tables before each test that reads them, and Put writes a
 * binary-serialized value into the client's session directory. Each test sets up its own rows and
 * then checks rendered HTML, redirects or Ajax replies.
 */
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Web;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using WebDKS;
using Xunit;

// новости (FormNews), оперативная новость, протокол (Message) с выгрузкой в Excel, календарь, подсказка, success
[Collection("site")]
public class NewsTests
{
    /// <summary>
    /// Runs once before the class is first used. It deletes and then reinserts every metadata row,
    /// so reruns start from the same state. The final insert adds a VISIBLE row for each of the
    /// four field objects that has a TITLE row; all four do.
    /// </summary>
    static NewsTests()
    {
        Db.Exec(@"delete from s_objects where link between 81050 and 81089 or code in ('REPORT_NEWS_1', 'REPORT_MUST', 'REPORT_NEWS')
            delete from s_object_values where object in ('REPORT_NEWS_1', 'REPORT_MUST', 'REPORT_NEWS') or object like 'NEWS%'
            insert s_objects (link, code, name, link_class) values (81056, 'NEWS_CLASS_LIST', 'Списки NEWS', null)
            insert s_objects (link, code, name, link_class) values (81050, 'REPORT_NEWS_1', 'Новости', 81056)
            insert s_objects (link, code, name, link_class) values (81051, 'REPORT_MUST', 'Отчеты к сдаче', 81056)
            insert s_objects (link, code, name, link_class) values (81053, 'NEWS_TB_NEWS', 'Панель новостей', 81056)
            insert s_objects (link, code, name, link_up) values (81054, 'NEWS_BT_CAL', 'Календарь', 81053)
            insert s_objects (link, code, name, link_up) values (81060, 'NEWS_NF_TITLE', null, 81050)
            insert s_objects (link, code, name, link_up) values (81061, 'NEWS_NF_FILE', null, 81050)
            insert s_objects (link, code, name, link_up) values (81070, 'NEWS_RF_LINK', null, 81051)
            insert s_objects (link, code, name, link_up) values (81071, 'NEWS_RF_ORG', null, 81051)
            insert s_object_values (object, field, value) values ('REPORT_NEWS_1', 'SELECT_RECORDS_METHOD_SQL', 'exec web_news_list')
            insert s_object_values (object, field, value) values ('REPORT_MUST', 'SELECT_RECORDS_METHOD_SQL', 'exec web_report_must')
            insert s_object_values (object, field, value) select o, f, '' from (select 'REPORT_NEWS_1' o union all select 'REPORT_MUST') x, (select 'CLOSE_CODE' f union all select 'LINKED_OBJECT_CODE') y
            insert s_object_values (object, field, value) values ('REPORT_NEWS', 'WEB_TOOLBAR', 'NEWS_TB_NEWS')
            insert s_object_values (object, field, value) values ('NEWS_BT_CAL', 'ICON', 'calendar.gif')
            insert s_object_values (object, field, value) values ('NEWS_BT_CAL', 'WEB_SCRIPT', 'window.open(''Calendar.aspx''); return false;')
            insert s_object_values (object, field, value) values ('NEWS_BT_CAL', 'VISIBLE', '1')
            insert s_object_values (object, field, value) values ('NEWS_NF_TITLE', 'FIELD_DATA', 'title')
            insert s_object_values (object, field, value) values ('NEWS_NF_TITLE', 'TITLE', 'Заголовок')
            insert s_object_values (object, field, value) values ('NEWS_NF_FILE', 'FIELD_DATA', 'add_file')
            insert s_object_values (object, field, value) values ('NEWS_NF_FILE', 'TITLE', 'Файлы')
            insert s_object_values (object, field, value) values ('NEWS_RF_LINK', 'FIELD_DATA', 'hyperlink')
            insert s_object_values (object, field, value) values ('NEWS_RF_LINK', 'TITLE', 'Отчет')
            insert s_object_values (object, field, value) values ('NEWS_RF_ORG', 'FIELD_DATA', 'nm')
            insert s_object_values (object, field, value) values ('NEWS_RF_ORG', 'TITLE', 'Организация')
            insert s_object_values (object, field, value) select object, 'VISIBLE', '1' from s_object_values where object in ('NEWS_NF_TITLE', 'NEWS_NF_FILE', 'NEWS_RF_LINK', 'NEWS_RF_ORG') and field = 'TITLE'");
    }

    /// <summary>
    /// Always empties both tables. It then adds one news row when news is true and two report rows
    /// when reports is true, so Lists(false, false) leaves both empty.
    /// </summary>
    static void Lists(bool news, bool reports)
    {
        // The second report's organisation name contains "&" so that later checks can see how it
        // is encoded in links.
        Db.Exec("delete from web_news delete from report_must" + (news
            ? " insert web_news values (81001, '20261201', 'Сдача годового отчета', 'До 20 января', 'instr.doc, form1.xls')" : "") + (reports
            ? " insert report_must values (81011, 'report_forms_tables', 81012, '0503127', 'Исполнение бюджета', 'Финуправление', 'Бюджет района', 'Сбор', 'Месяц', '20261225', 1)"
            + " insert report_must values (81013, 'form14_edit', 81014, 'F14', 'Форма 14', 'Школа & сад', 'Бюджет района', 'Сбор', 'Год', '20270120', 0)" : ""));
    }

    /// <summary>
    /// Walks the news page, then the reports page, saves column widths, and then checks the
    /// redirects when both lists are empty.
    /// </summary>
    [Fact]
    public void NewsThenReportsWithLinksWidthsSavedAndEmptyListsPassOn()
    {
        Lists(true, true);
        Client c = NavigatorTests.Open();
        string page = c.Get("FormNews.aspx");
        Assert.Contains("<span id=\"title\">Новости</span>", page);
        Assert.Contains("id=\"NEWS_BT_CAL\" onclick=\"window.open(&#39;Calendar.aspx&#39;); return false;\"", page);
        Assert.Contains("<td id=\"uwg_rc_0_2\">Сдача годового отчета</td>", page);
        // The news row stores "instr.doc, form1.xls"; the page must build a link under new_rep for
        // form1.xls on the test site's port.
        Assert.Contains("window.open('http://127.0.0.1:" + Site.Port + "/new_rep/form1.xls')", page);
        // Posting btNext from page 0 must redirect to page 1, the reports list.
        c.Post("FormNews.aspx", "__VIEWSTATE=&page=0&btNext=1");
        Assert.EndsWith("/FormNews.aspx?page=1", c.Location);
        page = c.Get("FormNews.aspx?page=1");
        Assert.Contains("<a href=\"javascript:OpenNewWindow(&#39;DocTypeChooser.aspx?link=report_forms_tables&amp;LinkSF=81011&amp;code=81012&amp;fc=0503127", page);
        Assert.Contains("javascript:OpenNewWindow(&#39;EditTree.aspx?link=form14_edit&amp;LinkSF=81013&amp;code=81014", page);
        // Settings use the "field#width;" form. Here "nm#250;" sets the Организация column, whose
        // FIELD_DATA is nm, to 250 px, which the next GET shows.
        Assert.Contains("{\"value\":null,\"error\":null}", c.Ajax(typeof(FormNews), "SaveGridSettings", "{\"settsNews\":\"title#300;\",\"settsReports\":\"nm#250;\"}"));
        Assert.Contains("<th style=\"width:250px;\">Организация</th>", c.Get("FormNews.aspx?page=1"));

        // With both lists empty, page 0 redirects on to page 1, and page 1 redirects on to
        // Navigator.aspx.
        Lists(false, false);
        c.Get("FormNews.aspx");
        Assert.EndsWith("/FormNews.aspx?page=1", c.Location);
        c.Get("FormNews.aspx?page=1");
        Assert.EndsWith("/Navigator.aspx", c.Location);
    }

    [Fact]
    public void CalendarGivesReportingTasksWithLinks()
    {
        Lists(false, true);
        Client c = NavigatorTests.Open();
        c.Get("Calendar.aspx");
        // Asks for December 2026. The 0503127 row dated 20261225 must come back with an ISO date.
        string tasks = c.Ajax(typeof(Calendar), "GetTasks", "{\"year\":2026,\"month\":12}");
        Assert.Contains("\"Date\":\"2026-12-25T00:00:00\",\"FormCode\":\"0503127\"", tasks);
        // The expected nm is built with HttpUtility.UrlEncode, so "Школа & сад" appears with "&"
        // as %26 and spaces as "+". The other parts of the link come from the report_must row.
        Assert.Contains("\"HyperLink\":\"javascript:OpenNewWindow('EditTree.aspx?link=form14_edit&LinkSF=81013&code=81014&fc=F14&rn=1000001&ac=255&nm=" + HttpUtility.UrlEncode("Школа & сад") + "');\"", tasks);
    }

    /// <summary>
    /// Creates or overwrites a file named by key in the client's SessionDir and serializes value
    /// into it with BinaryFormatter.
    /// </summary>
    static void Put(Client c, string key, object value)
    {
        using (var f = File.Create(Path.Combine(c.SessionDir, key)))
            new BinaryFormatter().Serialize(f, value);
    }

    [Fact]
    public void MessageShowsProtocolOfSavedLinksAndExportsExcel()
    {
        // There are three protocol rows, but only 81001 and 81002 are listed under Links_81001, so
        // 81003 must not appear.
        Db.Exec(@"delete from ks_protocol where doc_link between 81000 and 81099
            insert ks_protocol values (81001, 'Баланс NEWS', 'Контроль пройден') insert ks_protocol values (81002, 'Смета NEWS', '<B>Ошибка: 010 <> 020')
            insert ks_protocol values (81003, 'Чужой NEWS', 'не выбран')");
        Client c = NavigatorTests.Open();
        // The list keeps a space and a trailing comma, and the page must still pick out both
        // links. Links_81002 is left empty for the second request.
        Put(c, "Links_81001", "81001, 81002,");
        Put(c, "Links_81002", "");
        string page = c.Get("Message.aspx?tipdoc=reporttable&random=81001&bt=&callerrn=1");
        // Grid row 1 is the second protocol row; its <B> tag must not reach the cell text.
        Assert.Contains("<td id=\"uwg_rc_1_1\">Смета NEWS</td><td id=\"uwg_rc_1_2\">Ошибка: 010 <> 020</td>", page);
        Assert.DoesNotContain("Чужой NEWS", page);
        Assert.Contains("onclick=\"OpenExcelFormat(); return false;\"", page);
        // The export URL is read from the hidden urlProtocol field and fetched with a separate
        // WebClient.
        string url = System.Text.RegularExpressions.Regex.Match(page, "id=\"urlProtocol\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        ISheet sheet = new HSSFWorkbook(new MemoryStream(new WebClient().DownloadData(url))).GetSheetAt(0);
        // Row 3 column 0 holds the header "Ссылка" and row 5 column 1 holds the second document.
        // An empty row 6 means the export has exactly two data rows.
        Assert.Equal("Ссылка|Смета NEWS", sheet.GetRow(3).GetCell(0) + "|" + sheet.GetRow(5).GetCell(1));
        Assert.Null(sheet.GetRow(6));

        page = c.Get("Message.aspx?tipdoc=reporttable&random=81002&bt=&callerrn=1");
        // With an empty link list the grid's hidden state is "0-0".
        Assert.Contains("<input type=\"hidden\" name=\"uwg\" value=\"0-0\" />", page);
    }

    [Fact]
    public void OperNewsHintAndSuccessPages()
    {
        Client c = NavigatorTests.Open();
        // Posts an operative news item; the author is shown inside h1 while the text must come
        // back HTML-encoded.
        string page = c.Post("OperNews.aspx", "__VIEWSTATE=&rn=1&auth=" + WebUtility.UrlEncode("Минфин") + "&date=10.12.2026&text=" + WebUtility.UrlEncode("<b>Остановка</b> в 18:00"));
        Assert.Contains("<span id=\"lbAuthor\"><h1>Минфин</h1></span>", page);
        Assert.Contains("&lt;b&gt;Остановка&lt;/b&gt; в 18:00", page);

        // Saved form 81090 maps to form 81091, and that form has a hint and no rows in the
        // per-user hint table.
        Db.Exec(@"delete from report_saved_forms where link_saved_form = 81090 delete from ro_web_hints where link_form = 81091
            delete from ro_web_hint_users where link_form = 81091 insert report_saved_forms (link_saved_form, link_form) values (81090, 81091)
            insert ro_web_hints values (81091, '<html><body>Строки 010-020 в рублях</body></html>')");
        Assert.Contains("\"81090\"", c.Ajax(typeof(EditTree), "GetHint", "{\"linkSf\":\"81090\",\"show\":0}"));
        // With show=1 the page frames the saved .mht file and shows the checkbox disabled.
        page = c.Get("hint.aspx?lsf=81090&show=1");
        Assert.Contains("src=\"TEMP/HINTS/81090.mht\"", page);
        Assert.Contains("<input id=\"cbxShow\" type=\"checkbox\" name=\"cbxShow\" disabled=\"disabled\" />", page);
        Assert.Contains("Строки 010-020 в рублях", c.Get("TEMP/HINTS/81090.mht"));
        // Once CloseHint is sent with showChecked true, GetHint for the same saved form must
        // answer EMPTY.
        Assert.Contains("\"OK\"", c.Ajax(typeof(EditTree), "CloseHint", "{\"linkSF\":\"81090\",\"showChecked\":true}"));
        Assert.Contains("\"EMPTY\"", c.Ajax(typeof(EditTree), "GetHint", "{\"linkSf\":\"81090\",\"show\":0}"));

        // The success page only offers a close button that calls window.close.
        Assert.Contains("onclick=\"window.close();return false;\"", c.Get("success.aspx"));
    }
}
