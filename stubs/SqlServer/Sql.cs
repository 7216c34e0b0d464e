// Stand-in for SQL Server: T-SQL tokens, their rewrite into SQLite's dialect, and the SQL Server type
// of each result column (from the declared column types and from the select-list expressions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
    enum K { Ident, Str, Num, Var, Op }

    sealed class Tok
    {
        public readonly K Kind; public readonly string Text; public readonly bool Quoted;
        public Tok(K kind, string text, bool quoted = false) { Kind = kind; Text = text; Quoted = quoted; }
        public string Name => Quoted ? Text.Substring(1, Text.Length - 2) : Text;
        public bool Is(string s) => !Quoted && Kind is K.Ident or K.Op && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
        public bool IsAny(params string[] s) => s.Any(Is);
        public bool IsName => Kind == K.Ident && (Quoted || !Sql.Keywords.Contains(Text));
        public override string ToString() => Text;
    }

    /// <summary>A SQL Server data type as sent in TDS: name (int, tinyint, smallint, bigint, bit, decimal, float,
    /// datetime, nvarchar, varbinary, uniqueidentifier) with precision and scale for decimal.</summary>
    sealed record SqlType(string Name, byte Prec = 0, byte Scale = 0)
    {
        /// <summary>
        /// Several distinct SQL Server types fold together here, unlike SQL Server: date and
        /// datetime2 become datetime, money becomes decimal(19,4), real becomes float, and varchar,
        /// char and text become nvarchar.
        /// </summary>
        static readonly string[] Order = { "varbinary", "nvarchar", "uniqueidentifier", "bit", "tinyint", "smallint", "int", "bigint", "decimal", "float", "datetime" };
        public int Rank => Array.IndexOf(Order, Name);
        public bool IsText => Name == "nvarchar";

        public static SqlType Parse(string decl)
        {
            if (string.IsNullOrWhiteSpace(decl)) return null;
            var t = Sql.Lex(decl);
            var a = t.Where(x => x.Kind == K.Num).Select(x => (byte)Math.Min(38, int.Parse(x.Text))).ToArray();
            switch (t[0].Name.ToLowerInvariant())
            {
                case "int": case "integer": return new("int");
                case "tinyint": case "smallint": case "bigint": case "bit": case "uniqueidentifier": return new(t[0].Name.ToLowerInvariant());
                case "decimal": case "numeric": return new("decimal", a.Length > 0 ? a[0] : (byte)18, a.Length > 1 ? a[1] : (byte)0);
                case "money": return new("decimal", 19, 4);
                case "float": case "real": case "double": return new("float");
                case "datetime": case "datetime2": case "smalldatetime": case "date": return new("datetime");
                // Declared lengths are dropped, so every character column is typed as plain
                // nvarchar, whereas SQL Server keeps the length and tells varchar from nvarchar.
                case "nvarchar": case "varchar": case "nchar": case "char": case "text": case "ntext": case "sysname": return new("nvarchar");
                case "varbinary": case "binary": case "image": case "blob": return new("varbinary");
                default: return null;
            }
        }

        /// <summary>The type of a binary arithmetic expression, by SQL Server's type precedence.</summary>
        public static SqlType Combine(SqlType a, SqlType b, string op = "+")
        {
            if (a == null || b == null) return a ?? b;
            var hi = a.Rank >= b.Rank ? a : b;
            // Decimal results here always report precision 38. SQL Server instead derives the
            // precision from the operands' precisions and scales.
            if (hi.Name != "decimal") return hi.Name is "bit" or "tinyint" or "smallint" && op != "case" ? new("int") : hi;
            int sa = a.Name == "decimal" ? a.Scale : 0, sb = b.Name == "decimal" ? b.Scale : 0;
            // For division this uses a scale of max(6, left scale). SQL Server also counts the
            // right operand's precision, so decimal(10,2) / decimal(5,1) gets scale 6 here but a
            // larger scale there.
            return new("decimal", 38, (byte)Math.Min(38, op == "*" ? sa + sb : op == "/" ? Math.Max(6, sa) : Math.Max(sa, sb)));
        }
    }

    /// <summary>What the rewriter and the typer need from the session: variable types, inline table functions
    /// and the catalog.</summary>
    interface ICatalog
    {
        SqlType VarType(string name);
        (List<string> Params, List<Tok> Body) Function(string name);
        List<(string Name, string Decl)> TableColumns(string name);
        List<Tok> ViewSelect(string name);
    }

    static class Sql
    {
        public static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "as", "on", "join", "left", "right", "inner", "outer", "full", "cross", "natural",
            "group", "by", "having", "order", "limit", "union", "except", "intersect", "all", "distinct", "case", "when", "then", "else", "end",
            "in", "is", "null", "like", "exists", "between", "insert", "into", "values", "update", "set", "delete", "with", "using", "window",
            "over", "partition", "asc", "desc", "top", "if", "begin", "declare", "exec", "execute", "merge", "return", "print", "create",
            "drop", "alter", "go", "for", "unpivot", "pivot", "collate"
        };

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
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if (c == '\'' || (c is 'N' or 'n') && i + 1 < n && s[i + 1] == '\'')
                {
                    if (c != '\'') st = ++i;
                    for (i++; i < n; i++) if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i++; else break; }
                    i = Math.Min(i + 1, n);
                    r.Add(new Tok(K.Str, s[st..i]));
                }
                else if (c is '[' or '"')
                {
                    int e = s.IndexOf(c == '[' ? ']' : '"', i + 1);
                    i = e < 0 ? n : e + 1;
                    r.Add(new Tok(K.Ident, s[st..i], true));
                }
                else if (char.IsLetter(c) || c is '_' or '#' or '@')
                {
                    for (i++; i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$' or '@'); i++) { }
                    r.Add(new Tok(c == '@' ? K.Var : K.Ident, s[st..i]));
                }
                else if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    for (i++; i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.' || s[i] is '+' or '-' && s[i - 1] is 'e' or 'E' && !s[st..i].StartsWith("0x")); i++) { }
                    r.Add(new Tok(K.Num, s[st..i]));
                }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : "";
                    if (two is "<>" or "!=" or ">=" or "<=" or "||") { r.Add(new Tok(K.Op, two)); i += 2; }
                    else { r.Add(new Tok(K.Op, c.ToString())); i++; }
                }
            }
            return r;
        }

        public static string Join(IEnumerable<Tok> t)
        {
            var sb = new StringBuilder();
            Tok prev = null;
            foreach (var x in t)
            {
                if (prev != null && prev.Text != "." && x.Text != "." && !(x.Text == "(" && prev.Kind == K.Ident)) sb.Append(' ');
                sb.Append(x.Text);
                prev = x;
            }
            return sb.ToString();
        }

        /// <summary>Index of the parenthesis closing the one at i.</summary>
        public static int Match(List<Tok> t, int i)
        {
            for (int d = 0; i < t.Count; i++)
                if (t[i].Text == "(" && t[i].Kind == K.Op) d++;
                else if (t[i].Text == ")" && t[i].Kind == K.Op && --d == 0) return i;
            throw new SqlError("Incorrect syntax: missing ')'.");
        }

        static int MatchBack(List<Tok> t, int i)
        {
            for (int d = 0; i >= 0; i--)
                if (t[i].Text == ")" && t[i].Kind == K.Op) d++;
                else if (t[i].Text == "(" && t[i].Kind == K.Op && --d == 0) return i;
            return 0;
        }

        /// <summary>Index of the END closing the CASE at i (or the last token).</summary>
        static int CaseEnd(List<Tok> t, int i)
        {
            for (int d = 0; i < t.Count; i++)
                if (t[i].Is("CASE")) d++;
                else if (t[i].Is("END") && --d == 0) return i;
            return t.Count - 1;
        }

        /// <summary>Index of the first token at parenthesis depth 0 from i that satisfies f, or t.Count.</summary>
        public static int Find(List<Tok> t, int i, Func<Tok, bool> f)
        {
            for (; i < t.Count; i++)
                if (t[i].Text == "(" && t[i].Kind == K.Op) i = Match(t, i);
                else if (f(t[i])) return i;
            return t.Count;
        }

        public static List<List<Tok>> Split(List<Tok> t, string sep = ",")
        {
            var r = new List<List<Tok>>();
            for (int i = 0; i <= t.Count;)
            {
                int j = Find(t, i, x => x.Text == sep && x.Kind == K.Op);
                r.Add(t.GetRange(i, j - i));
                i = j + 1;
            }
            return r;
        }

        static List<Tok> L(params object[] parts)
        {
            var r = new List<Tok>();
            foreach (var p in parts) r.AddRange(p as List<Tok> ?? Lex((string)p));
            return r;
        }

        // ---------------------------------------------------------------- rewrite T-SQL → SQLite

        static readonly Dictionary<string, string> DateUnits = new(StringComparer.OrdinalIgnoreCase)
        {
            ["year"] = "years", ["yy"] = "years", ["yyyy"] = "years", ["month"] = "months", ["mm"] = "months", ["m"] = "months",
            ["day"] = "days", ["dd"] = "days", ["d"] = "days", ["hour"] = "hours", ["hh"] = "hours", ["minute"] = "minutes",
            ["mi"] = "minutes", ["n"] = "minutes", ["second"] = "seconds", ["ss"] = "seconds", ["s"] = "seconds"
        };

        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        /// <summary>Rewrites one statement (or expression) from T-SQL into SQLite's dialect.</summary>
        public static List<Tok> Rewrite(List<Tok> src, ICatalog cat)
        {
            var o = new List<Tok>();
            List<Tok> limit = null;
            bool forXml = false, dbo = false;
            for (int i = 0; i < src.Count; i++)
            {
                var t = src[i];
                bool afterDbo = dbo; dbo = false;
                Tok next = i + 1 < src.Count ? src[i + 1] : null;
                if (t.Kind == K.Ident && t.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase) && next?.Text == ".") { i++; dbo = true; continue; }
                if (t.Is("(") && next != null && next.Is("max") && i + 2 < src.Count && src[i + 2].Is(")")) { i += 2; continue; }
                if (t.Is("("))
                {
                    int j = Match(src, i);
                    o.Add(t); o.AddRange(Rewrite(src.GetRange(i + 1, j - i - 1), cat)); o.Add(src[j]);
                    i = j;
                    continue;
                }
                if (t.Is("TOP") && o.Count > 0 && o[^1].IsAny("SELECT", "DISTINCT", "ALL"))
                {
                    int j = next.Is("(") ? Match(src, i + 1) : i + 1;
                    limit = Rewrite(src.GetRange(i + 1, j - i), cat);
                    i = j;
                    continue;
                }
                // PATH('') and its argument are skipped whole and the rows are joined with
                // group_concat. Values are not XML-escaped as SQL Server's FOR XML PATH escapes
                // them, so a value such as a<b comes out unchanged.
                if (t.Is("FOR") && next != null && next.Is("XML")) { forXml = true; i = Match(src, i + 3); continue; }
                if (t.Is("UNPIVOT")) { i = Unpivot(src, i, o); continue; }
                if (t.Kind == K.Ident && !t.Quoted && next?.Text == "(" && next.Kind == K.Op)
                {
                    int j = Match(src, i + 1);
                    var args = Split(src.GetRange(i + 2, j - i - 2));
                    var f = Function(t.Text.ToUpperInvariant(), args, cat, afterDbo || o.Count > 0 && o[^1].IsAny("FROM", "JOIN"));
                    if (f != null) { o.AddRange(f); i = j; continue; }
                }
                o.Add(t);
            }
            Concat(o, cat);
            if (forXml) o = GroupConcat(o);
            if (limit != null) { o.Add(new Tok(K.Ident, "LIMIT")); o.AddRange(limit); }
            return o;
        }

        static List<Tok> Function(string name, List<List<Tok>> a, ICatalog cat, bool tableContext)
        {
            List<Tok> A(int i) => Rewrite(a[i], cat);
            switch (name)
            {
                case "ISNULL": return L("(ifnull(", A(0), ",", A(1), ") COLLATE NOCASE)");
                case "LTRIM": case "RTRIM": case "LOWER": case "UPPER": return L("(" + name.ToLowerInvariant() + "(", A(0), ") COLLATE NOCASE)");
                case "LEN": return L("length(rtrim(", A(0), "))");
                case "YEAR": return L("CAST(strftime('%Y',", A(0), ") AS INTEGER)");
                case "GETDATE": return L(Now);
                case "SCOPE_IDENTITY": return L("last_insert_rowid()");
                case "DATEADD":
                    // Only the units listed in DateUnits are known. Others that SQL Server's
                    // DATEADD accepts, such as week, quarter or millisecond, fail the dictionary
                    // lookup here and throw KeyNotFoundException.
                    return L("strftime('%Y-%m-%d %H:%M:%f',", A(2), ",(", A(1), ")||' " + DateUnits[a[0][0].Name] + "')");
                // When the start position is zero, negative or past the end of the string, SQL
                // Server's STUFF returns NULL. This substr form still returns a string in those
                // cases.
                case "STUFF": return L("(substr(", A(0), ",1,(", A(1), ")-1)||(", A(3), ")||substr(", A(0), ",(", A(1), ")+(", A(2), ")))");
                case "STRING_SPLIT":
                    return L("json_each('[\"'||replace(replace(replace(", A(0), ",'\\','\\\\'),'\"','\\\"'),", A(1), ",'\",\"')||'\"]')");
            }
            if (!tableContext || Keywords.Contains(name)) return null;
            var (ps, body) = cat.Function(name);
            if (body == null) return null;
            var sub = new List<Tok>();
            foreach (var t in body)
            {
                int k = t.Kind == K.Var ? ps.FindIndex(p => p.Equals(t.Text, StringComparison.OrdinalIgnoreCase)) : -1;
                if (k < 0) sub.Add(t); else sub.AddRange(L("(", a[k], ")"));
            }
            return L("(", Rewrite(sub, cat), ")");
        }

        /// <summary>src UNPIVOT (V FOR N IN (c1, c2, ...)) AS x → a UNION ALL of the non-null columns.</summary>
        static int Unpivot(List<Tok> src, int i, List<Tok> o)
        {
            var alias = o[^1]; o.RemoveAt(o.Count - 1);
            if (o[^1].Is("AS")) o.RemoveAt(o.Count - 1);
            int s = o[^1].Is(")") ? MatchBack(o, o.Count - 1) : o.Count - 1;
            var source = o.GetRange(s, o.Count - s); o.RemoveRange(s, o.Count - s);
            int j = Match(src, i + 1);
            var inner = src.GetRange(i + 2, j - i - 2);
            string v = inner[0].Text, n = inner[2].Text;
            var cols = Split(inner.GetRange(5, inner.Count - 6)).Select(c => c[0]).ToList();
            int k = j + 1;
            if (k < src.Count && src[k].Is("AS")) k++;
            o.AddRange(L("(", string.Join(" UNION ALL ", cols.Select(c => $"SELECT {c.Text} AS {v}, '{c.Name}' AS {n} FROM {Join(source)} AS {alias.Text} WHERE {c.Text} IS NOT NULL")), ")"));
            o.Add(src[k]);
            return k;
        }

        /// <summary>SELECT x FROM ... [ORDER BY o] FOR XML PATH('') → SELECT group_concat(x, '' [ORDER BY o]) FROM ...</summary>
        static List<Tok> GroupConcat(List<Tok> o)
        {
            int s = Find(o, 0, x => x.Is("SELECT")), f = Find(o, s, x => x.Is("FROM")), ob = Find(o, f, x => x.Is("ORDER"));
            var order = ob < o.Count ? L(" ORDER BY", o.GetRange(ob + 2, o.Count - ob - 2)) : new List<Tok>();
            return L(o.GetRange(0, s + 1), "group_concat(", o.GetRange(s + 1, f - s - 1), ",''", order, ")", o.GetRange(f, ob - f));
        }

        static readonly HashSet<string> StringFuncs = new(StringComparer.OrdinalIgnoreCase)
            { "char", "nchar", "ltrim", "rtrim", "trim", "lower", "upper", "substr", "replace", "group_concat", "printf" };

        /// <summary>String + → ||, where an operand is evidently a string (a literal, a string function or a cast
        /// to a character type, a string variable) or an earlier + of the same chain was.</summary>
        static void Concat(List<Tok> o, ICatalog cat)
        {
            bool chain = false;
            for (int k = 0; k < o.Count; k++)
            {
                var t = o[k];
                if (t.Is("(")) { k = Match(o, k); continue; }
                if (t.Is("+") && k > 0)
                {
                    int ls = o[k - 1].Is(")") ? MatchBack(o, k - 1) : o[k - 1].Is("END") ? CaseStart(o, k - 1) : k - 1;
                    if (ls > 0 && o[ls].Is("(") && o[ls - 1].Kind == K.Ident && !o[ls - 1].Quoted) ls--;
                    int re = k + 1 < o.Count && o[k + 1].Is("CASE") ? CaseEnd(o, k + 1) : k + 2 < o.Count && o[k + 2].Is("(") ? Match(o, k + 2) : k + 1 < o.Count && o[k + 1].Is("(") ? Match(o, k + 1) : k + 1;
                    // Only operands that look like strings turn + into ||: literals, string
                    // functions, character casts and nvarchar variables. Two plain column
                    // references such as a.Name + b.Name keep +, so SQLite adds them as numbers,
                    // whereas SQL Server concatenates string columns.
                    if (chain || Stringy(o.GetRange(ls, k - ls), cat) || Stringy(o.GetRange(k + 1, Math.Min(re, o.Count - 1) - k), cat))
                    { o[k] = new Tok(K.Op, "||"); chain = true; }
                }
                else if (t.Kind == K.Op && t.Text is not ("." or "||" or "-" or "*" or "/" or "%" or ")") || t.Kind == K.Ident && !t.Quoted && Keywords.Contains(t.Text))
                    chain = false;
            }
        }

        static int CaseStart(List<Tok> t, int i)
        {
            for (int d = 0; i >= 0; i--)
                if (t[i].Is("END")) d++;
                else if (t[i].Is("CASE") && --d == 0) return i;
            return 0;
        }

        static bool Stringy(List<Tok> e, ICatalog cat)
        {
            if (e.Count == 0) return false;
            var f = e[0];
            if (e.Count == 1) return f.Kind == K.Str || f.Kind == K.Var && cat.VarType(f.Text)?.IsText == true;
            if (f.Is("CAST")) { int a = Find(e, 2, x => x.Is("AS")); return a < e.Count && SqlType.Parse(Join(e.GetRange(a + 1, e.Count - a - 2)))?.IsText == true; }
            if (f.Is("CASE")) return e.Where((x, i) => i > 0 && e[i - 1].IsAny("THEN", "ELSE")).Any(x => x.Kind == K.Str || StringFuncs.Contains(x.Text));
            if (f.Is("(")) return Find(e, 1, x => x.Is("||")) < e.Count - 1 || e.Count == 3 && e[1].Kind == K.Str || StringFuncs.Contains(e[1].Text);
            return f.Kind == K.Ident && StringFuncs.Contains(f.Text);
        }

        // ---------------------------------------------------------------- result types

        sealed class Scope
        {
            public List<(List<Tok> Expr, string Name, string Star)> Items = new();
            public List<(string Alias, string Table, List<Tok> Sub)> Srcs = new();
            public Dictionary<string, List<Tok>> Ctes;
            public Scope Outer;
        }

        static readonly string[] SourceEnd = { "WHERE", "GROUP", "HAVING", "ORDER", "LIMIT", "UNION", "EXCEPT", "INTERSECT", "WINDOW" };
        static readonly string[] JoinWords = { "JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "NATURAL" };

        /// <summary>Names and SQL Server types of the columns a (rewritten) SELECT returns, or null when the
        /// statement is no plain SELECT.</summary>
        public static List<(string Name, Func<SqlType> Type)> Columns(List<Tok> t, ICatalog cat)
        {
            var s = Parse(t, null, null);
            return s == null ? null : Columns(s, cat, 0);
        }

        static Scope Parse(List<Tok> t, Dictionary<string, List<Tok>> ctes, Scope outer)
        {
            var s = new Scope { Ctes = new(ctes ?? new(), StringComparer.OrdinalIgnoreCase), Outer = outer };
            int i = 0;
            if (t.Count > 0 && t[0].Is("WITH"))
            {
                for (i = t[1].Is("RECURSIVE") ? 2 : 1; i < t.Count; i++)
                {
                    string name = t[i++].Name;
                    if (t[i].Is("(")) i = Match(t, i) + 1;
                    int j = Match(t, ++i);
                    s.Ctes[name] = Unwrap(t.GetRange(i + 1, j - i - 1));
                    i = j + 1;
                    if (i >= t.Count || !t[i].Is(",")) break;
                }
            }
            if (i >= t.Count || !t[i].Is("SELECT")) return null;
            for (i++; i < t.Count && t[i].IsAny("DISTINCT", "ALL"); i++) { }
            int f = Find(t, i, x => x.Is("FROM") || x.IsAny(SourceEnd));
            foreach (var it in Split(t.GetRange(i, f - i)))
            {
                int n = it.Count;
                if (n == 0) continue;
                if (it[^1].Is("*")) { s.Items.Add((null, null, n >= 3 ? it[^3].Name : "")); continue; }
                string alias = null;
                if (n >= 3 && it[n - 2].Is("AS")) { alias = it[^1].Name; n -= 2; }
                else if (n >= 2 && it[^1].IsName && it[^1].Kind == K.Ident && !it[n - 2].Is(".") && (it[n - 2].Kind != K.Op || it[n - 2].Is(")"))) { alias = it[^1].Name; n--; }
                var e = it.GetRange(0, n);
                s.Items.Add((e, alias ?? (IsColumn(e) ? e[^1].Name : ""), null));
            }
            if (f < t.Count && t[f].Is("FROM"))
            {
                int end = Find(t, f, x => x.IsAny(SourceEnd));
                for (int k = f + 1; k < end;)
                {
                    string table = null; List<Tok> sub = null;
                    if (t[k].Is("("))
                    {
                        int j = Match(t, k);
                        sub = Unwrap(t.GetRange(k + 1, j - k - 1));
                        k = j + 1;
                    }
                    else
                    {
                        table = t[k++].Name;
                        while (k < end && t[k].Is(".")) { table = t[k + 1].Name; k += 2; }
                        if (k < end && t[k].Is("(")) k = Match(t, k) + 1;
                    }
                    if (k < end && t[k].Is("AS")) k++;
                    string alias = k < end && t[k].IsName ? t[k++].Name : table;
                    s.Srcs.Add((alias, table, sub));
                    k = Find(t, k, x => x.Is(",") || x.IsAny(JoinWords) || x.IsAny(SourceEnd));
                    while (k < end && (t[k].Is(",") || t[k].IsAny(JoinWords))) k++;
                }
            }
            return s;
        }

        static List<Tok> Unwrap(List<Tok> t)
        {
            while (t.Count > 1 && t[0].Is("(") && Match(t, 0) == t.Count - 1) t = t.GetRange(1, t.Count - 2);
            return t;
        }

        static bool IsColumn(List<Tok> e) => e.Count % 2 == 1 && e.Where((x, i) => i % 2 == 0 ? !x.IsName : !x.Is(".")).Count() == 0;

        static List<(string Name, Func<SqlType> Type)> Columns(Scope s, ICatalog cat, int depth)
        {
            var r = new List<(string, Func<SqlType>)>();
            foreach (var it in s.Items)
                if (it.Star == null) r.Add((it.Name, () => TypeOf(s, it.Expr, cat, depth)));
                else foreach (var src in s.Srcs.Where(x => it.Star == "" || string.Equals(x.Alias, it.Star, StringComparison.OrdinalIgnoreCase)))
                        r.AddRange(SourceColumns(s, src, cat, depth) ?? new());
            return r;
        }

        static List<(string Name, Func<SqlType> Type)> SourceColumns(Scope s, (string Alias, string Table, List<Tok> Sub) src, ICatalog cat, int depth)
        {
            if (depth > 40) return null;
            var sub = src.Sub;
            if (sub == null && s.Ctes.TryGetValue(src.Table, out var cte)) sub = cte;
            if (sub == null && src.Table.Equals("json_each", StringComparison.OrdinalIgnoreCase))
                return new() { ("value", () => new SqlType("nvarchar")) };
            sub ??= cat.ViewSelect(src.Table);
            if (sub != null)
            {
                var sc = Parse(sub, s.Ctes, s);
                return sc == null ? null : Columns(sc, cat, depth + 1);
            }
            return cat.TableColumns(src.Table)?.Select(c => (c.Name, (Func<SqlType>)(() => SqlType.Parse(c.Decl)))).ToList();
        }

        static SqlType Column(Scope s, string q, string name, ICatalog cat, int depth)
        {
            for (; s != null; s = s.Outer)
                foreach (var src in s.Srcs.Where(x => q == null || string.Equals(x.Alias, q, StringComparison.OrdinalIgnoreCase)))
                {
                    var c = SourceColumns(s, src, cat, depth)?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (c?.Name != null) return c.Value.Type();
                }
            return null;
        }

        static SqlType TypeOf(Scope s, List<Tok> e, ICatalog cat, int depth)
        {
            if (e.Count == 0 || depth > 40) return null;
            if (e.Count > 2 && e[^2].Is("COLLATE")) return TypeOf(s, e.GetRange(0, e.Count - 2), cat, depth);
            if (e[0].Is("(") && Match(e, 0) == e.Count - 1)
            {
                var inner = e.GetRange(1, e.Count - 2);
                if (!inner[0].IsAny("SELECT", "WITH")) return TypeOf(s, inner, cat, depth);
                var sub = Parse(inner, s.Ctes, s);
                return sub == null ? null : Columns(sub, cat, depth + 1).Select(c => c.Type()).FirstOrDefault();
            }
            foreach (var ops in new[] { new[] { "||" }, new[] { "+", "-" }, new[] { "*", "/", "%" } })
            {
                int at = -1;
                for (int i = 1; i < e.Count; i++)
                    if (e[i].Is("(")) i = Match(e, i);
                    else if (e[i].Is("CASE")) i = CaseEnd(e, i);
                    else if (ops.Any(e[i].Is) && (e[i - 1].Kind != K.Op || e[i - 1].Is(")"))) at = i;
                if (at > 0)
                    return ops[0] == "||" ? new("nvarchar") : SqlType.Combine(TypeOf(s, e.GetRange(0, at), cat, depth), TypeOf(s, e.GetRange(at + 1, e.Count - at - 1), cat, depth), e[at].Text);
            }
            var f = e[0];
            if (f.IsAny("-", "+")) return TypeOf(s, e.GetRange(1, e.Count - 1), cat, depth);
            if (f.Is("CASE"))
            {
                SqlType r = null;
                for (int i = 1; i < e.Count; i++)
                {
                    if (e[i].Is("CASE")) { i = CaseEnd(e, i); continue; }
                    if (!e[i].IsAny("THEN", "ELSE")) continue;
                    int j = i + 1;
                    for (int d = 0; j < e.Count && (d > 0 || !e[j].IsAny("WHEN", "ELSE", "END")); j++)
                        if (e[j].Is("(")) j = Match(e, j); else if (e[j].Is("CASE")) d++; else if (e[j].Is("END")) d--;
                    r = SqlType.Combine(r, TypeOf(s, e.GetRange(i + 1, j - i - 1), cat, depth), "case");
                    i = j - 1;
                }
                return r;
            }
            if (f.Kind == K.Ident && e.Count > 2 && e[1].Is("(") && (Match(e, 1) == e.Count - 1 || e[Match(e, 1) + 1].Is("OVER")))
            {
                var args = Split(e.GetRange(2, Match(e, 1) - 2));
                SqlType A(int i) => i < args.Count ? TypeOf(s, args[i], cat, depth) : null;
                switch (f.Text.ToLowerInvariant())
                {
                    case "cast":
                        int a = Find(e, 2, x => x.Is("AS"));
                        return SqlType.Parse(Join(e.GetRange(a + 1, e.Count - a - 2)));
                    case "ifnull": case "coalesce": return A(0) ?? A(1);
                    case "nullif": case "min": case "max": case "abs": case "round": return A(0);
                    case "sum": case "total": case "avg":
                        var t = A(0);
                        return t == null ? null : t.Name == "decimal" ? new("decimal", 38, f.Is("avg") ? Math.Max(t.Scale, (byte)6) : t.Scale)
                            : t.Name is "bit" or "tinyint" or "smallint" ? new("int") : t;
                    case "count": case "binary_checksum": case "checksum": case "length": case "instr": case "unicode": return new("int");
                    case "row_number": case "rank": case "dense_rank": case "ntile": return new("bigint");
                    case "last_insert_rowid": return new("decimal", 38, 0);
                    case "strftime": return new(args[0].Count == 1 && args[0][0].Text.StartsWith("'%Y-%m-%d %H") ? "datetime" : "nvarchar");
                    default: return StringFuncs.Contains(f.Text) ? new("nvarchar") : null;
                }
            }
            if (e.Count == 1)
                switch (f.Kind)
                {
                    case K.Str: return new("nvarchar");
                    case K.Var: return cat.VarType(f.Text);
                    case K.Num:
                        int dot = f.Text.IndexOf('.');
                        if (dot >= 0) return new("decimal", (byte)Math.Min(38, f.Text.Length - 1), (byte)(f.Text.Length - dot - 1));
                        // An integer literal outside the int range is typed bigint here. SQL
                        // Server types such a constant as numeric with scale 0, so 2147483648 is
                        // numeric(10,0) there.
                        return new(long.TryParse(f.Text, out var v) && v is >= int.MinValue and <= int.MaxValue ? "int" : "bigint");
                }
            return IsColumn(e) ? Column(s, e.Count > 1 ? e[^3].Name : null, e[^1].Name, cat, depth + 1) : null;
        }
    }

    sealed class SqlError : Exception { public SqlError(string m) : base(m) { } }
}
