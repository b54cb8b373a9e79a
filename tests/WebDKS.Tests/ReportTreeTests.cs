using System;
using System.IO;
using WebDKS;
using Xunit;

// дерево отчета (EditTree с DocumentTree): организации сохраненной формы теста, тулбар TREE_TB
[Collection("site")]
public class ReportTreeTests : IDisposable
{
    /// <summary>
    /// RN_WEB_KONS values are deleted only where they hold the value this class inserts.
    /// </summary>
    const string Clean = @"delete from s_object_values where object like 'TREE%' delete from s_objects where link between 9100 and 9199
            delete from report_saved_forms where link_saved_form between 9100 and 9199 delete from report_forms where link_form between 9100 and 9199
            delete from report_tables where link_table between 9100 and 9199 delete from dictionary_department where link between 9100 and 9199
            delete from report_itog where link_saved_form between 9100 and 9199 delete from ro_ks_types where link between 9100 and 9199
            delete from ro_web_hints where link_form between 9100 and 9199 delete from ro_web_hint_users where link_form between 9100 and 9199
            delete from user_view_period where login = 'listuser'
            delete from s_object_values where object = 'RN_WEB_KONS' and value = 'exec RO_WEB_ORG_TREE'";

    /// <summary>
    /// xUnit makes a new instance per test, so this runs after every test. Open runs Clean first as
    /// well, so a run that stopped midway leaves nothing behind.
    /// </summary>
    public void Dispose()
    {
        Db.Exec(Clean);
    }

    const string Page = "EditTree.aspx?link=TREE_ORGTREE&LinkSF=9111&rn=91&code=TREE_ORGTREE&fc=data_str";

