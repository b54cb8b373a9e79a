// Stand-in for Microsoft SQL Server: the T-SQL that WebDKS sends, run on PostgreSQL. Only the constructs
// the project uses: batches split without separators, declare/set/select of @variables, exec of
// procedures (named, positional, OUTPUT arguments; proc name first in a batch without exec), if/else,
// begin/end, #temp tables, object_id('tempdb..#x'), TOP, convert (style 104), isnull, [names],
// db..proc, master.dbo.proc. Databases are schemas; the objects are in schema.sql.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using Npgsql.Schema;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public class Tok
    {
        public char K; // w слово, q [имя], v @переменная, t #таблица, s строка, n число, o знак
        public string T;
        public string L { get { return T.ToLowerInvariant(); } }
        public Tok(char k, string t) { K = k; T = t; }
    }

    public class Stmt
    {
        public List<Tok> T, Cond;
        public List<Stmt> Body;
        public Stmt Then, Else;
        public bool Implicit; // имя процедуры первым в пакете, без exec
    }

    public class Var
    {
        public string Type;
        public object Value;
    }

    public class Arg
    {
        public string Name, Sql;
        public bool Out;
        public string Target;
    }

    public class Session : IDisposable
    {
        static readonly HashSet<string> Starts = new HashSet<string> { "select", "insert", "update", "delete", "create", "drop", "exec", "execute",
            "declare", "set", "if", "else", "begin", "end", "truncate", "while", "return", "print", "use", "alter", "raiserror" };
        static readonly Dictionary<string, int> Numbers = new Dictionary<string, int> { { "P0001", 50000 }, { "42P01", 208 }, { "42703", 207 },
            { "42883", 2812 }, { "23505", 2627 }, { "23502", 515 }, { "22012", 8134 }, { "42601", 102 } };

        public string Db, Login;
        NpgsqlConnection pg;
        Tds tds;
        Dictionary<string, Var> vars;
        List<NpgsqlParameter> ps = new List<NpgsqlParameter>();
        volatile NpgsqlCommand current;
        byte doneTok = 0xFD;

        public static Session Open(string user, string pass, string db)
        {
            var s = new Session { Db = db == "" ? "master" : db, pg = new NpgsqlConnection(Program.PgConn + ";Pooling=false;Enlist=false") };
            s.pg.Open();
            s.Login = (string)s.Scalar("select name from sys_logins where lower(name) = lower($1) and password = $2", user, pass);
            if (s.Login == null)
            {
                s.Dispose();
                throw new TdsError(18456, 14, string.Format("Login failed for user '{0}'.", user));
            }
            if (s.Scalar("select nspname from pg_namespace where nspname = lower($1)", s.Db) == null)
            {
                s.Dispose();
                throw new TdsError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", db));
            }
            s.Init();
            return s;
        }

        void Init()
        {
            Scalar("select set_config('search_path', quote_ident(lower($1)) || ', public', false), set_config('webdks.login', $2, false)", Db, Login);
        }

        /// <summary>Флаг сброса соединения (sp_reset_connection): временные таблицы и настройки сеанса</summary>
        public void Reset()
        {
            Scalar("discard all");
            Init();
        }

        public void Dispose() { pg.Dispose(); }

        object Scalar(string sql, params object[] args)
        {
            using (var cmd = new NpgsqlCommand(sql, pg))
            {
                foreach (object a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        #region Пакеты и RPC
        public void Batch(string sql, Tds t)
        {
            tds = t;
            doneTok = 0xFD;
            bool ok = Run(sql, new Dictionary<string, Var>());
            tds.Done(0xFD, ok ? 0 : 2, 0, false);
        }

        public void Rpc(string proc, List<RpcParam> rp, Tds t)
        {
            tds = t;
            doneTok = 0xFF;
            bool ok = true;
            try
            {
                var outs = new object[rp.Count];
                if (proc.ToLowerInvariant() == "sp_executesql")
                {
                    var v = new Dictionary<string, Var>();
                    if (rp.Count > 1 && rp[1].Value != null) Declare(Lex("declare " + rp[1].Value), v);
                    for (int i = 2; i < rp.Count; i++)
                    {
                        string n = rp[i].Name.ToLowerInvariant();
                        if (!v.ContainsKey(n)) v[n] = new Var { Type = PgType(rp[i].Type) };
                        v[n].Value = Coerce(rp[i].Value, v[n].Type);
                    }
                    ok = Run((string)rp[0].Value, v);
                    for (int i = 2; i < rp.Count; i++) outs[i] = v[rp[i].Name.ToLowerInvariant()].Value;
                }
                else
                {
                    ps = new List<NpgsqlParameter>();
                    var args = rp.Select(p => new Arg { Name = p.Name == "" ? null : p.Name, Out = p.Output, Sql = Param(Coerce(p.Value, PgType(p.Type)), PgType(p.Type)) }).ToList();
                    int at = 0;
                    var res = Call(Name(Lex(proc), ref at), args);
                    for (int i = 0; i < rp.Count; i++) outs[i] = res.ContainsKey(args[i]) ? res[args[i]] : rp[i].Value;
                }
                if (ok)
                {
                    // The return status is always sent as 0, whereas SQL Server sends the value
                    // given by the procedure's RETURN.
                    tds.ReturnStatus(0);
                    for (int i = 0; i < rp.Count; i++)
                        if (rp[i].Output) tds.ReturnValue(i, rp[i].Name, rp[i].Type, outs[i]);
                }
            }
            catch (Exception e)
            {
                Fail(e);
                ok = false;
            }
            tds.Done(0xFE, ok ? 0 : 2, 0, false);
        }

        bool Run(string sql, Dictionary<string, Var> v)
        {
            vars = v;
            try
            {
                List<Tok> t = Lex(sql);
                for (int i = 0; i < t.Count; )
                {
                    if (t[i].T == ";") { i++; continue; }
                    bool first = i == 0;
                    Stmt s = Parse(t, ref i);
                    s.Implicit = first && s.T != null && (s.T[0].K == 'w' || s.T[0].K == 'q') && !Starts.Contains(s.T[0].L);
                    Exec(s);
                }
                return true;
            }
            catch (Exception e)
            {
                // The first failing statement ends the whole batch. SQL Server aborts only the
                // statement for many errors, such as a duplicate key (2627), and goes on with the
                // rest of the batch.
                Fail(e);
                return false;
            }
        }

        void Fail(Exception e)
        {
            var te = e as TdsError;
            var pe = e as PostgresException;
            int n;
            if (te != null) tds.Error(te.Number, te.Class, te.Message);
            else if (pe != null) tds.Error(Numbers.TryGetValue(pe.SqlState, out n) ? n : 50000, 16, pe.MessageText);
            else tds.Error(50000, 16, e.Message);
            if (!(e is TdsError) && !(e is PostgresException)) Console.Error.WriteLine(e);
        }
        #endregion

        #region Разбор
        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                int st = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') c = s[++i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    char end = c == '[' ? ']' : c;
                    var sb = new StringBuilder();
                    for (i++; i < n; i++)
                    {
                        if (s[i] == end)
                        {
                            if (i + 1 < n && s[i + 1] == end) { sb.Append(end); i++; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i]);
                    }
                    r.Add(new Tok(c == '\'' ? 's' : 'q', sb.ToString()));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    for (i++; i < n && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0); i++) { }
                    r.Add(new Tok(c == '@' ? 'v' : c == '#' ? 't' : 'w', s.Substring(st, i - st)));
                    continue;
                }
                if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    for (i++; i < n && (char.IsDigit(s[i]) || s[i] == '.' || (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-')); i++)
                        if (s[i] == 'e' || s[i] == 'E') i++;
                    r.Add(new Tok('n', s.Substring(st, i - st)));
                    continue;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!<" || two == "!>")
                {
                    r.Add(new Tok('o', two == "!<" ? ">=" : two == "!>" ? "<=" : two));
                    i += 2;
                    continue;
                }
                r.Add(new Tok('o', c.ToString()));
                i++;
            }
            return r;
        }

        static bool Is(List<Tok> t, int i, string w)
        {
            return i < t.Count && (t[i].K == 'w' || t[i].K == 'o') && t[i].L == w;
        }

        static int Match(List<Tok> t, int i)
        {
            for (int d = 0; i < t.Count; i++)
            {
                if (t[i].T == "(") d++;
                else if (t[i].T == ")" && --d == 0) return i;
            }
            throw new TdsError(102, 15, "Incorrect syntax: unmatched '('.");
        }

        /// <summary>Запятые вне скобок между a и b</summary>
        static List<int[]> Split(List<Tok> t, int a, int b)
        {
            var r = new List<int[]>();
            for (int i = a, d = 0, st = a; i <= b; i++)
            {
                if (i == b || t[i].T == "," && d == 0) { if (i > st) r.Add(new[] { st, i }); st = i + 1; }
                else if (t[i].T == "(") d++;
                else if (t[i].T == ")") d--;
            }
            return r;
        }

        static Stmt Parse(List<Tok> t, ref int i)
        {
            while (Is(t, i, ";")) i++;
            string w = t[i].K == 'w' ? t[i].L : "";
            if (w == "begin")
            {
                var b = new Stmt { Body = new List<Stmt>() };
                for (i++; i < t.Count && !Is(t, i, "end"); )
                {
                    if (Is(t, i, ";")) { i++; continue; }
                    b.Body.Add(Parse(t, ref i));
                }
                i++;
                return b;
            }
            if (w == "if")
            {
                int a = ++i;
                i = Scan(t, i, w);
                var s = new Stmt { Cond = t.GetRange(a, i - a) };
                s.Then = Parse(t, ref i);
                while (Is(t, i, ";")) i++;
                if (Is(t, i, "else")) { i++; s.Else = Parse(t, ref i); }
                return s;
            }
            int st = i;
            i = Scan(t, i + 1, w);
            return new Stmt { T = t.GetRange(st, i - st) };
        }

        /// <summary>Конец оператора: следующее ключевое слово начала оператора вне скобок и case</summary>
        static int Scan(List<Tok> t, int i, string first)
        {
            bool sel = false, set = false;
            for (int d = 0, cs = 0; i < t.Count; i++)
            {
                string l = t[i].L;
                if (t[i].K == 'o')
                {
                    if (l == "(") d++;
                    else if (l == ")") d--;
                    else if (l == ";" && d == 0) break;
                }
                else if (t[i].K != 'w') continue;
                else if (l == "case") cs++;
                else if (l == "values" && d == 0) sel = true;
                else if (l == "end" && cs > 0) cs--;
                else if (d == 0 && cs == 0 && Starts.Contains(l))
                {
                    string p = t[i - 1].L;
                    if (l == "select" && (p == "union" || p == "all" || p == "except" || p == "intersect")) continue;
                    if ((l == "select" || l == "exec" || l == "execute") && first == "insert" && !sel) { sel = true; continue; }
                    if (l == "set" && first == "update" && !set) { set = true; continue; }
                    break;
                }
            }
            return i;
        }

        /// <summary>Имя объекта: части через точку ([DKS]..RA_GET_VERSION, master.dbo.xp_x); quoted - [части]</summary>
        static List<string> Name(List<Tok> t, ref int i, List<bool> quoted = null)
        {
            var r = new List<string>();
            while (true)
            {
                bool w = i < t.Count && (t[i].K == 'w' || t[i].K == 'q');
                if (quoted != null) quoted.Add(w && t[i].K == 'q');
                r.Add(w ? t[i++].T : "");
                if (!Is(t, i, ".")) return r;
                i++;
            }
        }
        #endregion

        #region Выполнение
        void Exec(Stmt s)
        {
            if (s.Body != null) { foreach (Stmt x in s.Body) Exec(x); return; }
            ps = new List<NpgsqlParameter>();
            if (s.Cond != null)
            {
                if (Convert.ToInt32(Eval(s.Cond, 0, s.Cond.Count, null, "case when (", ") then 1 else 0 end")) == 1) Exec(s.Then);
                else if (s.Else != null) Exec(s.Else);
                return;
            }
            List<Tok> t = s.T;
            string w = s.Implicit ? "exec" : t[0].L;
            if (w == "declare") Declare(t, vars);
            else if (w == "set" && t.Count > 2 && t[1].K == 'v' && t[2].T == "=")
            {
                Var v = Get(t[1]);
                v.Value = Eval(t, 3, t.Count, v.Type);
            }
            else if (w == "set")
            {
                // SET-параметры сеанса: DATEFORMAT влияет на разбор дат, прочие (NOCOUNT, ANSI_*, ...) здесь без действия
                if (t.Count > 2 && t[1].L == "dateformat") Run("set datestyle = 'ISO, " + new string(t[2].T.Where(char.IsLetter).ToArray()) + "'");
            }
            else if (w == "exec" || w == "execute") ExecProc(t, s.Implicit ? 0 : 1);
            else if (w == "select" && t.Count > 2 && t[1].K == 'v' && t[2].T == "=") SelectAssign(t);
            else
            {
                using (var cmd = Cmd(Tr(t, 0, t.Count)))
                using (var r = cmd.ExecuteReader())
                {
                    if (r.FieldCount > 0) Send(r);
                    else if (w == "insert" || w == "update" || w == "delete") tds.Done(doneTok, 1, r.RecordsAffected, true, 0xC3);
                }
            }
        }

        void Run(string sql)
        {
            using (var cmd = Cmd(sql)) cmd.ExecuteNonQuery();
        }

        NpgsqlCommand Cmd(string sql)
        {
            var cmd = new NpgsqlCommand(sql, pg) { CommandTimeout = 0 };
            cmd.Parameters.AddRange(ps.ToArray());
            return current = cmd;
        }

        /// <summary>Attention: отмена выполняемой команды (из потока чтения)</summary>
        public void Cancel()
        {
            NpgsqlCommand c = current;
            if (c != null) try { c.Cancel(); } catch (Exception) { }
        }

        Var Get(Tok v)
        {
            Var r;
            if (!vars.TryGetValue(v.L, out r)) throw new TdsError(137, 15, string.Format("Must declare the scalar variable \"{0}\".", v.T));
            return r;
        }

        /// <summary>Значение выражения, приведённое к типу переменной</summary>
        object Eval(List<Tok> t, int a, int b, string type, string pre = "(", string post = ")")
        {
            using (var cmd = Cmd("select " + pre + Tr(t, a, b) + post + (type == null ? "" : "::" + type)))
            {
                object v = cmd.ExecuteScalar();
                return v is DBNull ? null : v;
            }
        }

        void Declare(List<Tok> t, Dictionary<string, Var> into)
        {
            foreach (int[] p in Split(t, 1, t.Count))
            {
                int i = p[0] + 1;
                if (Is(t, i, "as")) i++;
                var v = new Var { Type = MapType(t, ref i) };
                if (Is(t, i, "=")) v.Value = Eval(t, i + 1, p[1], v.Type);
                into[t[p[0]].L] = v;
            }
        }

        void SelectAssign(List<Tok> t)
        {
            int end = 1;
            for (int d = 0; end < t.Count; end++)
            {
                if (t[end].T == "(") d++;
                else if (t[end].T == ")") d--;
                else if (d == 0 && t[end].K == 'w' && "from where group order having union".Split(' ').Contains(t[end].L)) break;
            }
            var targets = new List<Var>();
            var sql = new StringBuilder("select ");
            foreach (int[] p in Split(t, 1, end))
            {
                Var v = Get(t[p[0]]);
                targets.Add(v);
                sql.Append(targets.Count > 1 ? ", (" : "(").Append(Tr(t, p[0] + 2, p[1])).Append(")::").Append(v.Type);
            }
            using (var cmd = Cmd(sql + " " + Tr(t, end, t.Count)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    for (int i = 0; i < targets.Count; i++) targets[i].Value = r.IsDBNull(i) ? null : r.GetValue(i);
        }

        void ExecProc(List<Tok> t, int i)
        {
            // The @ret variable is skipped and never assigned, so it keeps its earlier value; SQL
            // Server stores the procedure's return status in it.
            if (i < t.Count && t[i].K == 'v' && Is(t, i + 1, "=")) i += 2; // @ret = proc: состояние возврата всегда 0
            List<string> name = Name(t, ref i);
            var args = new List<Arg>();
            foreach (int[] p in Split(t, i, t.Count))
            {
                int a = p[0], b = p[1];
                var arg = new Arg();
                if (t[a].K == 'v' && b - a > 2 && Is(t, a + 1, "=")) { arg.Name = t[a].T; a += 2; }
                if (b - a > 1 && (Is(t, b - 1, "output") || Is(t, b - 1, "out"))) { arg.Out = true; b--; }
                if (b - a == 1 && t[a].K == 'v') arg.Target = t[a].L;
                if (b - a == 1 && t[a].K == 'w' && t[a].L == "default") arg.Sql = null;
                else if (b - a == 1 && (t[a].K == 'w' && t[a].L != "null" || t[a].K == 'q')) arg.Sql = "'" + t[a].T.Replace("'", "''") + "'";
                else arg.Sql = Tr(t, a, b);
                args.Add(arg);
            }
            Dictionary<Arg, object> outs = Call(name, args);
            foreach (Arg arg in args)
                if (arg.Out && arg.Target != null && outs.ContainsKey(arg))
                {
                    Var v = Get(new Tok('v', arg.Target));
                    v.Value = Coerce(outs[arg], v.Type);
                }
        }

        /// <summary>
        /// Вызов процедуры: процедура PostgreSQL (CALL, её строка - значения OUTPUT-параметров) или функция
        /// (её строки - набор результатов); открытые ею курсоры - следующие наборы, по порядку имён.
        /// </summary>
        Dictionary<Arg, object> Call(List<string> name, List<Arg> args)
        {
            string proc = name[name.Count - 1].ToLowerInvariant();
            string[] nsp = name.Count >= 3 ? new[] { name[name.Count - 3].ToLowerInvariant() } : new[] { Db.ToLowerInvariant(), "public" };
            object kind = null;
            string schema = null, ret = null;
            string[] names = null, modes = null, types = null;
            using (var cmd = new NpgsqlCommand(@"select p.prokind::text, n.nspname::text, coalesce(p.proargnames, '{}'),
                    coalesce(p.proargmodes::text[], array_fill('i'::text, array[p.pronargs::int])),
                    array(select format_type(u.t, null) from unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) with ordinality u(t, o) order by u.o),
                    format_type(p.prorettype, null)
                from pg_proc p join pg_namespace n on n.oid = p.pronamespace
                where p.proname = $1 and n.nspname = any($2) order by array_position($2, n.nspname::text) limit 1", pg))
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = proc });
                cmd.Parameters.Add(new NpgsqlParameter { Value = nsp });
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        kind = r.GetString(0); schema = r.GetString(1); names = (string[])r.GetValue(2);
                        modes = (string[])r.GetValue(3); types = (string[])r.GetValue(4); ret = r.GetString(5);
                    }
            }
            if (kind == null) throw new TdsError(2812, 16, string.Format("Could not find stored procedure '{0}'.", string.Join(".", name)));
            bool isProc = (string)kind == "p";
            var passable = Enumerable.Range(0, modes.Length).Where(j => isProc ? modes[j] != "t" : modes[j] != "o" && modes[j] != "t").ToList();
            var given = new Dictionary<int, Arg>();
            int pos = 0;
            foreach (Arg a in args)
            {
                int j;
                if (a.Name != null)
                {
                    j = Array.FindIndex(names, x => string.Equals(x, a.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
                    if (j < 0) throw new TdsError(8145, 16, string.Format("{0} is not a parameter for procedure {1}.", a.Name, proc));
                }
                else if (pos < passable.Count) j = passable[pos++];
                else throw new TdsError(8144, 16, string.Format("Procedure or function {0} has too many arguments specified.", proc));
                given[j] = a;
            }
            var list = new List<string>();
            foreach (int j in passable)
            {
                Arg a;
                if (given.TryGetValue(j, out a) && a.Sql != null) list.Add(string.Format("\"{0}\" => ({1})::{2}", names[j], a.Sql, types[j]));
                else if (isProc && modes[j] == "o") list.Add(string.Format("\"{0}\" => null::{1}", names[j], types[j]));
            }
            string sql = string.Format(isProc ? "call \"{0}\".\"{1}\"({2})" : "select * from \"{0}\".\"{1}\"({2})", schema, proc, string.Join(", ", list));
            var outs = new Dictionary<Arg, object>();
            using (var tx = pg.BeginTransaction())
            {
                using (var cmd = Cmd(sql))
                using (var r = cmd.ExecuteReader())
                {
                    if (isProc && r.Read())
                        for (int f = 0; f < r.FieldCount; f++)
                        {
                            int j = Array.IndexOf(names, r.GetName(f));
                            if (j >= 0 && given.ContainsKey(j)) outs[given[j]] = r.IsDBNull(f) ? null : r.GetValue(f);
                        }
                    else if (!isProc && ret != "void" && ret != "refcursor") Send(r);
                }
                var cursors = new List<string>();
                using (var cmd = new NpgsqlCommand("select name from pg_cursors where name <> '' order by name", pg))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) cursors.Add(r.GetString(0));
                foreach (string c in cursors)
                    using (var cmd = new NpgsqlCommand("fetch all from \"" + c.Replace("\"", "\"\"") + "\"", pg))
                    using (var r = cmd.ExecuteReader())
                        Send(r);
                tx.Commit();
            }
            return outs;
        }

        /// <summary>Набор результатов клиенту: COLMETADATA, строки, DONE</summary>
        void Send(NpgsqlDataReader r)
        {
            if (r.FieldCount == 0) return;
            var schema = r.GetColumnSchema();
            // All rows are read into memory before the column metadata goes out, whereas SQL
            // Server streams rows to the client as they are produced.
            var rows = new List<object[]>();
            while (r.Read())
            {
                var row = new object[r.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(row);
            }
            var names = new List<string>();
            var types = new List<TdsType>();
            for (int i = 0; i < r.FieldCount; i++)
            {
                // Unquoted names are folded to lower case by PostgreSQL, so result column names
                // reach the client in lower case; SQL Server keeps the case written in the query
                // or the table definition.
                names.Add(r.GetName(i) == "?column?" ? "" : r.GetName(i));
                types.Add(ColType(schema[i], r.GetFieldType(i), rows, i));
            }
            tds.ResultSet(names, types, rows);
            // The row count is always flagged in DONE. SET NOCOUNT ON has no effect here, while
            // SQL Server leaves the counts out when it is on.
            tds.Done(doneTok, 1, rows.Count, true);
        }

        static TdsType ColType(NpgsqlDbColumn c, Type ft, List<object[]> rows, int i)
        {
            if (ft == typeof(int)) return new TdsType { Type = 0x26, MaxLen = 4 };
            if (ft == typeof(short)) return new TdsType { Type = 0x26, MaxLen = 2 };
            if (ft == typeof(long)) return new TdsType { Type = 0x26, MaxLen = 8 };
            if (ft == typeof(bool)) return new TdsType { Type = 0x68, MaxLen = 1 };
            if (ft == typeof(double)) return new TdsType { Type = 0x6D, MaxLen = 8 };
            if (ft == typeof(float)) return new TdsType { Type = 0x6D, MaxLen = 4 };
            if (ft == typeof(DateTime)) return new TdsType { Type = 0x6F, MaxLen = 8 };
            if (ft == typeof(Guid)) return new TdsType { Type = 0x24, MaxLen = 16 };
            if (ft == typeof(byte[])) return new TdsType { Type = 0xA5, MaxLen = 0xFFFF };
            if (ft == typeof(decimal))
            {
                int scale = c.NumericScale ?? -1;
                if (scale < 0) scale = rows.Select(x => x[i] == null ? 0 : decimal.GetBits((decimal)x[i])[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max();
                // Precision is always reported as 38. Scale comes from the column, or else from
                // the largest scale among the rows, and is capped at 20. A numeric(10,2) column
                // therefore goes out as decimal(38,2), whereas SQL Server reports the declared
                // precision and scale.
                return new TdsType { Type = 0x6A, Prec = 38, Scale = (byte)Math.Min(scale, 20) };
            }
            if (ft != typeof(string)) foreach (object[] x in rows) x[i] = x[i] == null ? null : Convert.ToString(x[i], CultureInfo.InvariantCulture);
            if (c.DataTypeName == "xml") return new TdsType { Type = 0xF1 };
            int size = c.ColumnSize ?? -1;
            bool fixedLen = c.DataTypeName.StartsWith("character") && !c.DataTypeName.StartsWith("character varying");
            return new TdsType { Type = (byte)(fixedLen && size > 0 && size <= 8000 ? 0xAF : 0xA7), MaxLen = size > 0 && size <= 8000 ? size : 0xFFFF };
        }
        #endregion

        #region Типы и параметры
        static string PgType(TdsType t)
        {
            switch (t.Type)
            {
                case 0x26: return t.MaxLen <= 2 ? "smallint" : t.MaxLen == 4 ? "integer" : "bigint";
                case 0x68: return "boolean";
                case 0x6D: return t.MaxLen == 4 ? "real" : "double precision";
                case 0x6A: case 0x6C: return "numeric";
                case 0x6F: return "timestamp";
                case 0x24: return "uuid";
                case 0xA5: case 0xAD: case 0x22: return "bytea";
                case 0xF1: return "xml";
                case 0x23: case 0x63: return "text";
            }
            return t.Plp ? "text" : "varchar";
        }

        static NpgsqlDbType DbType(string type)
        {
            string b = type.Split('(')[0].Trim();
            switch (b)
            {
                case "integer": return NpgsqlDbType.Integer;
                case "smallint": return NpgsqlDbType.Smallint;
                case "bigint": return NpgsqlDbType.Bigint;
                case "boolean": return NpgsqlDbType.Boolean;
                case "numeric": return NpgsqlDbType.Numeric;
                case "double precision": return NpgsqlDbType.Double;
                case "real": return NpgsqlDbType.Real;
                case "timestamp": return NpgsqlDbType.Timestamp;
                case "date": return NpgsqlDbType.Date;
                case "uuid": return NpgsqlDbType.Uuid;
                case "bytea": return NpgsqlDbType.Bytea;
                case "xml": return NpgsqlDbType.Xml;
                case "varchar": case "char": return NpgsqlDbType.Varchar;
            }
            return NpgsqlDbType.Text;
        }

        static object Coerce(object v, string type)
        {
            if (v == null || v is DBNull) return null;
            switch (DbType(type))
            {
                case NpgsqlDbType.Integer: return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Smallint: return Convert.ToInt16(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Bigint: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                // Any string other than "0" and "" becomes true, so "false" turns into true; SQL
                // Server converts 'false' to 0 and rejects other non-numeric strings.
                case NpgsqlDbType.Boolean: return v is string ? (object)((string)v != "0" && (string)v != "") : Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Numeric: return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Double: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Real: return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Timestamp: case NpgsqlDbType.Date: return Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                case NpgsqlDbType.Uuid: return v is Guid ? v : new Guid(v.ToString());
                case NpgsqlDbType.Bytea: return v;
            }
            return v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        string Param(object v, string type)
        {
            ps.Add(new NpgsqlParameter { Value = v ?? DBNull.Value, NpgsqlDbType = DbType(type) });
            return "$" + ps.Count;
        }

        /// <summary>Тип T-SQL в тип PostgreSQL</summary>
        static string MapType(List<Tok> t, ref int i)
        {
            string n = t[i++].L, arg = null;
            if (Is(t, i, "("))
            {
                int j = Match(t, i);
                arg = string.Join(",", t.GetRange(i + 1, j - i - 1).Where(x => x.T != ",").Select(x => x.L));
                i = j + 1;
            }
            int len = arg == null || arg == "max" ? -1 : int.Parse(arg.Split(',')[0]);
            switch (n)
            {
                case "int": case "integer": return "integer";
                // tinyint becomes smallint, so negative values and values above 255 are accepted,
                // which SQL Server rejects for tinyint.
                case "tinyint": case "smallint": return "smallint";
                case "bigint": return "bigint";
                case "bit": return "boolean";
                case "decimal": case "numeric": return arg == null ? "numeric" : "numeric(" + arg + ")";
                case "money": case "smallmoney": return "numeric(19,4)";
                case "float": return "double precision";
                case "real": return "real";
                case "datetime": case "smalldatetime": case "datetime2": return "timestamp";
                case "date": return "date";
                case "char": case "nchar": return "char(" + Math.Max(len, 1) + ")";
                // A varchar with no length becomes unbounded varchar. SQL Server uses a length of
                // 1 in a declaration and 30 in CAST or CONVERT, and truncates longer values to
                // fit.
                case "varchar": case "nvarchar": return len < 0 || len > 10485760 ? (arg == "max" ? "text" : "varchar") : "varchar(" + len + ")";
                case "text": case "ntext": case "sql_variant": return "text";
                case "sysname": return "varchar(128)";
                case "uniqueidentifier": return "uuid";
                // timestamp and rowversion become plain bytea with no automatic value; SQL Server
                // fills such a column on every insert and update.
                case "image": case "varbinary": case "binary": case "timestamp": case "rowversion": return "bytea";
            }
            return arg == null ? n : n + "(" + arg + ")";
        }
        #endregion

        #region Перевод выражений и операторов
        static string Q(string name) { return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\""; }

        /// <summary>Текст оператора T-SQL в текст PostgreSQL: переменные становятся параметрами $n</summary>
        string Tr(List<Tok> t, int a, int b)
        {
            var o = new StringBuilder();
            var limits = new Stack<KeyValuePair<int, string>>();
            int depth = 0, colDepth = -1;
            bool colStart = false, createTable = false;
            Action<string> add = x => { if (o.Length > 0 && o[o.Length - 1] != '.' && x[0] != '.') o.Append(' '); o.Append(x); };
            for (int i = a; i < b; i++)
            {
                Tok k = t[i];
                string l = k.L;
                if (colStart && depth == colDepth && (k.K == 'w' || k.K == 'q'))
                {
                    colStart = false;
                    if (!"constraint primary unique foreign check index".Split(' ').Contains(l))
                    {
                        add(Q(k.T));
                        i++;
                        add(MapType(t, ref i));
                        i--;
                        continue;
                    }
                }
                switch (k.K)
                {
                    case 'v': Var v = Get(k); add(Param(v.Value, v.Type)); continue;
                    case 's': add("'" + k.T.Replace("'", "''") + "'"); continue;
                    case 'n': add(k.T); continue;
                    case 'o':
                        if (l == "(")
                        {
                            depth++;
                            if (createTable) { colDepth = depth; colStart = true; createTable = false; }
                        }
                        else if (l == ")")
                        {
                            while (limits.Count > 0 && limits.Peek().Key == depth) add("limit " + limits.Pop().Value);
                            if (depth-- == colDepth) colDepth = -1;
                        }
                        else if (l == "," && depth == colDepth) colStart = true;
                        add(k.T);
                        continue;
                }
                if (Is(t, i + 1, ".") && k.K != 't')
                {
                    // имя из частей: db..x и db.dbo.x - схема базы, dbo.x - x
                    var quoted = new List<bool>();
                    List<string> parts = Name(t, ref i, quoted);
                    var qs = parts.Select((x, j) => quoted[j] ? Q(x) : x).ToList();
                    i--;
                    if (parts.Count >= 3 && (parts[1] == "" || parts[1].ToLowerInvariant() == "dbo")) { qs.RemoveAt(1); qs[0] = Q(parts[0]); }
                    else if (parts[0].ToLowerInvariant() == "dbo") qs.RemoveAt(0);
                    add(string.Join(".", qs));
                    continue;
                }
                if (k.K != 'w') { add(Q(k.T)); continue; }
                string prev = i > a ? t[i - 1].L : "";
                if (l == "top" && (prev == "select" || prev == "distinct"))
                {
                    int e = Is(t, i + 1, "(") ? Match(t, i + 1) : i + 1;
                    limits.Push(new KeyValuePair<int, string>(depth, Tr(t, i + 1, e + 1)));
                    i = e;
                    // SQL Server accepts TOP n PERCENT, while here it fails with error 102.
                    if (Is(t, i + 1, "percent")) throw new TdsError(102, 15, "TOP PERCENT is not supported.");
                }
                else if ((l == "convert" || l == "cast") && Is(t, i + 1, "("))
                {
                    int e = Match(t, i + 1), j = i + 2, st = -1;
                    string type, expr;
                    if (l == "cast")
                    {
                        int asAt = Enumerable.Range(j, e - j).Last(x => Is(t, x, "as"));
                        expr = Tr(t, j, asAt);
                        j = asAt + 1;
                        type = MapType(t, ref j);
                    }
                    else
                    {
                        type = MapType(t, ref j);
                        List<int[]> rest = Split(t, j + 1, e);
                        expr = Tr(t, rest[0][0], rest[0][1]);
                        if (rest.Count > 1) st = int.Parse(t[rest[1][0]].T);
                    }
                    if (st == 104 && (type == "timestamp" || type == "date")) add(string.Format("to_timestamp({0}, 'DD.MM.YYYY')::{1}", expr, type));
                    else if (st == 104) add(string.Format("to_char({0}, 'DD.MM.YYYY')::{1}", expr, type));
                    else add(string.Format("cast({0} as {1})", expr, type));
                    i = e;
                }
                else if (l == "isnull" && Is(t, i + 1, "(")) add("coalesce");
                else if (l == "insert" && !Is(t, i + 1, "into")) add("insert into");
                else if (l == "delete" && !Is(t, i + 1, "from")) add("delete from");
                else if (l == "create" && Is(t, i + 1, "table"))
                {
                    add(i + 2 < b && t[i + 2].K == 't' ? "create temp table" : "create table");
                    createTable = true;
                    i++;
                }
                else if (l == "identity")
                {
                    string seed = "";
                    if (Is(t, i + 1, "("))
                    {
                        List<int[]> p = Split(t, i + 2, Match(t, i + 1));
                        seed = string.Format(" (start with {0} increment by {1})", Tr(t, p[0][0], p[0][1]), p.Count > 1 ? Tr(t, p[1][0], p[1][1]) : "1");
                        i = Match(t, i + 1);
                    }
                    add("generated by default as identity" + seed);
                }
                else add(k.T);
            }
            while (limits.Count > 0) add("limit " + limits.Pop().Value);
            return o.ToString();
        }
        #endregion
    }
}
