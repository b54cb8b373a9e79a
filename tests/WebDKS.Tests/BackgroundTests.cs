using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using WebDKS;
using WebDKS.Data.Sql;
using Xunit;

// очистка по таймеру, планировщик задач; открытые классы без вызовов (GetFormData, GetSvodTree, PeriodUtils,
// SqlParameters, OutFormsContext)
[Collection("site")]
public class BackgroundTests : IDisposable
{
    /// <summary>
    /// Every seeded row uses a fixed link in the 937xx range. The same deletes run before seeding
    /// and in Dispose, so rows left by an aborted run cannot collide with the inserts. Child rows
    /// (values, saved forms, columns) are deleted before their parents.
    /// </summary>
    const string Delete = @"delete from report_values where link_saved_form = 93731 delete from report_saved_forms where link_saved_form = 93731
            delete from report_forms where link_form = 93701 delete from report_tables where link_form = 93701
            delete from report_coloumns where link_table in (93711, 93712) delete from departments where link = 93741
            delete from kl_budg_type where link = 93761 delete from ro_svod_tree where link = 93751 delete from user_form_access where dep_link = 93741 ";

    public BackgroundTests()
    {
        // Column orders 5 and 15 (table 93711) and 9 and 19 (table 93712) must equal the column
        // numbers in report_values. user_form_access gets suser_sid(), the login the tests connect
        // as, so that login sees department 93741 with budget type 93761. Period type 4 and number
        // 4 reappear in the GetFormData assertion.
        Db.Exec(Delete + @"insert report_forms values (93701, '0503317M', 'Отчет об исполнении бюджета ""М""')
            insert report_tables (link_table, link_form, name, orders) values (93711, 93701, 'Доходы', 1)
            insert report_tables (link_table, link_form, name, orders) values (93712, 93701, 'Расходы', 2)
            insert report_coloumns (link_col, link_table, orders) values (93721, 93711, 5)
            insert report_coloumns (link_col, link_table, orders) values (93722, 93711, 15)
            insert report_coloumns (link_col, link_table, orders) values (93723, 93712, 9)
            insert report_coloumns (link_col, link_table, orders) values (93724, 93712, 19)
            insert departments (link, code, name, budg) values (93741, 'T20', 'Район T20', '9374100')
            insert kl_budg_type values (93761, '93', 'Бюджет района')
            insert ro_svod_tree values (93751, null, 'Район T20', 93741, 93761)
            insert user_form_access values (suser_sid(), 93741, 93761)
            insert report_saved_forms (link_saved_form, link_form, link_organization, link_type_svod, begin_date, period_type, period_number, isro, del)
                values (93731, 93701, 93741, 93761, '2024-04-01', 4, 4, 2, 0)
            insert report_values values (93731, 93711, '00085000000000000000', 5, '1000')
            insert report_values values (93731, 93711, '00085000000000000000', 15, '900')
            insert report_values values (93731, 93712, '00096000000000000000', 9, '800')
            insert report_values values (93731, 93712, '00096000000000000000', 19, '700')");
    }

    public void Dispose()
    {
        // xUnit builds a new instance per test, so every test starts from the seed and leaves
        // nothing behind.
        Db.Exec(Delete);
    }

    // очистка на папках сайта, как их кладет start.sh: сессии - там, где их держит WSCache, DBF - там, где их пишет печать;
    // код сайта - в своем домене над папкой сайта
    [Fact]
    public void CleanerRemovesSiteFoldersOlderThanThreeDaysAtNineteen()
    {
        // The names ending in "new" keep their current access time and must survive. The others
        // are aged past the limit. out/.svn is aged too, but the cleaner must leave it alone.
        string[] dirs = { "TEMP/DATA/SESSIONS/cleanold", "TEMP/DATA/SESSIONS/cleannew", "DBF/cleanold", "DBF/cleannew", "out/.svn" };
        foreach (string d in dirs)
            Directory.CreateDirectory(Path.Combine(Site.Dir, d));
        // Four days back is one day past the three-day limit.
        foreach (string d in dirs.Where(d => !d.EndsWith("new")))
            Directory.SetLastAccessTime(Path.Combine(Site.Dir, d), DateTime.Now.AddDays(-4));
        // The cleaner resolves folders from the base directory and web.config of the domain it
        // runs in. So it runs in a domain rooted at the site, with the site's bin, not in the test
        // runner's domain.
        AppDomain site = AppDomain.CreateDomain("site", null, new AppDomainSetup { ApplicationBase = Site.Dir + "/", PrivateBinPath = "bin", ConfigurationFile = Path.Combine(Site.Dir, "web.config") });
        string res = ((SiteCleaner)site.CreateInstanceFromAndUnwrap(typeof(SiteCleaner).Assembly.Location, typeof(SiteCleaner).FullName)).Clean();
        AppDomain.Unload(site);
        // At hour 19 the timer callback itself cleans, so DBF/cleanold is gone ("False"); at any
        // other hour it stays ("True"). The second word is the checkDir result.
        Assert.Equal((DateTime.Now.Hour != 19) + " True", res);
        // Expected existence in the order of dirs: old folders removed, new ones kept, out/.svn
        // kept.
        Assert.Equal("False True False True True", string.Join(" ", dirs.Select(d => Directory.Exists(Path.Combine(Site.Dir, d)))));
    }

    /// <summary>
    /// MarshalByRefObject keeps the calls inside the site domain; only the result string crosses
    /// back.
    /// </summary>
    public class SiteCleaner : MarshalByRefObject
    {
        // таймер вне 19 часов только отмечается в журнале; затем - проверка папок и сама очистка, за проверкой часа
        public string Clean()
        {
            GarbageCleaner.CleanTimerCallback(null);
            string res = Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DBF/cleanold")).ToString();
            // checkDir and DoClean are private static and take no arguments, so they are reached
            // by reflection.
            var run = (Func<string, object>)(m => typeof(GarbageCleaner).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            res += " " + run("checkDir");
            run("DoClean");
            return res;
        }
    }

    [Fact]
    public void TaskEngineRunsConfiguredTestTaskWithItsParameters()
    {
        // Two output lines of TestTask, each "name<TAB>value", joined by "|".
        Assert.Equal("Порог\t5|Отчет\t0503317", InProcess.Run(RunTasks));
    }

    static string RunTasks()
    {
        var output = new StringWriter();
        // Captures what the task writes to the console.
        Console.SetOut(output);
        // "+" is the reflection separator for a nested type.
        Type engine = typeof(GarbageCleaner).Assembly.GetType("WebDKS.Tasks+TaskEngine");
        object e = engine.GetProperty("Instance").GetValue(null, null);
        engine.GetMethod("Start").Invoke(e, null);
        // CurrentJobs is keyed by job name, and "TestTask" is there only after Start.
        object launcher = ((IDictionary)engine.GetProperty("CurrentJobs").GetValue(e, null))["TestTask"];
        launcher.GetType().GetMethod("RunTask").Invoke(launcher, null);
        engine.GetMethod("Stop").Invoke(e, null);
        // Splitting on both '\r' and '\n' while dropping empty entries leaves one item per line
        // with CRLF or LF endings.
        return string.Join("|", output.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void GetFormDataListsReportsAndSumsSavedForm()
    {
        string res = InProcess.Run(FormData);
        Assert.Contains("{\"reportGroup\":\"[0503317M] - Отчет об исполнении бюджета \\\"М\\\"\", \"period\":{\"year\":2024, \"periodType\":4, \"periodNumber\":4}", res);
        Assert.Contains("\"1\":{ \"name\":\"Суммарно (Конс. бюджет)\", \"type\":\"0503317M - Суммарно (Конс. бюджет)\" }", res);
        // Each row is the table name and then its values in column order: 1000 (column 5), 900
        // (column 15). GetData fills BeginPeriod from the saved form: year 2024, period 4.
        Assert.Contains("|Доходы,1000,900;Расходы,800,700|2024/4|", res);
        Assert.Contains("\"code\":\"T20\",\"name\":\"Район T20\",\"budg\":\"9374100\"", res);
    }

    static string FormData()
    {
        // KbpBudg is the department budg and the budget type code joined by "_": "9374100" + "_" +
        // "93". ReportCode "1" is the key of the consolidated entry in the JSON.
        var p = new FormParameters { KbpBudg = "9374100_93", ReportCode = "1", BeginPeriod = new Period(), EndPeriod = new Period() };
        DataSet ds = GetFormData.GetData(p);
        return GetFormData.GetAllReportsJson(p.KbpBudg) + "|" + string.Join(";", ds.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)))
            + "|" + p.BeginPeriod.Year + "/" + p.BeginPeriod.PeriodNumber + "|" + GetFormData.GetOrgDescription("9374100");
    }

    [Fact]
    public void SvodTreeGivesLoginsNodesWithKbp()
    {
        // Node link, empty parent (null in ro_svod_tree), name, and KbpBudg built as in FormData.
        Assert.Equal("93751,,Район T20,9374100_93", InProcess.Run(SvodTree));
    }

    static string SvodTree()
    {
        DataTable t = GetSvodTree.GetTree();
        return string.Join(",", t.Select("COL_LINK = 93751")[0].ItemArray);
    }

    [Fact]
    public void PeriodUtilsNumbersAndDatesByPeriodType()
    {
        var d = new DateTime(2024, 5, 10);
        // The tenth of May is period 1 by year, 2 by quarter and 5 by month.
        Assert.Equal(new[] { 1, 2, 5 }, new[] { d.PeriodNumber((int)PeriodType.Year), d.PeriodNumber((int)PeriodType.Quart), d.PeriodNumber((int)PeriodType.Month) });
        // GetDateTime gives the first day of the period: quarter 2 starts on the first of April,
        // month 5 on the first of May.
        Assert.Equal(new DateTime(2024, 4, 1), PeriodUtils.GetDateTime(2024, (int)PeriodType.Quart, 2));
        Assert.Equal(new DateTime(2024, 5, 1), PeriodUtils.GetDateTime(2024, (int)PeriodType.Month, 5));
    }

    [Fact]
    public void SqlParametersCarryCommandParameters()
    {
        // Contains finds a parameter by name, IndexOf of a missing name gives -1, and the query
        // must find the department by both values.
        Assert.Equal("True,-1,Район T20", InProcess.Run(Parameters));
    }

    static string Parameters()
    {
        var ps = new SqlParameters();
        ps.Add("@budg", SqlDbType.VarChar, 50).Value = "9374100";
        ps.Add("@code", "T20");
        var cmd = new SqlCommand("select name from departments where budg = @budg and code = @code");
        foreach (SqlParameter p in ps)
            cmd.Parameters.Add(((ICloneable)p).Clone());
        using (SqlConnection cn = SQLCommon.NewSqlConnection())
            return ps.Contains("@code") + "," + ps.IndexOf("@none") + "," + SQLCommon.ExecuteDataSet(cn, cmd).Tables[0].Rows[0][0];
    }

    [Fact]
    public void OutFormsContextSurvivesSessionFileStore()
    {
        Assert.Equal("Codes:T20:Район T20", InProcess.Run(Context));
    }

    static string Context()
    {
        var ctx = new OutFormsContext { Mode = OutFormsModes.Codes, SelectedCode = "T20", Codes = SQLCommon.ExecuteDataTable("select code, name from departments where link = 93741") };
        WSCache.Set(ctx, "OutFormsContext");
        // With the in-memory session cleared, Get has to read the file store, which shows the
        // context and its DataTable survive storing.
        InProcess.Context.Session.Clear();
        var back = (OutFormsContext)WSCache.Get("OutFormsContext");
        return back.Mode + ":" + back.SelectedCode + ":" + back.Codes.Rows[0]["name"];
    }
}