    // RN_WEB_KONS - общий код: строка объекта и его свойства добавляются, только если их еще нет
    static Client Open()
    {
        // The login must exist before signing in.
        Db.AddLogin(DocumentListTests.User, DocumentListTests.Password);
        // Organizations form the chain 9101, then 9102, then 9103. Saved form 9111 belongs to 9101
        // and has totals for both tables. Buttons 9131 and 9132 belong to toolbar 9130 through
        // link_up. Doubled quotes are SQL escapes that yield Tree_ServiceModule('RO_CLEAR_ITOG').
        Db.Exec(Clean + @"
            insert user_view_period values ('listuser', 2026, 0, 1)
            insert dictionary_department values (9101, null, 'Минфин TREE'), (9102, 9101, 'Район TREE'), (9103, 9102, 'Поселение TREE')
            insert report_forms (link_form, code, name) values (9101, 'TREE_F1', 'Баланс TREE')
            insert report_tables (link_table, link_form, name, val_type) values (9141, 9101, 'Раздел 1', 1), (9142, 9101, 'Раздел 2', 1)
            insert report_saved_forms (link_saved_form, link_form, link_organization) values (9111, 9101, 9101), (9112, 9101, 9103)
            insert report_itog values (9111, 9141, null, getdate()), (9111, 9142, null, getdate())
            insert ro_ks_types values (9151, 9101, 'Внутриформенные TREE', 1)
            insert ro_web_hints values (9101, '<b>Подсказка TREE</b>')
            insert s_objects (link, code, link_class, name, link_up) values (9190, 'TREE_CLASS_TREE', null, 'Деревья TREE', null),
                (9100, 'TREE_ORGTREE', 9190, 'Организации отчета TREE', null), (9101, 'TREE_TABLES', 9190, 'Таблицы отчета TREE', null), (9130, 'TREE_TB', null, 'Тулбар TREE', null),
                (9131, 'TREE_BT_CLEAR', null, '', 9130), (9132, 'TREE_BT_TOTAL', null, '', 9130)
            insert s_objects (link, code, link_class, name) select 9120, 'RN_WEB_KONS', 9190, 'Консолидация' where not exists (select 1 from s_objects where code = 'RN_WEB_KONS')
            insert s_object_values (object, field, value) select 'RN_WEB_KONS', 'SELECT_RECORDS_METHOD_SQL', 'exec RO_WEB_ORG_TREE'
                where not exists (select 1 from s_object_values where object = 'RN_WEB_KONS' and field = 'SELECT_RECORDS_METHOD_SQL')
            insert s_object_values (object, field, value) select 'RN_WEB_KONS', 'CLOSE_CODE', 'link'
                where not exists (select 1 from s_object_values where object = 'RN_WEB_KONS' and field = 'CLOSE_CODE')
            insert s_object_values (object, field, value) values
                ('TREE_TABLES', 'SELECT_RECORDS_METHOD_SQL', 'exec RO_WEB_FORM_TABLES'), ('TREE_TABLES', 'CLOSE_CODE', 'link'),
                ('TREE_ORGTREE', 'SELECT_RECORDS_METHOD_SQL', 'exec RO_WEB_ORG_TREE'), ('TREE_ORGTREE', 'CLOSE_CODE', 'link'), ('TREE_ORGTREE', 'WEB_TOOLBAR', 'TREE_TB'),
                ('TREE_BT_CLEAR', 'ICON', 'clear.gif'), ('TREE_BT_CLEAR', 'TOOLTIPTEXT', 'Очистить итоги'), ('TREE_BT_CLEAR', 'VISIBLE', '1'),
                ('TREE_BT_CLEAR', 'WEB_SCRIPT', 'Tree_ServiceModule(''RO_CLEAR_ITOG'');return false;'),
                ('TREE_BT_TOTAL', 'ICON', 'itogi16.png'), ('TREE_BT_TOTAL', 'TOOLTIPTEXT', 'Итоги'), ('TREE_BT_TOTAL', 'WEB_SCRIPT', 'Tree_ComputeTotal();return false;'), ('TREE_BT_TOTAL', 'VISIBLE', '1')");
        var c = new Client();
        c.SignIn(Db.User(DocumentListTests.User, DocumentListTests.Password));
        return c;
    }

    static string Ajax(Client c, string method, string json)
    {
        return c.Ajax(typeof(EditTree), method, json);
    }

    [Fact]
    public void SingleRootOpensItselfWithToolbarFromDatabase()
    {
        string page = Open().Get(Page);
        // Only the root is opened. Its child 9102 is shown closed, and 9103 is not loaded yet.
        Assert.Contains("<li id=\"uwTree_0\" data-path=\"9101\" data-tag=\"9101@1\"><a href=\"javascript:__doPostBack(&#39;uwTree&#39;,&#39;0&#39;)\">[-]</a> <span>Минфин TREE</span>"
            + "<ul><li id=\"uwTree_0_0\" data-path=\"9102\" data-tag=\"9102@1\"><a href=\"javascript:__doPostBack(&#39;uwTree&#39;,&#39;0_0&#39;)\">[+]</a> <span>Район TREE</span></li></ul>", page);
        Assert.DoesNotContain("Поселение TREE", page);
        Assert.Contains("id=\"TREE_BT_CLEAR\" title=\"Очистить итоги\" onclick=\"Tree_ServiceModule(&#39;RO_CLEAR_ITOG&#39;);return false;\" src=\"ks_images\\clear.gif\"", page);
        Assert.Contains("<span id=\"pageTitle\">Организации отчета TREE</span>", page);
        Assert.Contains("id=\"hiddenLinkSF\" value=\"9111\"", page);
        // No checkboxes appear in this tree.
        Assert.DoesNotContain("type=\"checkbox\"", page);
    }

    [Fact]
    public void NodesAreLoadedOnDemandAndChildlessOnesStayClosed()
    {
        Client c = Open();
        c.Get(Page);
        // The postback argument is the node's index path, "0_0" for 9102.
        string page = c.PostBack(Page, "uwTree", "0_0");
        // 9103 has no children, so it gets no expander.
        Assert.Contains("<li id=\"uwTree_0_0_0\" data-path=\"9103\" data-tag=\"9103@1\"><span>Поселение TREE</span></li>", page);
        page = c.PostBack(Page, "uwTree", "0_0_0");
        Assert.Contains("<li id=\"uwTree_0_0_0_0\"><span><i>Скрытый список. Нет прав для просмотра", page);
        // форма организации без подчиненных: один корень без раскрытия
        page = c.Get("EditTree.aspx?link=TREE_ORGTREE&LinkSF=9112&rn=92");
        // Saved form 9112 belongs to 9103, which becomes the only root.
        Assert.Contains("<li id=\"uwTree_0\" data-path=\"9103\" data-tag=\"9103@1\"><span>Поселение TREE</span></li></ul>", page);
        // таблицы формы: узлы без дочерних
        page = c.Get("EditTree.aspx?link=TREE_TABLES&LinkSF=9111&rn=94");
        Assert.Contains("<ul><li id=\"uwTree_0\" data-path=\"9141\" data-tag=\"9141@1\"><span>Раздел 1</span></li><li id=\"uwTree_1\" data-path=\"9142\"", page);
    }

    [Fact]
    public void ConsolidationWithOneNodeGoesOnToEditReport()
    {
        Client c = Open();
        c.Get("EditTree.aspx?link=RN_WEB_KONS&LinkSF=9111&rn=93");
        // With a single organization the page redirects at once, passing it in links.
        Assert.StartsWith("/EditReport.aspx?rn=93&code=RN_WEB_KONS&link=9111&links=9101&message=", c.Location);
    }

    [Fact]
    public void NoUserGoesToLoginPage()
    {
        var c = new Client();
        c.Get(Page);
        Assert.Equal("/login.aspx", c.Location);
    }

    [Fact]
    public void ServiceModuleChangesTheChosenTablesOnly()
    {
        Client c = Open();
        c.Get(Page);
        // strLinks ends with a comma. Only the total of table 9141 is removed, and 9142 stays.
        Assert.Equal("{\"value\":\"OK\",\"error\":null}", Ajax(c, "ExecuteServiceModules", "{\"nameStoredProcedure\":\"RO_CLEAR_ITOG\",\"strLinks\":\"9141,\",\"formLink\":9111}"));
        Assert.Equal("9142", Db.Scalar("select link_table from report_itog where link_saved_form = 9111"));
        // A name containing ';' is refused before anything runs.
        Assert.Contains("Недопустимое наименование", Ajax(c, "ExecuteServiceModules", "{\"nameStoredProcedure\":\"RO_CLEAR_ITOG;drop\",\"strLinks\":\"\",\"formLink\":9111}"));
        // An unknown name reaches the server, and its error text comes back.
        Assert.Contains("Could not find stored procedure", Ajax(c, "ExecuteServiceModules", "{\"nameStoredProcedure\":\"NO_SUCH_MODULE\",\"strLinks\":\"\",\"formLink\":9111}"));
    }

    [Fact]
    public void AjaxMethodsOfTheTree()
    {
        Client c = Open();
        c.Get(Page);
        // The two seeded totals grow to four.
        Assert.Equal("{\"value\":\"OK\",\"error\":null}", Ajax(c, "ComputeTotal", "{\"stLinks\":\"9141,\",\"formLink\":\"9111\"}"));
        Assert.Equal("4", Db.Scalar("select count(*) from report_itog where link_saved_form = 9111"));
        // Empty links on a saved form that was not seeded.
        Assert.Equal("{\"value\":\"ERR\",\"error\":null}", Ajax(c, "ComputeTotal", "{\"stLinks\":\"\",\"formLink\":\"9199\"}"));
        Assert.Equal("{\"value\":\"1|Внутриформенные TREE|9151@\",\"error\":null}", Ajax(c, "GetKsTypes", "{\"formLink\":\"9111\"}"));
        // Substring(10) skips {"value":" (10 characters). The key runs up to the next quote.
        string key = Ajax(c, "SaveLinksInSession", "{\"stLinks\":\"9101,9102,\"}").Substring(10).Split('"')[0];
        Assert.True(File.Exists(Path.Combine(c.SessionDir, "Links_" + key)));
        // подсказка: файл .mht; "больше не показывать" - запись пользователя, затем подсказки нет
        Assert.Equal("{\"value\":\"9111\",\"error\":null}", Ajax(c, "GetHint", "{\"linkSf\":\"9111\",\"show\":0}"));
        string hint = Path.Combine(Site.Dir, "TEMP", "HINTS", "9111.mht");
        Assert.Equal("<b>Подсказка TREE</b>", File.ReadAllText(hint));
        Assert.Equal("{\"value\":\"OK\",\"error\":null}", Ajax(c, "CloseHint", "{\"linkSF\":\"9111\",\"showChecked\":true}"));
        Assert.False(File.Exists(hint));
        // After CloseHint with showChecked, this user gets no hint.
        Assert.Equal("{\"value\":\"EMPTY\",\"error\":null}", Ajax(c, "GetHint", "{\"linkSf\":\"9111\",\"show\":0}"));
        Assert.Equal("{\"value\":\"OK\",\"error\":null}", Ajax(c, "Logout", "{}"));
        // Logout ended the session, so the page redirects to the login page.
        c.Get(Page);
        Assert.Equal("/login.aspx", c.Location);
    }
}
