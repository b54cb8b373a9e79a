using System;
using System.IO;
using System.Net;
using System.Text;
using WebDKS;
using Xunit;

// справочники - FormDictionary (список, фильтр, страницы, отметка), TreeDictionaryInput, DictionaryInput (ActXDict)
[Collection("site")]
public class DictionaryTests
{
    /// <summary>
    /// The login is part of the per-user file names in TEMP.
    /// </summary>
    public const string Login = "w1213", Password = "Пароль-12";

    public static Client SignIn()
    {
        Db.AddLogin(Login, Password);
        UserID uid = Db.User(Login, Password);
        uid.RealServerAddress = "http://127.0.0.1:" + Site.Port + "/";
        var c = new Client();
        c.SignIn(uid);
        return c;
    }

    static void Banks()
    {
        // Shown columns pair with headers by position (code with Код). Listed columns pair with
        // returned fields by position: link with BANK_LINK, name with BANK_NAME. That pairing
        // produces "bank_link,bank_name" on the page.
        Db.Exec("delete from dictionary_banks where link between 1201 and 1299 "
            + "insert into dictionary_banks values (1201, '01', 'Сбербанк', '044525225'), (1202, '02', 'ВТБ', '044525187'), (1203, '03', 'Газпромбанк', '044525823') "
            + "delete from s_object_values where object = 'DICTIONARY_BANKS' "
            + "insert into s_object_values (object, field, value) values ('DICTIONARY_BANKS', 'TITLE', 'Банки'), ('DICTIONARY_BANKS', 'DICTIONARY_COLUMNS_SHOW', 'code,name'), "
            + "('DICTIONARY_BANKS', 'DICTIONARY_HEADERS_SHOW', 'Код,Наименование'), ('DICTIONARY_BANKS', 'DICTIONARY_COLUMNS_LIST', 'link,name'), "
            + "('DICTIONARY_BANKS', 'DICTIONARY_FIELDS_LIST', 'BANK_LINK,BANK_NAME')");
        // Deletes this login's filter, settings and zip, so filter and paging state cannot carry
        // over from another test.
        foreach (string f in new[] { "DICTIONARY/FILTER/DICTIONARY_BANKS_" + Login, "UserSettings_" + Login + ".nst", Login + "_DICTIONARY_BANKS.zip" })
            File.Delete(Path.Combine(Site.Dir, "TEMP", f));
    }

    [Fact]
    public void ListDictionaryFiltersMarksAndPages()
    {
        Banks();
        Client c = SignIn();
        const string page = "FormDictionary.aspx?dict=DICTIONARY_BANKS&rn=1201&control=text";
        string html = c.Get(page);
        Assert.Contains(">наименование</th>", html);
        Assert.Contains("ВТБ", html);
        Assert.Contains("value=\"bank_link,bank_name\"", html);
        // strLinks holds zero-based row positions between commas: ",2," is the third row, the one
        // with code 03.
        Assert.Contains("\"Газпромбанк\"", c.Ajax(typeof(FormDictionary), "GetCheckedRows", "{\"strLinks\":\",2,\",\"rn\":\"1201\"}"));
        // Filter format is "column#value;". The value keeps the rows whose name contains it,
        // dropping the second bank.
        c.Ajax(typeof(FormDictionary), "SaveFilter", "{\"sFilter\":\"name#банк;\",\"rn\":\"1201\"}");
        html = c.Get(page);
        Assert.Contains("Применен фильтр", html);
        Assert.DoesNotContain("ВТБ", html);
        Assert.Contains("Сбербанк", html);
        c.Ajax(typeof(FormDictionary), "SaveFilter", "{\"sFilter\":\"name#нет такого;\",\"rn\":\"1201\"}");
        // A filter that matches nothing renders no grid rows.
        Assert.DoesNotContain("id=\"uwg_r_0\"", c.Get(page));
        // две строки на странице (настройки пользователя): вторая страница - третья строка
        c.Ajax(typeof(FormDictionary), "SaveFilter", "{\"sFilter\":\"\",\"rn\":\"1201\"}");
        // The second field is the page size of this form: 2 rows, so three banks make two pages.
        // The settings are taken at sign-in, hence the new sign-in.
        File.WriteAllText(Path.Combine(Site.Dir, "TEMP", "UserSettings_" + Login + ".nst"), "50|2|50");
        c = SignIn();
        Assert.Contains("1 из 2", c.Get(page));
        html = c.Post(page, "__EVENTTARGET=uwg&__EVENTARGUMENT=Page:2&__VIEWSTATE=&uwg=0-2");
        Assert.Contains("Газпромбанк", html);
        Assert.DoesNotContain("ВТБ", html);
    }

