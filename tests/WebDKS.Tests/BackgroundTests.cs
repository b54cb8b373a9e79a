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

// W1, W20: очистка по таймеру, планировщик задач; открытые классы без вызовов (GetFormData, GetSvodTree, PeriodUtils,
// SqlParameters, OutFormsContext)
[Collection("site")]
public class BackgroundTests : IDisposable
{
    const string Delete = @"delete from report_values where link_saved_form = 93731 delete from report_saved_forms where link_saved_form = 93731
            delete from report_forms where link_form = 93701 delete from report_tables where link_form = 93701
            delete from report_coloumns where link_table in (93711, 93712) delete from departments where link = 93741
            delete from kl_budg_type where link = 93761 delete from ro_svod_tree where link = 93751 delete from user_form_access where dep_link = 93741 ";

    public BackgroundTests()
    {
        Db.Exec(Delete + @"insert report_forms values (93701, '0503317M', 'Отчет об исполнении бюджета')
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
        Db.Exec(Delete);
    }

    [Fact]
    public void CleanerRemovesFoldersOlderThanThreeDaysAtNineteen()
    {
        Assert.Equal((DateTime.Now.Hour != 19) + " dbf/old:False eod/new:True out/.svn:True temp/data/old:False temp/data/sessions/old:False",
            InProcess.Run(Clean));
    }

    static string Clean()
    {
        string b = AppDomain.CurrentDomain.BaseDirectory;
        string[] dirs = { "dbf/old", "eod/new", "out/.svn", "temp/data/old", "temp/data/sessions/old" };
        foreach (string d in new[] { "ks_scripts", "logs", "maps", "LOGS" }.Concat(dirs))
            Directory.CreateDirectory(Path.Combine(b, d));
        foreach (string d in dirs.Where(d => !d.EndsWith("new")))
            Directory.SetLastAccessTime(Path.Combine(b, d), DateTime.Now.AddDays(-5));
        // таймер вне 19 часов только отмечается в журнале; затем - сама очистка, за проверкой часа
        GarbageCleaner.CleanTimerCallback(null);
        string res = Directory.Exists(Path.Combine(b, "dbf/old")).ToString();
        typeof(GarbageCleaner).GetMethod("DoClean", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        foreach (string d in dirs)
            res += " " + d + ":" + Directory.Exists(Path.Combine(b, d));
        return File.ReadAllText(Path.Combine(b, "LOGS", "__CleanerLog.txt")).Contains("Cleaner timer called") ? res : "no log";
    }

    [Fact]
    public void TaskEngineRunsConfiguredTestTaskWithItsParameters()
    {
        Assert.Equal("Порог\t5|Отчет\t0503317", InProcess.Run(RunTasks));
    }

    static string RunTasks()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Type engine = typeof(GarbageCleaner).Assembly.GetType("WebDKS.Tasks+TaskEngine");
        object e = engine.GetProperty("Instance").GetValue(null, null);
        engine.GetMethod("Start").Invoke(e, null);
        object launcher = ((IDictionary)engine.GetProperty("CurrentJobs").GetValue(e, null))["TestTask"];
        launcher.GetType().GetMethod("RunTask").Invoke(launcher, null);
        engine.GetMethod("Stop").Invoke(e, null);
        return string.Join("|", output.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void GetFormDataListsReportsAndSumsSavedForm()
    {
        string res = InProcess.Run(FormData);
        Assert.Contains("{\"reportGroup\":\"[0503317M] - Отчет об исполнении бюджета\", \"period\":{\"year\":2024, \"periodType\":4, \"periodNumber\":4}", res);
        Assert.Contains("\"1\":{ \"name\":\"Суммарно (Конс. бюджет)\", \"type\":\"0503317M - Суммарно (Конс. бюджет)\" }", res);
        Assert.Contains("|Доходы,1000,900;Расходы,800,700|2024/4|", res);
        Assert.Contains("\"code\":\"T20\",\"name\":\"Район T20\",\"budg\":\"9374100\"", res);
    }

    static string FormData()
    {
        var p = new FormParameters { KbpBudg = "9374100_93", ReportCode = "1", BeginPeriod = new Period(), EndPeriod = new Period() };
        DataSet ds = GetFormData.GetData(p);
        return GetFormData.GetAllReportsJson(p.KbpBudg) + "|" + string.Join(";", ds.Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)))
            + "|" + p.BeginPeriod.Year + "/" + p.BeginPeriod.PeriodNumber + "|" + GetFormData.GetOrgDescription("9374100");
    }

    [Fact]
    public void SvodTreeGivesLoginsNodesWithKbp()
    {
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
        Assert.Equal(new[] { 1, 2, 5 }, new[] { d.PeriodNumber((int)PeriodType.Year), d.PeriodNumber((int)PeriodType.Quart), d.PeriodNumber((int)PeriodType.Month) });
        Assert.Equal(new DateTime(2024, 4, 1), PeriodUtils.GetDateTime(2024, (int)PeriodType.Quart, 2));
        Assert.Equal(new DateTime(2024, 5, 1), PeriodUtils.GetDateTime(2024, (int)PeriodType.Month, 5));
    }

    [Fact]
    public void SqlParametersCarryCommandParameters()
    {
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
        InProcess.Context.Session.Clear();
        var back = (OutFormsContext)WSCache.Get("OutFormsContext");
        return back.Mode + ":" + back.SelectedCode + ":" + back.Codes.Rows[0]["name"];
    }
}
