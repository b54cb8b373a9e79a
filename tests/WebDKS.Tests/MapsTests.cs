using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WebDKS;
using Xunit;

// карта районов (Maps) и аналитика по описанию карты (Maps2) с сохраненными видами (.mst и база mcub)
[Collection("site")]
public class MapsTests : IDisposable
{
    const string Login = "kartograf13", Password = "Карта-1";

    /// <summary>
    /// Runs once for the class. It first deletes everything in this class's link ranges
    /// (9131301–9131306, map regions 1301–1399), so reruns on the same database start from the same
    /// rows. REPORT_SVOD and its navigator node are added only when missing, because other data may
    /// already hold them.
    /// </summary>
    static MapsTests()
    {
        Db.AddLogin(Login, Password);
        Db.AddLogin("mcub", "mcub-1");
        Db.Exec("delete from s_objects where link between 9131301 and 9131306 delete from s_object_values where object in ('MAP_T13', 'MAP_T13_DICT', 'MAP2_T13') "
            + "delete from map_regions where link between 1301 and 1399 delete from user_view_period where login = '" + Login + "' "
            + "insert into user_view_period values ('" + Login + "', 2024, 0, 0) "
            + "insert into s_objects (link, code, name, link_class) values (9131305, 'MAP_CLASS_T13', 'Карты', 9131305), (9131301, 'MAP_T13', 'Карта', 9131305), "
            + "(9131302, 'MAP_T13_DICT', 'Районы', 9131305), (9131306, 'MAP2_T13', 'Аналитика', 9131305) "
            + "if not exists (select 1 from s_objects where code = 'REPORT_SVOD') insert into s_objects (link, code, name) values (9131303, 'REPORT_SVOD', 'Сводные') "
            + "if not exists (select 1 from s_navigator where object = dbo.obj_id('REPORT_SVOD')) insert into s_navigator (link, object, name) values (9131304, dbo.obj_id('REPORT_SVOD'), 'Сводные') "
            + "insert into s_object_values (object, field, value) values ('MAP_T13', 'DICTIONARY', 'MAP_T13_DICT'), ('MAP_T13', 'FIELD_COLOR', 'COLOR'), "
            + "('MAP_T13', 'GET_MAP_INFO', 'RT_GET_MAP_INFO'), ('MAP_T13', 'LINKED_OBJECT_CODE', '77'), ('MAP_T13', 'MAP_CLIENT', '/Maps/t13.png'), "
            + "('MAP_T13', 'MAP_SERVER', '/Maps/t13.png'), ('MAP_T13', 'TITLE', 'Карта районов'), ('MAP_T13', 'CLOSE_CODE', 'LINK'), ('MAP2_T13', 'FILE_NAME', 't13.json'), "
            + "('MAP_T13_DICT', 'SELECT_RECORDS_METHOD_SQL', 'select name_org, color, link from map_regions where link between 1301 and 1399 order by link') "
            + "insert into map_regions values (1301, 'Север', 255, 'Север: 12 учреждений'), (1302, 'Юг', 65280, 'Юг: 7 учреждений')");
    }

    // Данные карты - файлы теста в site/Maps, удаляются после теста
    static readonly string Png = Path.Combine(Site.Dir, "Maps", "t13.png"), Json = Path.Combine(Site.Dir, "Maps", "t13.json");

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets fresh map files, and Dispose removes
    /// them.
    /// </summary>
    public MapsTests()
    {
        // Карта 20x10: синий район (x < 10), зеленый (x < 18), серое поле вне районов
        Directory.CreateDirectory(Path.Combine(Site.Dir, "Maps"));
        using (var b = new Bitmap(20, 10))
        {
            // Pixel layout: x 0–9 blue, x 10–17 lime, x 18–19 gray. Below, X=3 must resolve to
            // Север (color 255), X=12 to Юг (65280), and X=19 to no region.
            for (int x = 0; x < 20; x++)
                for (int y = 0; y < 10; y++)
                    b.SetPixel(x, y, x < 10 ? Color.Blue : x < 18 ? Color.Lime : Color.Gray);
            b.Save(Png, ImageFormat.Png);
        }
        File.WriteAllText(Json, "# районы и показатель\n{\"regions\": [{\"code\": \"region_1301\", \"name\": \"Север\"}, "
            + "{\"code\": \"region_1302\", \"name\": \"Юг\"}], \"params\": [{\"col\": \"Исполнено\", \"path\": \"col_913001\", \"kbkName\": \"Доходы\", \"kbk\": \"100_kbk\"}]}\n");
    }

