// Stand-in for SQL Server: runs T-SQL batches on one SQLite connection. Plain statements are rewritten
// (Sql.Rewrite) and handed to SQLite; the compound shapes the program sends (DECLARE/SET/IF/ELSE/BEGIN..END,
// MERGE, stored procedures, CREATE of tables, views, procedures and inline functions) are interpreted here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStub
{
    sealed class Var
    {
        public SqlType Type; public object Value;
        public Var(SqlType type, object value) { Type = type; Value = value; }
    }

    /// <summary>One statement's answer: a result set (Cols, Rows of CLR values) or a row count (Count, -1 = none).</summary>
    sealed class Output
    {
        public List<(string Name, SqlType Type)> Cols; public List<object[]> Rows;
        public long Count = -1; public ushort Cmd;
    }

    sealed class Session : IDisposable, ICatalog
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly StringComparer IC = StringComparer.OrdinalIgnoreCase;
        readonly SqliteConnection conn;
        readonly sqlite3 db;
        readonly Dictionary<string, object> cache = new(IC);
        Dictionary<string, Var> vars = new(IC);

        public Session(string dbPath)
        {
            conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
            conn.Open();
            db = conn.Handle;
            // SQL Server's CI collation: case-insensitive beyond ASCII, trailing spaces ignored.
            conn.CreateCollation("NOCASE", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), Inv, CompareOptions.IgnoreCase));
            // binary_checksum here is the hash computed by Checksum below, so its values never
            // match SQL Server's BINARY_CHECKSUM for the same data; only comparisons between
            // values computed here mean anything.
            conn.CreateFunction("binary_checksum", (object[] a) => Checksum(a), true);
            conn.CreateFunction("lower", (object v) => v is string s ? s.ToLowerInvariant() : v, true);
            conn.CreateFunction("upper", (object v) => v is string s ? s.ToUpperInvariant() : v, true);
            Run("PRAGMA busy_timeout=30000");
            Run("PRAGMA journal_mode=WAL");
            Run("CREATE TABLE IF NOT EXISTS _tsql_objects (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
        }

        public void Dispose() => conn.Dispose();

        public bool InTran => raw.sqlite3_get_autocommit(db) == 0;

        /// <summary>BEGIN / COMMIT / ROLLBACK of the transaction-manager requests.</summary>
        public void Tran(string what)
        {
            if (what != "ROLLBACK" || InTran) Run(what);
        }

        /// <summary>Runs one batch; params are the RPC parameters (names with '@').</summary>
        public void Batch(string text, Dictionary<string, Var> prms, List<Output> outs)
        {
            cache.Clear();
            vars = prms ?? new(IC);
            var t = Sql.Lex(text);
            for (int i = 0; i < t.Count;) i = Stmt(t, i, true, outs);
        }

        // ---------------------------------------------------------------- statements

        static readonly string[] StmtWords = { "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "WITH", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END",
            "EXEC", "EXECUTE", "RETURN", "PRINT", "CREATE", "DROP", "ALTER", "TRUNCATE" };

        int Stmt(List<Tok> t, int i, bool run, List<Output> outs)
        {
            while (i < t.Count && t[i].Is(";")) i++;
            if (i >= t.Count) return i;
            if (t[i].Is("IF"))
            {
                int e = Sql.Find(t, i + 1, x => x.IsAny(StmtWords));
                bool c = run && Cond(t.GetRange(i + 1, e - i - 1));
                i = Stmt(t, e, run && c, outs);
                int j = i;
                while (j < t.Count && t[j].Is(";")) j++;
                return j < t.Count && t[j].Is("ELSE") ? Stmt(t, j + 1, run && !c, outs) : i;
            }
            if (t[i].Is("BEGIN") && !(i + 1 < t.Count && t[i + 1].IsAny("TRAN", "TRANSACTION")))
            {
                for (i++; i < t.Count && !t[i].Is("END");) { i = Stmt(t, i, run, outs); while (i < t.Count && t[i].Is(";")) i++; }
                return i + 1;
            }
            int end = StmtEnd(t, i);
            if (run) Simple(t.GetRange(i, end - i), outs);
            return end;
        }

        /// <summary>Where the statement starting at i ends: at ';' or at the keyword that starts the next one.</summary>
        static int StmtEnd(List<Tok> t, int i)
        {
            string verb = t[i].Text.ToUpperInvariant();
            if (verb == "CREATE" && i + 1 < t.Count && t[i + 1].IsAny("VIEW", "PROC", "PROCEDURE", "FUNCTION", "TRIGGER")) return t.Count;
            bool with = verb == "WITH", set = false, src = false;
            int cases = 0;
            for (int j = i + 1; j < t.Count; j++)
            {
                var x = t[j];
                if (x.Is("(")) { j = Sql.Match(t, j); continue; }
                if (x.Is(";")) return j;
                if (x.Kind != K.Ident || x.Quoted) continue;
                if (x.Is("CASE")) { cases++; continue; }
                if (cases > 0) { if (x.Is("END")) cases--; continue; }
                if (verb == "MERGE") continue;
                string w = x.Text.ToUpperInvariant();
                if (w == "SELECT" && t[j - 1].IsAny("UNION", "ALL", "EXCEPT", "INTERSECT")) continue;
                if (with && w is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE") { verb = w; with = false; continue; }
                if (verb == "INSERT" && !src && w is "SELECT" or "VALUES") { src = true; continue; }
                if (verb == "UPDATE" && !set && w == "SET") { set = true; continue; }
                if (StmtWords.Contains(w)) return j;
            }
            return t.Count;
        }

        /// <summary>
        /// PRINT and RETURN do nothing here: PRINT sends no message, and RETURN does not leave the
        /// batch or procedure, so the statements after it still run, unlike in SQL Server.
        /// </summary>
        void Simple(List<Tok> s, List<Output> outs)
        {
            var v = s[0];
            if (v.Is("DECLARE"))
            {
                foreach (var d in Sql.Split(s.GetRange(1, s.Count - 1)))
                {
                    int eq = Sql.Find(d, 1, x => x.Is("="));
                    var type = SqlType.Parse(Sql.Join(d.GetRange(1, eq - 1)));
                    vars[d[0].Text] = new Var(type, eq < d.Count ? Coerce(type, Scalar(d.GetRange(eq + 1, d.Count - eq - 1))) : null);
                }
            }
            else if (v.Is("SET"))
            {
                if (s.Count > 3 && s[1].Kind == K.Var && s[2].Is("="))
                {
                    var x = GetVar(s[1].Text);
                    x.Value = Coerce(x.Type, Scalar(s.GetRange(3, s.Count - 3)));
                }
            }
            else if (v.IsAny("PRINT", "RETURN")) { }
            else if (v.IsAny("EXEC", "EXECUTE") || v.IsName)
            {
                int i = v.IsName ? 0 : 1;
                while (i + 1 < s.Count && s[i + 1].Is(".")) i += 2;
                var args = new Dictionary<string, Var>(IC);
                int n = 0;
                foreach (var a in i + 1 < s.Count ? Sql.Split(s.GetRange(i + 1, s.Count - i - 1)) : new())
                {
                    bool named = a.Count > 2 && a[0].Kind == K.Var && a[1].Is("=");
                    var e = named ? a.GetRange(2, a.Count - 2) : a;
                    args[named ? a[0].Text : "#" + n++] = new Var(null, e.Count == 1 && e[0].Kind == K.Ident ? e[0].Name : Scalar(e));
                }
                Proc(s[i].Name, args, outs);
            }
            else if (v.Is("CREATE")) Create(s, outs);
            else if (v.Is("MERGE") || v.Is("WITH") && Sql.Find(s, 0, x => x.Is("MERGE")) < s.Count) Merge(Sql.Rewrite(s, this), outs);
            else Query(Sql.Rewrite(s, this), outs);
        }

        Var GetVar(string name) => vars.TryGetValue(name, out var x) ? x : throw new SqlError($"Must declare the scalar variable \"{name}\".");

        bool Cond(List<Tok> e) => Scalar(Sql.Lex("CASE WHEN").Concat(e).Concat(Sql.Lex("THEN 1 ELSE 0 END")).ToList()) is long l && l == 1;

        object Scalar(List<Tok> e)
        {
            var rows = Run("SELECT " + Sql.Join(Sql.Rewrite(e, this)));
            return rows.Count > 0 ? rows[0][0] : null;
        }

        /// <summary>Runs a stored procedure from _tsql_objects with the given arguments (named '@p' or positional '#n').</summary>
        public void Proc(string name, Dictionary<string, Var> args, List<Output> outs)
        {
            var t = Object(name);
            int i = t?.FindIndex(x => x.IsAny("PROC", "PROCEDURE")) ?? -1;
            if (i < 0) throw new SqlError($"Could not find stored procedure '{name}'.");
            i += 2;
            while (t[i].Is(".")) i += 2;
            int a = Sql.Find(t, i, x => x.Is("AS"));
            var ps = t.GetRange(i, a - i).Where(x => !x.IsAny("(", ")")).ToList();
            var local = new Dictionary<string, Var>(IC);
            int n = 0;
            foreach (var p in Sql.Split(ps).Where(p => p.Count > 1))
            {
                int eq = Sql.Find(p, 1, x => x.Is("="));
                var type = SqlType.Parse(Sql.Join(p.GetRange(1, eq - 1)));
                var val = args.TryGetValue(p[0].Text, out var x) || args.TryGetValue("#" + n, out x) ? x.Value
                    : eq < p.Count ? Scalar(p.GetRange(eq + 1, p.Count - eq - 1)) : null;
                local[p[0].Text] = new Var(type, Coerce(type, val));
                n++;
            }
            var saved = vars;
            vars = local;
            try { for (a++; a < t.Count;) a = Stmt(t, a, true, outs); }
            finally { vars = saved; }
        }

        void Create(List<Tok> s, List<Output> outs)
        {
            s = s.Where(x => !x.IsAny("CLUSTERED", "NONCLUSTERED")).ToList();
            if (s[1].IsAny("PROC", "PROCEDURE", "FUNCTION"))
            {
                int i = 2;
                while (s[i + 1].Is(".")) i += 2;
                // CREATE PROCEDURE and CREATE FUNCTION only store the text, which is parsed when
                // it runs, and INSERT OR REPLACE overwrites an object that already has the name,
                // whereas SQL Server checks the syntax on creation and fails when the name already
                // exists.
                Run($"INSERT OR REPLACE INTO _tsql_objects VALUES ('{s[i].Name}', '{Sql.Join(s).Replace("'", "''")}')");
                cache.Clear();
            }
            else if (s[1].Is("TABLE")) Run(CreateTable(s));
            else Run(Sql.Join(Sql.Rewrite(s, this)));
            outs.Add(new Output());
        }

        /// <summary>CREATE TABLE: IDENTITY → INTEGER PRIMARY KEY AUTOINCREMENT, text columns COLLATE NOCASE (SQL Server's
        /// case-insensitive collation); the declared T-SQL types stay, so SQLite reports them as the column's decltype.</summary>
        string CreateTable(List<Tok> s)
        {
            int p = s.FindIndex(x => x.Is("(")), q = Sql.Match(s, p);
            var defs = new List<string>();
            string identity = null;
            foreach (var d in Sql.Split(s.GetRange(p + 1, q - p - 1)))
            {
                if (d[0].IsAny("CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK"))
                {
                    if (identity == null || !d.Any(x => x.Is("PRIMARY"))) defs.Add(Sql.Join(Sql.Rewrite(d, this)));
                    continue;
                }
                int te = d.Count > 2 && d[2].Is("(") ? Sql.Match(d, 2) + 1 : 2;
                var rest = d.GetRange(te, d.Count - te);
                int id = rest.FindIndex(x => x.Is("IDENTITY"));
                if (id >= 0)
                {
                    identity = d[0].Text;
                    // The IDENTITY seed and increment are dropped, so AUTOINCREMENT numbers rows
                    // from 1 in steps of 1, whatever IDENTITY(seed, increment) declared.
                    rest.RemoveRange(id, id + 1 < rest.Count && rest[id + 1].Is("(") ? Sql.Match(rest, id + 1) - id + 1 : 1);
                    rest = rest.Where(x => !x.IsAny("PRIMARY", "KEY")).ToList();
                    defs.Add($"{d[0].Text} INTEGER PRIMARY KEY AUTOINCREMENT {Sql.Join(Sql.Rewrite(rest, this))}");
                    continue;
                }
                var type = d.GetRange(1, te - 1);
                string coll = SqlType.Parse(Sql.Join(type))?.Name is "nvarchar" or "uniqueidentifier" ? " COLLATE NOCASE " : " ";
                defs.Add(d[0].Text + " " + Sql.Join(Sql.Rewrite(type, this)) + coll + Sql.Join(Sql.Rewrite(rest, this)));
            }
            return $"CREATE TABLE {Sql.Join(Sql.Rewrite(s.GetRange(2, p - 2), this))} ({string.Join(", ", defs)})";
        }

        /// <summary>MERGE (target a table or a CTE "SELECT * FROM T WHERE w") as DELETE + UPDATE + INSERT over the
        /// source materialised in a temporary table.</summary>
        void Merge(List<Tok> t, List<Output> outs)
        {
            var ctes = new Dictionary<string, List<Tok>>(IC);
            int i = 0;
            if (t[0].Is("WITH"))
                for (i = 1; ; i++)
                {
                    string name = t[i].Name;
                    int j = Sql.Match(t, i + 2);
                    var body = t.GetRange(i + 3, j - i - 3);
                    while (body[0].Is("(") && Sql.Match(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
                    ctes[name] = body;
                    i = j + 1;
                    if (!t[i].Is(",")) break;
                }
            i++;
            if (t[i].Is("INTO")) i++;
            string table = t[i++].Name, where = "1";
            if (t[i].Is("AS")) i++;
            string ta = t[i++].Name;
            if (ctes.TryGetValue(table, out var cte))
            {
                int f = cte.FindIndex(x => x.Is("FROM")), w = Sql.Find(cte, f, x => x.Is("WHERE"));
                table = cte[f + 1].Name;
                if (w < cte.Count) where = Sql.Join(cte.GetRange(w + 1, cte.Count - w - 1));
            }
            i++; // USING
            string source;
            if (t[i].Is("(")) { int j = Sql.Match(t, i); source = Sql.Join(t.GetRange(i + 1, j - i - 1)); i = j + 1; }
            else source = "SELECT * FROM " + t[i++].Text;
            if (t[i].Is("AS")) i++;
            string sa = t[i++].Name;
            int on = ++i;
            i = Sql.Find(t, i, x => x.Is("WHEN"));
            string cond = Sql.Join(t.GetRange(on, i - on));
            var clauses = new List<List<Tok>>();
            while (i < t.Count && t[i].Is("WHEN"))
            {
                int j = Sql.Find(t, i + 1, x => x.Is("WHEN") || x.Is(";"));
                clauses.Add(t.GetRange(i + 1, j - i - 1));
                i = j;
            }
            Run("DROP TABLE IF EXISTS temp._merge_src");
            Run("CREATE TEMP TABLE _merge_src AS " + source);
            long before = raw.sqlite3_total_changes(db);
            string src = $"_merge_src AS {sa}", tgt = $"{table} AS {ta}";
            bool BySource(List<Tok> c) => c.Take(c.FindIndex(x => x.Is("THEN"))).Any(x => x.Is("SOURCE"));
            foreach (var c in clauses.OrderBy(c => BySource(c) ? 0 : c[0].Is("NOT") ? 2 : 1))
            {
                int th = c.FindIndex(x => x.Is("THEN")), and = c.FindIndex(x => x.Is("AND"));
                string extra = and >= 0 && and < th ? Sql.Join(c.GetRange(and + 1, th - and - 1)) : "1";
                var act = c.GetRange(th + 1, c.Count - th - 1);
                string sets = act[0].Is("UPDATE") ? string.Join(", ", Sql.Split(act.GetRange(2, act.Count - 2))
                    .Select(a => { int e = a.FindIndex(x => x.Is("=")); return a[e - 1].Text + " = " + Sql.Join(a.GetRange(e + 1, a.Count - e - 1)); })) : null;
                if (BySource(c))
                    Run((sets == null ? $"DELETE FROM {tgt}" : $"UPDATE {tgt} SET {sets}") + $" WHERE ({where}) AND ({extra}) AND NOT EXISTS (SELECT 1 FROM {src} WHERE {cond})");
                else if (c[0].Is("NOT"))
                {
                    int v = act.FindIndex(x => x.Is("VALUES"));
                    Run($"INSERT INTO {table} {Sql.Join(act.GetRange(1, v - 1))} SELECT {Sql.Join(act.GetRange(v + 2, act.Count - v - 3))} FROM {src} " +
                        $"WHERE ({extra}) AND NOT EXISTS (SELECT 1 FROM {tgt} WHERE ({where}) AND ({cond}))");
                }
                else if (sets != null) Run($"UPDATE {tgt} SET {sets} FROM {src} WHERE ({where}) AND ({cond}) AND ({extra})");
                else Run($"DELETE FROM {tgt} WHERE ({where}) AND EXISTS (SELECT 1 FROM {src} WHERE ({cond}) AND ({extra}))");
            }
            outs.Add(new Output { Count = raw.sqlite3_total_changes(db) - before, Cmd = 0xC5 });
            Run("DROP TABLE temp._merge_src");
        }

        /// <summary>Runs one rewritten statement; a SELECT becomes a result set typed as SQL Server would type it.</summary>
        void Query(List<Tok> rw, List<Output> outs)
        {
            var st = Prepare(Sql.Join(rw));
            try
            {
                int n = raw.sqlite3_column_count(st);
                long before = raw.sqlite3_total_changes(db);
                var rows = Step(st, n);
                if (n == 0)
                {
                    var verb = rw[0].Is("WITH") ? rw.FirstOrDefault(x => x.IsAny("INSERT", "UPDATE", "DELETE")) ?? rw[0] : rw[0];
                    ushort cmd = verb.Is("INSERT") ? (ushort)0xC3 : verb.Is("DELETE") ? (ushort)0xC4 : verb.Is("UPDATE") ? (ushort)0xC5 : (ushort)0;
                    outs.Add(new Output { Count = cmd != 0 ? raw.sqlite3_total_changes(db) - before : -1, Cmd = cmd });
                    return;
                }
                List<(string Name, Func<SqlType> Type)> an = null;
                try { an = Sql.Columns(rw, this); } catch (Exception) { }
                if (an?.Count != n) an = null;
                var cols = new List<(string, SqlType)>();
                for (int i = 0; i < n; i++)
                {
                    SqlType type = SqlType.Parse(raw.sqlite3_column_decltype(st, i).utf8_to_string());
                    if (type == null && an != null) try { type = an[i].Type(); } catch (Exception) { }
                    type ??= FromValues(rows, i);
                    cols.Add((an?[i].Name ?? raw.sqlite3_column_name(st, i).utf8_to_string(), type));
                    foreach (var r in rows) r[i] = ToClr(type, r[i]);
                }
                outs.Add(new Output { Cols = cols, Rows = rows });
            }
            finally { st.Dispose(); }
        }

        static SqlType FromValues(List<object[]> rows, int i)
        {
            var vs = rows.Select(r => r[i]).Where(v => v != null).ToList();
            if (vs.Any(v => v is string)) return new("nvarchar");
            if (vs.Any(v => v is byte[])) return new("varbinary");
            if (vs.Any(v => v is double)) return new("float");
            return new(vs.Any(v => (long)v is < int.MinValue or > int.MaxValue) ? "bigint" : "int");
        }

        // ---------------------------------------------------------------- SQLite

        List<object[]> Run(string sql)
        {
            var st = Prepare(sql);
            try { return Step(st, raw.sqlite3_column_count(st)); }
            finally { st.Dispose(); }
        }

        sqlite3_stmt Prepare(string sql)
        {
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt st) != raw.SQLITE_OK)
                throw new SqlError(raw.sqlite3_errmsg(db).utf8_to_string());
            for (int p = 1; p <= raw.sqlite3_bind_parameter_count(st); p++)
            {
                string name = raw.sqlite3_bind_parameter_name(st, p).utf8_to_string();
                if (!vars.TryGetValue(name, out var x)) { st.Dispose(); throw new SqlError($"Must declare the scalar variable \"{name}\"."); }
                switch (x.Value)
                {
                    case null: raw.sqlite3_bind_null(st, p); break;
                    case long l: raw.sqlite3_bind_int64(st, p, l); break;
                    case double d: raw.sqlite3_bind_double(st, p, d); break;
                    // Decimal parameters are bound as double, so digits beyond double precision
                    // are lost, where SQL Server's decimal keeps the value exact.
                    case decimal m: raw.sqlite3_bind_double(st, p, (double)m); break;
                    case byte[] b: raw.sqlite3_bind_blob(st, p, b); break;
                    default: raw.sqlite3_bind_text(st, p, Convert.ToString(x.Value, Inv)); break;
                }
            }
            return st;
        }

        List<object[]> Step(sqlite3_stmt st, int n)
        {
            var rows = new List<object[]>();
            for (int rc; (rc = raw.sqlite3_step(st)) != raw.SQLITE_DONE;)
            {
                if (rc != raw.SQLITE_ROW) throw new SqlError(raw.sqlite3_errmsg(db).utf8_to_string());
                var r = new object[n];
                for (int i = 0; i < n; i++)
                    r[i] = raw.sqlite3_column_type(st, i) switch
                    {
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                        raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                        raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                        _ => null
                    };
                rows.Add(r);
            }
            return rows;
        }

        // ---------------------------------------------------------------- catalog (ICatalog)

        public SqlType VarType(string name) => vars.TryGetValue(name, out var x) ? x.Type : null;

        List<Tok> Object(string name)
        {
            if (!cache.TryGetValue("obj:" + name, out var o))
                cache["obj:" + name] = o = Run($"SELECT body FROM _tsql_objects WHERE name = '{name.Replace("'", "''")}'")
                    .Select(r => Sql.Lex((string)r[0])).FirstOrDefault();
            return (List<Tok>)o;
        }

        public (List<string> Params, List<Tok> Body) Function(string name)
        {
            var t = Object(name);
            int f = t?.FindIndex(x => x.Is("FUNCTION")) ?? -1;
            if (f < 0) return (null, null);
            int p = t.FindIndex(f, x => x.Is("(")), r = t.FindIndex(x => x.Is("RETURN"));
            var body = t.GetRange(r + 1, t.Count - r - 1);
            while (body[0].Is("(") && Sql.Match(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
            return (t.GetRange(p, Sql.Match(t, p) - p).Where(x => x.Kind == K.Var).Select(x => x.Text).ToList(), body);
        }

        public List<(string Name, string Decl)> TableColumns(string name)
        {
            if (!cache.TryGetValue("tab:" + name, out var o))
                cache["tab:" + name] = o = Run($"PRAGMA table_info('{name.Replace("'", "''")}')").Select(r => ((string)r[1], (string)r[2])).ToList();
            return (List<(string, string)>)o;
        }

        public List<Tok> ViewSelect(string name)
        {
            if (!cache.TryGetValue("view:" + name, out var o))
            {
                var t = Run($"SELECT sql FROM sqlite_master WHERE type = 'view' AND name = '{name.Replace("'", "''")}' COLLATE NOCASE")
                    .Select(r => Sql.Lex((string)r[0])).FirstOrDefault();
                int a = t == null ? 0 : Sql.Find(t, 0, x => x.Is("AS"));
                cache["view:" + name] = o = t?.GetRange(a + 1, t.Count - a - 1);
            }
            return (List<Tok>)o;
        }

        // ---------------------------------------------------------------- values

        /// <summary>Deterministic 32-bit checksum of the arguments (integral REALs hash like integers).</summary>
        static long Checksum(object[] a)
        {
            uint h = 0;
            foreach (var v in a)
            {
                ulong x = 14695981039346656037;
                void Mix(ulong b) { x = (x ^ b) * 1099511628211; }
                switch (v)
                {
                    case null: Mix(0x5A5A); break;
                    case long l: Mix((ulong)l); break;
                    case double d: Mix(d == Math.Floor(d) && Math.Abs(d) < 9e18 ? (ulong)(long)d : (ulong)BitConverter.DoubleToInt64Bits(d)); break;
                    case string s: foreach (char c in s) Mix(c); break;
                    case byte[] b: foreach (byte c in b) Mix(c); break;
                }
                h = (h << 4 | h >> 28) ^ (uint)(x ^ x >> 32);
            }
            return (int)h;
        }

        /// <summary>A value assigned to a variable of the given type, in SQLite's storage form.</summary>
        static object Coerce(SqlType t, object v)
        {
            if (v == null || t == null) return v;
            switch (t.Name)
            {
                case "bit": return Convert.ToDouble(v is string s0 ? double.Parse(s0, Inv) : v, Inv) != 0 ? 1L : 0L;
                case "int": case "tinyint": case "smallint": case "bigint":
                    // A string such as '1.5' assigned to an int variable becomes 1 here, where SQL
                    // Server fails the conversion.
                    return v is string s ? (long)double.Parse(s, Inv) : Convert.ToInt64(v is double d ? Math.Truncate(d) : v, Inv);
                case "decimal": case "float": return v is string s2 ? double.Parse(s2, Inv) : v;
                // No nvarchar(n) length is applied, so a longer string is kept whole, where SQL
                // Server truncates a value assigned to a shorter variable.
                case "nvarchar": case "datetime": case "uniqueidentifier": return v is string ? v : Convert.ToString(v, Inv);
                default: return v;
            }
        }

        /// <summary>A SQLite value as the CLR value of the SQL Server type sent in TDS.</summary>
        static object ToClr(SqlType t, object v)
        {
            if (v == null) return null;
            try
            {
                double D() => v is string s ? double.Parse(s, NumberStyles.Float, Inv) : Convert.ToDouble(v, Inv);
                long L() => v is long l ? l : checked((long)D());
                switch (t.Name)
                {
                    case "int": return checked((int)L());
                    case "tinyint": return checked((byte)L());
                    case "smallint": return checked((short)L());
                    case "bigint": return L();
                    case "bit": return D() != 0;
                    case "float": return D();
                    case "decimal":
                        decimal m = v is long l2 ? l2 : v is string s2 ? decimal.Parse(s2, NumberStyles.Float, Inv) : (decimal)D();
                        return Math.Round(m, t.Scale, MidpointRounding.AwayFromZero);
                    case "datetime": return v is string ds ? DateTime.Parse(ds, Inv) : DateTime.FromOADate(D());
                    case "uniqueidentifier": return v is byte[] g ? new Guid(g) : Guid.Parse((string)v);
                    case "varbinary": return v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
                    default: return v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, Inv);
                }
            }
            catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
            {
                throw new SqlError($"Conversion failed when converting the value '{v}' to data type {t.Name}.");
            }
        }
    }
}
