using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using WebDKS;
using Xunit;

// Вход с базой: вход до проверки регистрации, версия базы; SQLCommon через SQL Server stand-in
[Collection("site")]
public class DatabaseTests
{
    /// <summary>
    /// The login page is loaded first so the Ajax call runs in the session a browser would have.
    /// </summary>
    static string Authorize(string name, string pass)
    {
        var c = new Client();
        c.Get("login.aspx");
        // The JSON is built by concatenation, so name and pass must not contain quotes or
        // backslashes.
        return c.Ajax(typeof(LogIn), "Authorize", "{\"name\":\"" + name + "\",\"pass\":\"" + pass + "\",\"task\":\"Кадры-WEB\",\"realServerAddress\":\"127.0.0.1\"}");
    }

    [Fact]
    public void LoginOfKnownUserStopsAtRegistrationCheck()
    {
        Db.AddLogin("petrov", "Пароль-1");
        // A correct password gets past authentication and stops only at the registration check.
        Assert.Contains("Программа не зарегистрирована.", Authorize("petrov", "Пароль-1"));
    }

    [Fact]
    public void WrongPasswordGivesAccessMessage()
    {
        Db.AddLogin("sidorov", "верный");
        // The log is one file per day named yyyy.MM.dd. It is deleted first so the assertion sees
        // only this attempt.
        string log = Path.Combine(Site.Dir, "LOGS", DateTime.Now.ToString("yyyy.MM.dd") + ".log");
        File.Delete(log);
        string res = Authorize("sidorov", "неверный");
        Assert.Contains("Ошибка доступа для пользователя: sidorov.", res);
        Assert.DoesNotContain("не зарегистрирована", res);
        Assert.Contains("Неудачная попытка авторизации: sidorov", File.ReadAllText(log));
    }

    [Fact]
    public void VersionButtonShowsDatabaseVersion()
    {
        // ra_version is emptied first so the version read back is exactly this row.
        Db.Exec("delete from ra_version insert into ra_version values ('5.02.0417')");
        var c = new Client();
        c.Get("FormAdminLogin.aspx");
        string res = c.Ajax(typeof(FormAdminLogin), "Version", "{\"name\":\"" + Db.Login + "\",\"pass\":\"" + Db.Password + "\"}");
        Assert.Contains("База данных: DKS (версия: 5.02.0417)", res);
    }

    [Fact]
    public void SqlCommonKeepsTempTablesOnItsConnection()
    {
        Assert.Equal("Смета", InProcess.Run(TempTableBetweenCalls));
    }

    static string TempTableBetweenCalls()
    {
        // A #temp table lives only as long as its connection. All three calls share cn, so the
        // table survives between them.
        using (SqlConnection cn = SQLCommon.NewSqlConnection())
        {
            SQLCommon.ExecuteNonQuery(cn, "create table #docs (link int, name varchar(100))");
            SQLCommon.ExecuteNonQuery(cn, "insert #docs values (1, 'Баланс') insert #docs values (2, 'Смета')");
            return SQLCommon.ExecuteDataTable(cn, "select top 1 name from #docs where link > 1").Rows[0][0].ToString();
        }
    }

    [Fact]
    public void OutputParameterAndErrorsReachTheCode()
    {
        Db.Exec("delete from ra_version insert into ra_version values ('5.02.0417')");
        // The first part comes from GetDataBaseVersion. The second proves the SqlException reaches
        // the caller and names the missing table.
        Assert.Equal("5.02.0417|no_such_table", InProcess.Run(VersionAndError));
    }

    static string VersionAndError()
    {
        string version = LoginManager.GetDataBaseVersion(UserID.Current);
        try
        {
            SQLCommon.ExecuteDataTable(UserID.ConnString, "select * from no_such_table");
            return version;
        }
        catch (SqlException ex)
        {
            return version + "|" + (ex.Message.Contains("no_such_table") ? "no_such_table" : ex.Message);
        }
    }
}