    public void Dispose()
    {
        File.Delete(Png);
        File.Delete(Json);
    }

    static Client SignedIn()
    {
        var c = new Client();
        c.SignIn(Db.User(Login, Password));
        return c;
    }

    [Fact]
    public void MapShowsRegionsAndAnswersForPixels()
    {
        var c = SignedIn();
        string page = c.Get("Maps.aspx?link=MAP_T13");
        Assert.Contains("Карта районов", page);
        Assert.Contains("src=\"http:\\\\127.0.0.1:" + Site.Port + "\\/Maps/t13.png\" style=\"height:10px;width:20px;\"", page);
        Assert.Contains("CellClick(&#39;1302&#39;, &#39;77&#39;)\">Юг</a>", page);
        Assert.Contains("\"value\":\"Север|Север: 12 учреждений|\"", c.Ajax(typeof(Maps), "GetRaionName", "{\"X\":3,\"Y\":4}"));
        // Gray pixels match no region colour, so the answer is null rather than an error.
        Assert.Contains("\"value\":null", c.Ajax(typeof(Maps), "GetRaionName", "{\"X\":19,\"Y\":4}"));
        // The click URL is built from the REPORT_SVOD navigator link, plus nodeLink set to the
        // clicked region's link.
        string doclist = "ProcessDocumentList.aspx?link=" + Db.Scalar("select link from s_navigator where object=(select dbo.obj_id('REPORT_SVOD'))");
        Assert.Contains("\"value\":\"" + doclist + "&nodeLink=1302\"", c.Ajax(typeof(Maps), "ClickMouseButton", "{\"X\":12,\"Y\":4}"));
        Assert.Contains("\"value\":null", c.Ajax(typeof(Maps), "ClickMouseButton", "{\"X\":19,\"Y\":4}"));
    }

    [Fact]
    public void DashboardGivesFormsSeriesAndStatuses()
    {
        // The 99 row has kbk '200'. The request asks only for kbk 100, so that row must stay out
        // of the sums. Expected: January 10 (Север) and 5 (Юг); February 20 and 0, since Юг has no
        // February row.
        Db.Exec("delete from report_forms where link_form = 913001 delete from report_coloumns where link_col = 913001 delete from analitics_data where link_form = 913001 "
            + "delete from armruk_status where form_code = 'F913' insert into report_forms (link_form, code, name, period_type) values (913001, 'F913', 'Форма 913', 1) "
            + "insert into report_coloumns values (913001, 913001) insert into armruk_status values ('1301', 'F913', 1, 2), ('1302', 'F913', 1, 3) "
            + "insert into analitics_data values (913001, '20240131', 'Январь', '1301', 'Север', 1, 'Исполнено', 'T1', '100', 10), "
            + "(913001, '20240229', 'Февраль', '1301', 'Север', 1, 'Исполнено', 'T1', '100', 20), (913001, '20240131', 'Январь', '1302', 'Юг', 1, 'Исполнено', 'T1', '100', 5), "
            + "(913001, '20240131', 'Январь', '1301', 'Север', 1, 'Исполнено', 'T1', '200', 99)");
        var c = SignedIn();
        c.Get("Maps2.aspx?link=MAP_T13");
        // MAP_T13 has no FILE_NAME, so Maps2 sends it on to Maps. MAP2_T13 has one, so its JSON
        // ends up in a hidden field.
        Assert.EndsWith("Maps.aspx?link=MAP_T13", c.Location);
        Assert.Contains("value=\"{&quot;regions&quot;", c.Get("Maps2.aspx?link=MAP2_T13"));
        Assert.Contains("[['Форма 913','913001','F913','1' ]]", c.Ajax(typeof(Maps2), "GetFormsList", "{\"startDate\":\"2024-01-01\",\"endDate\":\"2024-12-31\",\"forceRecalc\":true}"));
        // No analytics rows fall in 2023, so the forms list is an empty array.
        Assert.Contains("\"value\":\"[]\"", c.Ajax(typeof(Maps2), "GetFormsList", "{\"startDate\":\"2023-01-01\",\"endDate\":\"2023-12-31\",\"forceRecalc\":true}"));
        string data = c.Ajax(typeof(Maps2), "GetAnalyticsData", "{\"startDate\":\"2024-01-01\",\"endDate\":\"2024-12-31\",\"orgs\":\"region_1301^Север#region_1302^Юг#\","
            + "\"parameters\":\"Исполнено@col_913001@Доходы@100_kbk#\",\"forceRecalc\":true,\"formPeriod\":0}");
        Assert.Contains("[{name:'Январь',serie0:10.00,serie1:5.00},{name:'Февраль',serie0:20.00,serie1:0}]", data);
        Assert.Contains("\"1301|1302|1301|1302\"", data);
        // Statuses follow the order of the orgs list (1301 then 1302), each followed by a comma.
        Assert.Contains("\"value\":\"2,3,\"", c.Ajax(typeof(Maps2), "GetReportStatus", "{\"orgs\":\"1301^1302\",\"formCode\":\"F913\",\"periodType\":1}"));
    }

