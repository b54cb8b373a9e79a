using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using WebDKS;
using Xunit;

// список документов (ProcessDocumentList с DocumentList, Toolbar, UWGwrapper) на сохраненных формах теста
[Collection("site")]
public class DocumentListTests : IDisposable
{
    /// <summary>
    /// Covers every link from 8100 to 8199, objects named LIST%, and listuser's rows. It runs
    /// before seeding and in Dispose.
    /// </summary>
    const string Clean = @"delete from s_object_values where object like 'LIST%' delete from s_objects where link between 8100 and 8199
            delete from s_navigator where link between 8100 and 8199 delete from report_saved_forms where link_saved_form between 8100 and 8199
            delete from report_forms where link_form between 8100 and 8199 delete from report_tables where link_table between 8100 and 8199
            delete from dictionary_department where link between 8100 and 8199 delete from report_itog where link_saved_form between 8100 and 8199
            delete from ro_ks_types where link between 8100 and 8199 delete from report_print_options where link_form between 8100 and 8199
            delete from db_users where login = 'listuser' delete from user_view_period where login = 'listuser'";

    public void Dispose()
    {
        Db.Exec(Clean);
        // Filter and layout files are named login + object code + navigator link.
        foreach (string f in new[] { Path.Combine(Temp, "FILTERS", "LISTFILTER", User + "LIST_LIST8100"), Path.Combine(Temp, "LAYOUTS", "LISTREPORT", User + "LIST_LIST8100") })
            File.Delete(f);
    }

    public const string User = "listuser", Password = "Пароль-89";
    /// <summary>
    /// rn names the list's slot in the session. Ajax calls must pass the same rn as the page load
    /// that built the list.
    /// </summary>
    const string Page = "ProcessDocumentList.aspx?link=8100&rn=81";
    static readonly string Temp = Path.Combine(Site.Dir, "TEMP");