    [Fact]
    public void TreeDictionaryLoadsNodesOnDemandAndReturnsChosenValues()
    {
        // The tree class is inserted only if absent, so other rows with that code stay. 1222 is a
        // child of 1221; 1224 is a second root.
        Db.Exec("insert into s_objects (link, code, name) select 1210, 'CLASS_SQLTREE_GROUP', 'Дерево' where not exists (select 1 from s_objects where code = 'CLASS_SQLTREE_GROUP') "
            + "delete from s_objects where link = 1211 "
            + "insert into s_objects (link, code, link_class, name) select 1211, 'DICTIONARY_KBK', link, 'КБК' from s_objects where code = 'CLASS_SQLTREE_GROUP' "
            + "delete from dictionary_tree where link between 1220 and 1229 "
            + "insert into dictionary_tree values (1221, null, '100', 'Доходы', 'DICTIONARY_KBK'), (1222, 1221, '110', 'Налоговые доходы', 'DICTIONARY_KBK'), "
            + "(1224, null, '200', 'Расходы', 'DICTIONARY_KBK') "
            + "delete from s_object_values where object = 'DICTIONARY_KBK' "
            + "insert into s_object_values (object, field, value) values ('DICTIONARY_KBK', 'SELECT_RECORDS_METHOD_SQL', 'exec web_tree_dictionary'), "
            + "('DICTIONARY_KBK', 'CLOSE_CODE', 'link'), ('DICTIONARY_KBK', 'DICTIONARY_COLUMNS_LIST', 'link,name'), ('DICTIONARY_KBK', 'DICTIONARY_FIELDS_LIST', 'KBK_LINK,KBK_NAME')");
        Client c = SignIn();
        const string page = "TreeDictionaryInput.aspx?objCode=DICTIONARY_KBK&objLink=1211&rn=1202";
        string html = c.Get(page);
        Assert.Contains("Расходы", html);
        // Children are not rendered until their parent is expanded. Event argument 0 expands the
        // first root.
        Assert.DoesNotContain("Налоговые доходы", html);
        Assert.Contains("Налоговые доходы", c.Post(page, "__EVENTTARGET=uwTree&__EVENTARGUMENT=0&__VIEWSTATE="));
        // Each tag gives "column@value@field" for every listed column, with the field in lower
        // case.
        Assert.Contains("[\"link@1222@kbk_link\",\"name@Налоговые доходы@kbk_name\"],[\"link@1224@kbk_link\",\"name@Расходы@kbk_name\"]",
            c.Ajax(typeof(TreeDictionaryInput), "GetRetArgs", "{\"strtags\":\",1222,1224,\",\"rn\":\"1202\"}"));
        // With no tags the result is a single null value.
        Assert.Contains("\"value\":[null]", c.Ajax(typeof(TreeDictionaryInput), "GetRetArgs", "{\"strtags\":\",,\",\"rn\":\"1202\"}"));
    }

    [Fact]
    public void ChooserSendsListDictionaryToCsvZipWithFilterAndRefresh()
    {
        Banks();
        Client c = SignIn();
        c.Get("DictionaryChooser.aspx?objcode=FORM1.DICTIONARY_BANKS&dict=name&whatpress=&dap=");
        Assert.EndsWith("DictionaryInput.aspx", c.Location);
        string html = c.Get("DictionaryInput.aspx");
        Assert.Contains("value=\"" + Login + "_DICTIONARY_BANKS\"", html);
        Assert.Contains("new Array(\"bank_link\",\"bank_name\")", html);
        // The CSV is quoted, separated by ";" and encoded in code page 1251.
        Assert.Contains("\"1203\";\"03\";\"Газпромбанк\"", Csv(c));
        Assert.Contains("\"OK\"", c.Ajax(typeof(ActXDict), "SaveFilter", "{\"sFilter\":\"name#нет такого;\"}"));
        Assert.Contains("Применен фильтр", c.Get("DictionaryInput.aspx"));
        Db.Exec("insert into dictionary_banks values (1204, '04', 'Альфа-Банк', '044525593')");
        // The zip is not rebuilt for rows added later; only RefreshDictionary rebuilds it.
        Assert.DoesNotContain("Альфа-Банк", Csv(c));
        c.Ajax(typeof(ActXDict), "RefreshDictionary", "{}");
        Assert.StartsWith("link;Код;Наименование", Csv(c));
        Assert.Contains("Альфа-Банк", Csv(c));
    }

    static string Csv(Client c)
    {
        // The archive is read from the site over HTTP, and only its first entry is used.
        using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(new MemoryStream(Site.Download("TEMP/" + Login + "_DICTIONARY_BANKS.zip"))))
        using (var r = new StreamReader(zip.GetInputStream(zip[0]), Encoding.GetEncoding(1251)))
            return r.ReadToEnd();
    }
}
