/*
 * Tests the navigator page and the pages it hands off to: DocTypeChooser, which routes a node by
 * its object's class, and DictionaryChooser. It also covers node-class lookup through the proxy,
 * the zipped RRO dictionary export, and logout. The static constructor seeds one navigator tree
 * for navuser with two roots: 81011, holding nodes of several object classes, and 81018, holding
 * the RRO dictionary node. It also seeds that user's view period and two RRO dictionary rows. Open
 * signs a user in with the site's address and TEMP folder set on the UserID, which the export uses
 * to build its download URL. Some tests add extra logins to cover the one-root redirect and the
 * missing-period refusal.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using WebDKS;
using Xunit;

// навигатор (дерево, класс узла, выход, справочник РРО), DocTypeChooser, Proxy, DictionaryChooser
[Collection("site")]
public class NavigatorTests
{
    public const string Login = "navuser", Password = "Пароль-nav";

    static NavigatorTests()
    {
        Db.AddLogin(Login, Password);
        // Class objects are inserted only when their code is missing, and child objects take the
        // link of whichever row holds that code, so class rows already present in the database are
        // reused. The view period row for navuser is what appears in brackets beside the roots and
        // sets the year in the export name. NAV-99 has an end value and is left out of the export.
        Db.Exec(@"delete from s_objects where link between 81000 and 81049 delete from s_navigator where link between 81000 and 81049
            delete from s_navigator_users where login = 'navuser' delete from user_view_period where login = 'navuser'
            delete from rro_dictionary where code like 'NAV-%' delete from s_object_values where object like 'NAV%'
            insert s_objects (link, code, link_class, name) select 81031, 'CLASS_SQLTREE_GROUP', null, 'Дерево' where not exists (select 1 from s_objects where code = 'CLASS_SQLTREE_GROUP')
            insert s_objects (link, code, link_class, name) select 81033, 'XNASTR_CLASS', null, 'Настройка' where not exists (select 1 from s_objects where code = 'XNASTR_CLASS')
            insert s_objects (link, code, link_class, name) select 81034, 'WEB_MAP', null, 'Карта' where not exists (select 1 from s_objects where code = 'WEB_MAP')
            insert s_objects (link, code, link_class, name) values (81032, 'NAV_CLASS_LIST', null, 'Список')
            insert s_objects (link, code, link_class, name) select 81021, 'NAV_TREE', link, 'Дерево отчетов' from s_objects where code = 'CLASS_SQLTREE_GROUP'
            insert s_objects (link, code, link_class, name) values (81022, 'NAV_LIST', 81032, 'Список документов')
            insert s_objects (link, code, link_class, name) select 81023, 'NAV_NASTR', link, 'Настройка' from s_objects where code = 'XNASTR_CLASS'
            insert s_objects (link, code, link_class, name) select 81024, 'NAV_MAP', link, 'Карта' from s_objects where code = 'WEB_MAP'
            insert s_objects (link, code, link_class, name) values (81025, 'NAV_NOCLASS', null, 'Без класса')
            insert s_objects (link, code, link_class, name) select 81041, 'NAV_DICT_TREE', link, 'Справочник-дерево' from s_objects where code = 'CLASS_SQLTREE_GROUP'
            insert s_objects (link, code, link_class, name) values (81042, 'NAV_DICT_LIST', 81032, 'Справочник-список')
            insert s_object_values (object, field, value) values ('NAV_FLD', 'DICTIONARY', 'NAV_DICT_TREE')
            insert s_object_values (object, field, value) values ('NAV_FLD2', 'DICTIONARY', 'NAV_DICT_LIST')
            insert s_navigator (link, parent, object, name, image, tag) values (81011, null, null, 'Отчетность NAV', 'FOLDER', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81018, null, null, 'Сервис NAV', '7', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81012, 81011, 81021, 'Формы', 'REPORT', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81013, 81011, 81022, 'Списки', 'DOCUMENT', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81014, 81011, 81023, 'Настройка', 'NASTR', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81015, 81011, 81024, 'Карта', '13', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81016, 81011, 81025, 'Без класса', '2', null)
            insert s_navigator (link, parent, object, name, image, tag) values (81017, 81018, null, 'Справочник РРО', '4', 'WEB_RRO_DICT_EXPORT')
            insert s_navigator_users select link, 'navuser' from s_navigator where link between 81011 and 81018
            insert user_view_period values ('navuser', 2026, 2, 0)
            insert rro_dictionary values ('NAV-01', 'Доходы', '20200101', null)
            insert rro_dictionary values ('NAV-99', 'Закрытый', null, '20101231')");
    }

    // Пользователь за проверкой регистрации: свой логин, адрес сайта и папка TEMP, как их даёт вход
    public static Client Open(string login = Login, string password = Password)
    {
        var c = new Client();
        UserID uid = Db.User(login, password);
        // The export URL is built from RealServerAddress, and the zip file is written under
        // TempFolderS.
        uid.RealServerAddress = "http://127.0.0.1:" + Site.Port + "/";
        uid.TempFolderS = Path.Combine(Site.Dir, "TEMP");
        c.SignIn(uid);
        return c;
    }

    [Fact]
    public void TreeShowsRootsWithPeriodLoadsChildrenAndSingleRootOpensDocTypeChooser()
    {
        Client c = Open();
        string page = c.Get("Navigator.aspx");
        Assert.Contains("[01.04.2026 - 30.06.2026]</span>", page);
        Assert.Contains("<img src=\"ks_images/nodes/folder.gif\" alt=\"\" /> <a href=\"javascript:OpenNode(&#39;81011&#39;)\">Отчетность NAV</a>", page);
        Assert.Contains("javascript:OpenNode(&#39;81018&#39;)", page);
        Assert.DoesNotContain("Формы", page);
        // A tree postback with argument 1 expands the second root, Сервис NAV, whose child node
        // uses its tag WEB_RRO_DICT_EXPORT as path and link.
        page = c.Post("Navigator.aspx", "__VIEWSTATE=&__EVENTTARGET=uwTree&__EVENTARGUMENT=1");
        Assert.Contains("<li id=\"uwTree_1_0\" data-path=\"WEB_RRO_DICT_EXPORT\" data-tag=\"WEB_RRO_DICT_EXPORT\"><img src=\"ks_images/nodes/dict.gif\" alt=\"\" /> "
            + "<a href=\"javascript:OpenNode(&#39;WEB_RRO_DICT_EXPORT&#39;)\">Справочник РРО</a>", page);
        // Argument 0 expands the first root and lists its children, including "Без класса".
        Assert.Contains("javascript:OpenNode(&#39;81016&#39;)\">Без класса", c.Post("Navigator.aspx", "__VIEWSTATE=&__EVENTTARGET=uwTree&__EVENTARGUMENT=0"));

        // A user given only root 81011 skips the tree and is redirected to DocTypeChooser for that
        // node.
        Db.AddLogin("navuser_one", Password);
        Db.Exec("delete from s_navigator_users where login = 'navuser_one' insert s_navigator_users values (81011, 'navuser_one')");
        c = Open("navuser_one");
        c.Get("Navigator.aspx");
        Assert.Matches(@"/DocTypeChooser\.aspx\?rn=\d+&link=81011$", c.Location);
    }

    [Fact]
    public void NodeClassesAndRroDictionaryZip()
    {
        Client c = Open();
        // A node returns its object's class code. 81016's object has no class, so the value is
        // empty, and the tag node returns the tag itself.
        foreach (string[] n in new[] { new[] { "81012", "CLASS_SQLTREE_GROUP" }, new[] { "81016", "" }, new[] { "WEB_RRO_DICT_EXPORT", "WEB_RRO_DICT_EXPORT" } })
            Assert.Equal("{\"value\":\"" + n[1] + "\",\"error\":null}", c.Ajax(typeof(Navigator), "GetNodeClass", "{\"link\":\"" + n[0] + "\"}"));
        string url = c.Ajax(typeof(Navigator), "RroDictExport", "{}");
        // The file path includes the login and the year from the view period.
        Assert.Contains("/TEMP/data/rro/navuser/rro_dictionary_2026.zip", url);
        string file = Path.Combine(Path.GetTempPath(), "rro_nav.zip");
        new WebClient().DownloadFile(url.Split('"')[3], file);
        using (var zip = new ZipFile(file))
        using (var r = new StreamReader(zip.GetInputStream(zip.GetEntry("rro_dictionary_2026.txt")), Encoding.GetEncoding(1251)))
        {
            string text = r.ReadToEnd();
            Assert.Contains("NAV-01;Доходы", text);
            Assert.DoesNotContain("NAV-99", text);
        }

        // A login with no view period gets ERR from the export.
        Db.Exec("delete from user_view_period where login = 'navuser_noperiod'");
        Db.AddLogin("navuser_noperiod", Password);
        Assert.Contains("\"ERR\"", Open("navuser_noperiod").Ajax(typeof(Navigator), "RroDictExport", "{}"));
    }

    [Fact]
    public void LogoutLeavesConnectionsListAndEndsSession()
    {
        Client c = Open();
        string list = Path.Combine(Site.Dir, "TEMP", "systemcache");
        // "navuser," is appended to the encrypted connections list so that Logout has an entry to
        // remove.
        ConnectionsList.EncryptTextToFile(ConnectionsList.DecryptTextFromFile(list) + "navuser,", list);
        Assert.Contains("\"OK\"", c.Ajax(typeof(Navigator), "Logout", "{}"));
        Assert.DoesNotContain("navuser,", ConnectionsList.DecryptTextFromFile(list));
        // Logout deletes the session's uid file. After that, both a plain Get and a tree postback
        // end at login.aspx.
        Assert.False(File.Exists(Path.Combine(c.SessionDir, "uid")));
        c.Get("Navigator.aspx");
        Assert.EndsWith("/login.aspx", c.Location);
        // раскрытие узла (postback) после выхода - тоже на вход
        c.Post("Navigator.aspx", "__VIEWSTATE=&__EVENTTARGET=uwTree&__EVENTARGUMENT=0");
        Assert.EndsWith("/login.aspx", c.Location);
    }

    [Fact]
    public void DocTypeChooserRoutesByNodeClassAndProxyCachesProperties()
    {
        Client c = Open();
        // Expected routing by class: tree group goes to EditTree with all parameters, the list
        // class goes to ProcessDocumentList with link and rn, and the settings class goes to
        // EditReport with code set to the link and link=-1. WEB_MAP goes to Maps with only the
        // link, and an object with no class also goes to ProcessDocumentList.
        string q = "&rn=77&linkSF=5&links=1,2&orglink=9";
        foreach (string[] n in new[] { new[] { "81012", "/EditTree.aspx?link=81012&rn=77&linkSF=5&links=1,2&orglink=9" },
            new[] { "81013", "/ProcessDocumentList.aspx?link=81013&rn=77" }, new[] { "81014", "/EditReport.aspx?rn=77&code=81014&link=-1&links=1,2&orglink=9&linkSF=5" },
            new[] { "81015", "/Maps.aspx?link=81015" }, new[] { "81016", "/ProcessDocumentList.aspx?link=81016&rn=77" } })
        {
            c.Get("DocTypeChooser.aspx?link=" + n[0] + q);
            Assert.EndsWith(n[1], c.Location);
        }
        // Routing node 81014 leaves a serialized ObjectProperties file for that node in the
        // session folder.
        using (var f = File.OpenRead(Path.Combine(c.SessionDir, "Properties_81014")))
        {
            var p = (ObjectProperties)new BinaryFormatter().Deserialize(f);
            Assert.Equal("NAV_NASTR|81014", p.Code + "|" + p.NavLink);
        }
    }

    [Fact]
    public void DictionaryChooserSendsTreeAndListDictionaries()
    {
        Client c = Open();
        // Only the part of objcode before ";" is used. Its DICTIONARY object has the tree class,
        // so the request goes to TreeDictionaryInput with objLink 81041 and with p1 taken from
        // dap's "NAV_FLD,p1;" entry.
        c.Get("DictionaryChooser.aspx?objcode=NAV_FLD;X&value=12&whatpress=1&dict=D1&dap=NAV_FLD,p1;");
        Assert.EndsWith("/TreeDictionaryInput.aspx?objCode=NAV_FLD&FilterValue=12&objCodeDictionary=D1&WhatPress=1&objLink=81041&DictionaryAddParameter=p1", c.Location);
        // A dictionary of the list class redirects to plain DictionaryInput.aspx, and the dict
        // value travels in the session file objCodeDictionary.
        c.Get("DictionaryChooser.aspx?objcode=NAV_FLD2&value=7&whatpress=2&dict=D2");
        Assert.EndsWith("/DictionaryInput.aspx", c.Location);
        using (var f = File.OpenRead(Path.Combine(c.SessionDir, "objCodeDictionary")))
            Assert.Equal("D2", new BinaryFormatter().Deserialize(f));
    }
}