    [Fact]
    public void SavedViewsAreFilesAndMcubItems()
    {
        string saves = Path.Combine(Site.Dir, "TEMP", "SAVES");
        // Earlier runs leave this login's .mst files behind. Removing them keeps the saved list to
        // this run's two views.
        foreach (string f in Directory.Exists(saves) ? Directory.GetFiles(saves, Login + "_*.mst") : new string[0])
            File.Delete(f);
        var c = SignedIn();
        c.Get("Maps2.aspx?link=MAP2_T13");
        Assert.Contains("\"value\":\"OK\"", c.Ajax(typeof(Maps2), "SaveSettings", "{\"name\":\"Весь год\",\"data\":\"2024\",\"force\":false}"));
        Assert.Contains("\"value\":\"OK\"", c.Ajax(typeof(Maps2), "SaveSettings", "{\"name\":\"Январь\",\"data\":\"2024-01\",\"force\":false}"));
        string list = c.Ajax(typeof(Maps2), "GetSavedList", "{}");
        // The id follows the name in the list: 11 is the length of "['Январь','" (2 + 6 + 3
        // characters).
        string id = list.Substring(list.IndexOf("['Январь','") + 11).Split('\'')[0];
        // A saved view file holds the name line, then the data line.
        Assert.Equal("Январь" + Environment.NewLine + "2024-01" + Environment.NewLine, File.ReadAllText(Path.Combine(saves, Login + "_" + id + ".mst")));
        Assert.Contains("[\"2024-01\",\"Январь\"]", c.Ajax(typeof(Maps2), "LoadSettings", "{\"name\":\"" + id + "\"}"));
        string mcub = "server=127.0.0.1," + Db.Port + ";uid=mcub;pwd=mcub-1;database=mcub";
        string item = "select count(*) from armReportsFromCP where TopItem = 13 and Value = 'Maps2.aspx?name=" + id + "' and Note = 'Январь'";
        Assert.Equal("1", Db.Scalar(item, mcub));
        Assert.Contains("\"value\":\"OK\"", c.Ajax(typeof(Maps2), "DeleteSettings", "{\"name\":\"" + id + "\"}"));
        // The second delete finds no file and answers ERR. The mcub item is counted before and
        // after to show it goes with the first delete.
        Assert.Contains("\"value\":\"ERR\"", c.Ajax(typeof(Maps2), "DeleteSettings", "{\"name\":\"" + id + "\"}"));
        Assert.Equal("0", Db.Scalar(item, mcub));
        // Loading a deleted view gives ERR in both slots.
        Assert.Contains("[\"ERR\",\"ERR\"]", c.Ajax(typeof(Maps2), "LoadSettings", "{\"name\":\"" + id + "\"}"));
    }
}
