using System;
using System.Data.SqlClient;
using System.Diagnostics;
using WebDKS;

// База DKS через SQL Server stand-in: логины и строки, которые тесты вставляют сами
public static class Db
{
    /// <summary>
    /// WEBDKS_SQLPORT overrides the SQL port; without it 14330 is used.
    /// </summary>
    public static readonly string Port = Environment.GetEnvironmentVariable("WEBDKS_SQLPORT") ?? "14330";
    public const string Login = "webdks_test", Password = "Тест-1";

    /// <summary>
    /// Creates the shared login before any connection made through User().
    /// </summary>
    static Db()
    {
        AddLogin(Login, Password);
    }

    // SQL-логин сервера (как его заводит администратор сервера: в хранилище stand-in)
    public static void AddLogin(string name, string password)
    {
        // "on conflict … do update" lets repeated runs, and a later call with a new password,
        // succeed. Values are pasted into the command, so neither may contain a single quote.
        var si = new ProcessStartInfo("psql", "-h 127.0.0.1 -p " + (Environment.GetEnvironmentVariable("WEBDKS_PGPORT") ?? "5433")
            + " -U postgres -d webdks -q -c \"insert into sys_logins values ('" + name + "', '" + password
            + "') on conflict (name) do update set password = excluded.password\"") { UseShellExecute = false };
        // Waits so the login exists before the caller connects.
        Process.Start(si).WaitForExit();
    }

    public static UserID User(string name = Login, string password = Password)
    {
        // "host,port" is the SQL Server form of a server with an explicit port.
        return new UserID { Name = name, Password = password, DataServer = "127.0.0.1," + Port, DataBase = "DKS",
            ConnectionTimeout = 15, CommandTimeout = 600, FlagScripts = "set dateformat dmy", MaxUsers = 10 };
    }

    public static string Scalar(string sql, string connectionString = null)
    {
        using (var cn = new SqlConnection(connectionString ?? User().ConnectionString))
        {
            cn.Open();
            return Convert.ToString(new SqlCommand(sql, cn).ExecuteScalar());
        }
    }

    public static void Exec(string sql)
    {
        using (var cn = new SqlConnection(User().ConnectionString))
        {
            cn.Open();
            new SqlCommand(sql, cn).ExecuteNonQuery();
        }
    }
}