    // Организации, формы, сохраненные формы; объект списка LIST_LIST (навигатор 8100) с колонками и тулбаром LIST_TB
    static Client Open()
    {
        Db.AddLogin(User, Password);
        // Departments nest 8101 > 8102 > 8103. Saved forms 8111 (org 8101, isro 2), 8112 (org
        // 8102, isro 4) and 8113 (org 8102, isro 0). db_users ties listuser to 8101. Tables 8141
        // and 8142 have val_type 1 and 8143 has 2. Buttons have VISIBLE 1 and 3 against 2 for the
        // hidden one. ISRO's DICTIONARY maps each value to an image as "image#value@…".
        Db.Exec(Clean + @"
            insert user_view_period values ('listuser', 2026, 0, 1) insert db_users values ('listuser', 89, 8101)
            insert dictionary_department values (8101, null, 'Минфин LIST'), (8102, 8101, 'Район LIST'), (8103, 8102, 'Поселение LIST')
            insert report_forms (link_form, code, name) values (8101, 'LIST_F1', 'Баланс LIST'), (8102, 'LIST_F2', 'Смета LIST')
            insert report_tables (link_table, link_form, name, val_type) values (8141, 8101, 'Раздел 1', 1), (8142, 8101, 'Раздел 2', 1), (8143, 8101, 'Справка', 2)
            insert report_saved_forms (link_saved_form, link_form, link_organization, isro) values (8111, 8101, 8101, 2), (8112, 8102, 8102, 4), (8113, 8101, 8102, 0)
            insert ro_ks_types values (8151, 8101, 'Внутриформенные', 1), (8152, 8101, 'Межформенные', 0)
            insert report_print_options (link_form, code, name, value) values (8101, 'ORIENT', 'Ориентация', '1'), (8101, 'ZERO', 'Печатать нули', '0')
            insert s_objects (link, code, link_class, name, link_up) values (8190, 'LIST_CLASS_LIST', null, 'Списки LIST', null),
                (8100, 'LIST_LIST', 8190, 'Отчеты LIST', null), (8101, 'LIST_ORGLIST', 8190, 'Отчеты организации LIST', null),
                (8121, 'LIST_LIST.NAME', null, '', 8100), (8122, 'LIST_LIST.ORG', null, '', 8100), (8123, 'LIST_LIST.ISRO', null, '', 8100),
                (8124, 'LIST_ORGLIST.NAME', null, '', 8101), (8130, 'LIST_TB', null, 'Тулбар LIST', null),
                (8131, 'LIST_BT_DEL', null, '', 8130), (8132, 'LIST_BT_CHECK', null, '', 8130), (8133, 'LIST_BT_HIDDEN', null, '', 8130)
            insert s_navigator values (8100, null, 8100, 'Отчеты LIST')
            insert s_object_values (object, field, value) values
                ('LIST_LIST', 'SELECT_RECORDS_METHOD_SQL', 'select * from web_saved_forms order by link'), ('LIST_LIST', 'CLOSE_CODE', 'link'), ('LIST_LIST', 'WEB_TOOLBAR', 'LIST_TB'),
                ('LIST_ORGLIST', 'SELECT_RECORDS_METHOD_SQL', 'exec RO_WEB_SAVED_FORMS'), ('LIST_ORGLIST', 'CLOSE_CODE', 'link'),
                ('LIST_LIST.NAME', 'FIELD_DATA', 'name'), ('LIST_LIST.NAME', 'TITLE', 'Форма'), ('LIST_LIST.NAME', 'VISIBLE', '1'), ('LIST_LIST.NAME', 'WIDTH', '200'),
                ('LIST_LIST.ORG', 'FIELD_DATA', 'org'), ('LIST_LIST.ORG', 'TITLE', 'Организация'), ('LIST_LIST.ORG', 'VISIBLE', '1'),
                ('LIST_LIST.ISRO', 'FIELD_DATA', 'isro'), ('LIST_LIST.ISRO', 'TITLE', 'Статус'), ('LIST_LIST.ISRO', 'VISIBLE', '1'),
                ('LIST_LIST.ISRO', 'ASPTYPE', 'CustomImage'), ('LIST_LIST.ISRO', 'DICTIONARY', 'ks_images/ro2.gif#2@ks_images/ro4.gif#4'),
                ('LIST_ORGLIST.NAME', 'FIELD_DATA', 'name'), ('LIST_ORGLIST.NAME', 'TITLE', 'Форма'), ('LIST_ORGLIST.NAME', 'VISIBLE', '1'),
                ('LIST_BT_DEL', 'ICON', 'delete.gif'), ('LIST_BT_DEL', 'TOOLTIPTEXT', 'Удалить'), ('LIST_BT_DEL', 'WEB_SCRIPT', 'DocList_Delete();return false;'), ('LIST_BT_DEL', 'VISIBLE', '1'),
                ('LIST_BT_CHECK', 'ICON', 'check.gif'), ('LIST_BT_CHECK', 'TOOLTIPTEXT', 'Проверить'), ('LIST_BT_CHECK', 'WEB_SCRIPT', 'DocList_RunButton(''LIST_BT_CHECK'');return false;'),
                ('LIST_BT_CHECK', 'WEB_EXEC_SQL', 'RO_WEB_CHECK_KS'), ('LIST_BT_CHECK', 'VISIBLE', '3'),
                ('LIST_BT_HIDDEN', 'ICON', 'hidden.gif'), ('LIST_BT_HIDDEN', 'VISIBLE', '2')");
        var c = new Client();
        c.SignIn(Db.User(User, Password));
        return c;
    }

    static string Ajax(Client c, string method, string json)
    {
        return c.Ajax(typeof(ProcessDocumentList), method, json);
    }

    [Fact]
    public void ListShowsRowsWithCaptionsImagesGreyedRowsAndToolbar()
    {
        string page = Open().Get(Page);
        Assert.Contains("<th style=\"width:200px;\">Форма</th><th>Организация</th><th>Статус</th>", page);
        // CLOSE_CODE link has no column object, so it gets no header.
        Assert.DoesNotContain("<th>link", page);
        // 8111 belongs to 8101, the department of listuser, and comes with rights 3, not greyed.
        // The rows of 8102 come greyed with rights 1.
        Assert.Matches("uwg_r_0\" data-link=\"8111\" data-accessrights=\"3\" style=\"font-family.*\\n.*Баланс LIST.*Минфин LIST.*background-image:url\\(ks_images/ro2.gif\\)", page);
        Assert.Matches("uwg_r_1\" data-link=\"8112\" data-accessrights=\"1\" style=\"color:Gray;font-style:italic;.*\\n.*Смета LIST.*Район LIST.*ro4.gif", page);
        Assert.Contains("data-link=\"8113\"", page);
        Assert.Contains("id=\"LIST_BT_DEL\" title=\"Удалить\" onclick=\"DocList_Delete();return false;\" src=\"ks_images\\delete.gif\"", page);
        Assert.Contains("id=\"LIST_BT_CHECK\"", page);
        // A button with VISIBLE 2 is not rendered.
        Assert.DoesNotContain("LIST_BT_HIDDEN", page);
        Assert.Contains("id=\"hihDocCode\" value=\"LIST_LIST\"", page);
        Assert.Contains("<span id=\"pagesInfo\">1 из 1</span>", page);
    }

    [Fact]
    public void PagesAreCountedAndGoPageLoadsTheNextOne()
    {
        Client c = Open();
        // The first field is this list's page size: 2 rows. Three forms make two pages, 8111 and
        // 8112 on the first, 8113 on the second.
        File.WriteAllText(Path.Combine(Temp, "UserSettings_" + User + ".nst"), "2|50|50");
        try
        {
            string first = c.Get(Page);
            Assert.Contains("id=\"countPages\" value=\"2\"", first);
            Assert.Contains("<span id=\"pagesInfo\">1 из 2</span>", first);
            Assert.Contains("data-link=\"8112\"", first);
            Assert.DoesNotContain("data-link=\"8113\"", first);
            // DocList_GoPage(1): грид запрашивает страницу 2, строки заново из списка в сессии
            string second = c.PostBack(Page, "uwg", "Page:2");
            Assert.Matches("data-link=\"8113\" data-accessrights=\"1\" style=\"color:Gray", second);
            Assert.DoesNotContain("data-link=\"8111\"", second);
        }
        finally
        {
            File.Delete(Path.Combine(Temp, "UserSettings_" + User + ".nst"));
        }
    }

    [Fact]
    public void SavedFilterIsAppliedAndCaptionedAndMayMatchNothing()
    {
        Client c = Open();
        c.Get(Page);
        // An empty value ("org#;") adds no condition.
        Assert.Contains("\"error\":null", Ajax(c, "SaveFilter", "{\"filterSettings\":\"name#Смета;org#;\",\"rn\":\"81\"}"));
        string page = c.Get(Page);
        Assert.Contains("<span id=\"cptFilter\">Применен фильтр</span>", page);
        Assert.Contains("data-link=\"8112\"", page);
        Assert.DoesNotContain("data-link=\"8111\"", page);
        // пустое значение в числовой колонке: null или 0
        Ajax(c, "SaveFilter", "{\"filterSettings\":\"isro#_empty_;\",\"rn\":\"81\"}");
        page = c.Get(Page);
        Assert.Contains("data-link=\"8113\"", page);
        Assert.DoesNotContain("data-link=\"8112\"", page);
        Ajax(c, "SaveFilter", "{\"filterSettings\":\"name#Нет такой;\",\"rn\":\"81\"}");
        page = c.Get(Page);
        Assert.DoesNotContain("data-link=", page);
        // An empty list still reports one page.
        Assert.Contains("<span id=\"pagesInfo\">1 из 1</span>", page);
        Assert.Contains("\"Ошибка при сохранении фильтра списка", Ajax(c, "SaveFilter", "{\"filterSettings\":\"\",\"rn\":\"no\"}"));
    }

    [Fact]
    public void NodeLinkedListShowsTheNodesFormsOrNone()
    {
        Client c = Open();
        // RO_WEB_SAVED_FORMS takes the node: 8102 owns 8112 and 8113, and 8103 owns none, yet
        // still gets its header.
        string page = c.Get("ProcessDocumentList.aspx?link=LIST_ORGLIST&nodeLink=8102&rn=82");
        Assert.Contains("id=\"hihNodeTag\" value=\"8102\"", page);
        Assert.Contains("data-link=\"8112\"", page);
        Assert.Contains("data-link=\"8113\"", page);
        Assert.DoesNotContain("data-link=\"8111\"", page);
        page = c.Get("ProcessDocumentList.aspx?link=LIST_ORGLIST&nodeLink=8103&rn=83");
        Assert.Contains("<th>Форма</th>", page);
        Assert.DoesNotContain("data-link=", page);
    }

    [Fact]
    public void DeleteAndRefreshChangeTheListInSession()
    {
        Client c = Open();
        c.Get(Page);
        Assert.Contains("{\"value\":\"OK\"", Ajax(c, "DeleteRecords", "{\"links\":\"8111,8113\",\"rn\":\"81\"}"));
        // Deleted forms are only marked with del = 1, so the rows remain and their flags sum to 2.
        Assert.Equal("2", Db.Scalar("select sum(del) from report_saved_forms where link_saved_form in (8111, 8113)"));
        Assert.Equal("0", Db.Scalar("select del from report_saved_forms where link_saved_form = 8112"));
        Assert.Contains("Не определены линки", Ajax(c, "DeleteRecords", "{\"links\":\"\",\"rn\":\"81\"}"));
        Db.Exec("insert report_saved_forms (link_saved_form, link_form, link_organization) values (8114, 8102, 8101)");
        // Refresh reloads the session list, so 8114, inserted after the page load, shows on the
        // next postback.
        Assert.Equal("{\"value\":\"\",\"error\":null}", Ajax(c, "RefreshDocumentList", "{\"rn\":\"81\"}"));
        string page = c.PostBack(Page, "uwg", "Page:1");
        Assert.Contains("data-link=\"8114\"", page);
        Assert.Contains("data-link=\"8112\"", page);
        Assert.DoesNotContain("data-link=\"8111\"", page);
        // No list was built in the session for rn 99.
        Assert.Contains("Не извлечен из сессии documentList", Ajax(c, "RefreshDocumentList", "{\"rn\":\"99\"}"));
    }

    [Fact]
    public void LinksGridSettingsAndValuesAreKeptForOtherPages()
    {
        Client c = Open();
        c.Get(Page);
        string res = Ajax(c, "SaveLinksInSession", "{\"stLinks\":\"8111,8112,\"}");
        // The response starts with {"value":" (10 characters), and the key runs up to the next
        // quote.
        string key = res.Substring(10, res.IndexOf('"', 10) - 10);
        using (var f = File.OpenRead(Path.Combine(c.SessionDir, "Links_" + key)))
            Assert.Equal("8111,8112", new BinaryFormatter().Deserialize(f));
        Assert.Equal("{\"value\":0,\"error\":null}", Ajax(c, "SaveToSession", "{\"varName\":\"printOptions\",\"varVal\":\"ORIENT^2\"}"));
        // Layout is "column#width;": width 0 hides org, and name gets 150 px.
        Ajax(c, "SaveGridSettings", "{\"layColumns\":\"org#0;name#150;\",\"rn\":\"81\"}");
        Assert.Equal("org#0;name#150;", File.ReadAllText(Path.Combine(Temp, "LAYOUTS", "LISTREPORT", User + "LIST_LIST8100")));
        string page = c.Get(Page);
        Assert.Contains("<th style=\"width:150px;\">Форма</th><th>Статус</th>", page);
    }

    [Fact]
    public void TotalsAreCalculatedForTheFormAndTheMaskedTables()
    {
        Client c = Open();
        c.Get(Page);
        Assert.Equal("{\"value\":null,\"error\":null}", Ajax(c, "ComputeTotal", "{\"link\":\"8111\"}"));
        // Three null-mask totals, one per table of form 8101 (8141, 8142, 8143).
        Assert.Equal("3", Db.Scalar("select count(*) from report_itog where link_saved_form = 8111 and mask is null"));
        // 8199 is no saved form, so the procedure returns a negative code and the message names
        // it.
        Assert.Contains("RI_REPORT_FORMULA_CALCULATE_ITOG < 0", Ajax(c, "ComputeTotal", "{\"link\":\"8199\"}"));
        // Only tables with val_type 1 are listed, as "link_name".
        Assert.Equal("{\"value\":[\"8141_Раздел 1\",\"8142_Раздел 2\"],\"error\":null}", Ajax(c, "GetTablesList", "{\"linkSavedForm\":8111}"));
        // Masks pair with tables by position. The empty mask for 8142 writes no masked row, so
        // only "8141 1%" remains.
        Assert.Contains("\"error\":null", Ajax(c, "ComputeTotalMask", "{\"linkSavedForm\":8111,\"tableLinks\":[8141,8142],\"masks\":[\"1%\",\"\"]}"));
        Assert.Equal("8141 1%", Db.Scalar("select cast(link_table as varchar) + ' ' + mask from report_itog where link_saved_form = 8111 and mask is not null"));
    }

    [Fact]
    public void KsTypesAndPrintOptionsOfTheForm()
    {
        Client c = Open();
        // For each check type of form 8101: "flag|name|link@". A saved form that does not exist
        // gives an empty string.
        Assert.Equal("{\"value\":\"1|Внутриформенные|8151@0|Межформенные|8152@\",\"error\":null}", Ajax(c, "GetKsTypes", "{\"formLink\":\"8111\"}"));
        string res = Ajax(c, "GetPrintOptions", "{\"link\":\"8111\"}");
        Assert.Contains("{\"code\":\"ORIENT\",\"name\":\"Ориентация\",\"value\":\"1\"},{\"code\":\"ZERO\"", res);
        Assert.Contains("\"name\":\"Баланс LIST\"", res);
        Assert.Equal("{\"value\":\"\",\"error\":null}", Ajax(c, "GetKsTypes", "{\"formLink\":\"8199\"}"));
    }
}
