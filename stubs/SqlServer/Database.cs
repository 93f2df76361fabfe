// Stand-in for SQL Server: one database, kept in an in-memory SQLite connection, that runs statements
// and procedures and answers them as TDS result sets.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace StandIn.SqlServer;

/// <summary>What one statement gave: rows, a row count, or a PRINT message.</summary>
sealed class Result
{
    public string[]? Names;
    public Ty[] Types = [];
    public List<object?[]> Rows = [];
    public long Count;
    public bool Counted;
    public string? Print;
}

sealed class Database : IDisposable
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    const string JsonColumn = "JSON_F52E2B61-18A1-11d1-B105-00805F49916B";
    static readonly Regex SetContext = new(@"^EXEC(?:UTE)?\s+sp_set_session_context\s+(?:@key\s*=\s*)?'((?:[^']|'')*)'\s*,\s*(?:@value\s*=\s*)?('(?:[^']|'')*'|[^\s;,]+)[^;]*", I);
    static readonly Regex Print = new(@"^PRINT\s+([^;\r\n]+)", I);
    readonly SqliteConnection conn = new("Data Source=:memory:");
    readonly Dictionary<string, string> procs = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> types = new(StringComparer.OrdinalIgnoreCase) { ["GuidIdList"] = "(GuidId UNIQUEIDENTIFIER)" };
    Dictionary<string, object?> context = [];
    Func<bool> cancelled = () => false;

    /// <summary>Creates the database from the schema file: `-- PROCEDURE name` … `-- END` blocks are
    /// procedures, and the rest runs now.</summary>
    public Database(string schemaFile)
    {
        conn.Open();
        conn.CreateFunction("session_context", (string? key) => key != null && context.TryGetValue(key, out var v) ? v : null, false);
        // Hierarchy paths are held as text, and IsDescendantOf is a case-insensitive prefix test
        // on them, whereas SQL Server compares hierarchyid values.
        conn.CreateFunction("isdescendantof", (string? a, string? b) => a == null || b == null ? (long?)null : a.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        conn.CreateFunction("newid", () => Guid.NewGuid().ToString(), false);
        conn.CreateFunction("len", (string? s) => s?.TrimEnd().Length);
        // Takes no start position and always ignores case, whereas SQL Server's CHARINDEX accepts
        // a start position and follows the collation.
        conn.CreateFunction("charindex", (string? a, string? b) => a == null || b == null ? (long?)null : b.IndexOf(a, StringComparison.OrdinalIgnoreCase) + 1);
        conn.CreateAggregate("count_big", 0L, n => n + 1);
        raw.sqlite3_progress_handler(conn.Handle, 10000, _ => cancelled() ? 1 : 0, null);
        string? proc = null;
        List<string> plain = [], body = [];
        foreach (var line in File.ReadAllLines(schemaFile))
        {
            Match m;
            if ((m = Regex.Match(line, @"^\s*--\s*PROCEDURE\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?\s*$")).Success) { proc = m.Groups[1].Value; body.Clear(); }
            else if (proc != null && Regex.IsMatch(line, @"^\s*--\s*END\s*$")) { procs[proc] = string.Join("\n", body); proc = null; }
            else (proc == null ? plain : body).Add(line);
        }
        lock (this) Run(string.Join("\n", plain), new(), []);
    }

    /// <summary>Runs a batch (rpc false), an sp_executesql call (rpc true) or, when
    /// <paramref name="proc"/> is set, a schema procedure, and writes its tokens. A failing
    /// statement answers an error alone; <paramref name="cancel"/> stops a long one (ATTENTION).</summary>
    public void Execute(Dictionary<string, object?> session, Func<bool> cancel, TdsWriter w, string sql, Dictionary<string, object?> prms, bool rpc, string? proc = null)
    {
        var results = new List<Result>();
        var body = new TdsWriter();
        string? error = null;
        var tables = prms.Where(p => p.Value is Tvp).Select(p => p.Key).ToList();
        lock (this)
        {
            (context, cancelled) = (session, cancel);
            try
            {
                foreach (var t in tables) CreateTable(t, (Tvp)prms[t]!);
                if (proc == null) Run(TSql.ToSqlite(sql, tables), prms, results);
                else if (procs.TryGetValue(proc, out var text))
                {
                    // Each procedure call gets a fresh GUID as @newid, a parameter SQL Server
                    // would not supply.
                    prms["newid"] = Guid.NewGuid().ToString();
                    Run(text, prms, results);
                    var last = results.LastOrDefault(r => r.Names != null);
                    // Only PRINT messages and the last result set with columns go back, so earlier
                    // result sets and row counts are dropped; SQL Server sends each one, with
                    // counts unless NOCOUNT is on.
                    results = results.Where(r => r.Print != null || r == last).ToList();
                }
                else throw new InvalidOperationException($"Could not find stored procedure '{proc}'.");
                foreach (var r in results) Write(body, r, rpc ? 0xFF : 0xFD);
            }
            catch (Exception e) { error = e.Message; }
            finally
            {
                cancelled = () => false;
                foreach (var t in tables) Run($"DROP TABLE IF EXISTS temp.tvp_{t}", new(), []);
            }
        }
        if (error == null) body.S.WriteTo(w.S);
        else w.Message(true, 50000, error, 16);
        // The return status is always 0, whereas SQL Server sends the value of the procedure's
        // RETURN statement.
        if (rpc) w.ReturnStatus(0);
        w.Done(rpc ? 0xFE : 0xFD, error != null ? 2 : 0, 0);
    }

    void CreateTable(string name, Tvp tvp)
    {
        var cols = types.TryGetValue(tvp.TypeName, out var c) ? c : "(" + string.Join(", ", Enumerable.Range(1, tvp.Columns).Select(i => $"c{i}")) + ")";
        Run($"CREATE TEMP TABLE tvp_{name} {cols}", new(), []);
        var values = string.Join(", ", Enumerable.Range(0, tvp.Columns).Select(i => $"@v{i}"));
        foreach (var row in tvp.Rows)
            Run($"INSERT INTO temp.tvp_{name} VALUES ({values})", Enumerable.Range(0, row.Length).ToDictionary(i => $"v{i}", i => row[i]), []);
    }

    static void Write(TdsWriter w, Result r, int done)
    {
        if (r.Print != null) { w.Message(false, 0, r.Print, 0); return; }
        if (r.Names != null)
        {
            w.ColMetadata(r.Names, r.Types);
            foreach (var row in r.Rows) w.Row(r.Types, row);
        }
        w.Done(done, 0x01 | (r.Counted ? 0x10 : 0), r.Count);
    }

    /// <summary>Runs the statements of <paramref name="sql"/> one by one, with parameters bound by
    /// name ignoring case and unknown ones as NULL.</summary>
    void Run(string sql, Dictionary<string, object?> prms, List<Result> results)
    {
        var db = conn.Handle!;
        var args = new Dictionary<string, object?>(prms, StringComparer.OrdinalIgnoreCase);
        while ((sql = sql.TrimStart(' ', '\t', '\r', '\n', ';')).Length > 0)
        {
            var m = SetContext.Match(sql);
            if (m.Success)
            {
                // Anything after the value, such as @read_only, is ignored, so a key can always be
                // set again; SQL Server refuses to change a key that was set read-only for the
                // session.
                context[m.Groups[1].Value.Replace("''", "'")] = Literal(m.Groups[2].Value, args);
                results.Add(new Result());
                sql = sql[m.Length..];
                continue;
            }
            m = Print.Match(sql);
            if (m.Success)
            {
                var value = new List<Result>();
                Run("SELECT " + m.Groups[1].Value, args, value);
                results.Add(new Result { Print = value[0].Rows.FirstOrDefault()?[0] is { } v ? Conv.Text(v) : "" });
                sql = sql[m.Length..];
                continue;
            }
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt, out string tail) != raw.SQLITE_OK)
                throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
            if (stmt.IsInvalid) break;
            using (stmt) results.Add(Step(db, stmt, args));
            sql = tail;
        }
    }

    static object? Literal(string v, Dictionary<string, object?> args)
    {
        if (v.StartsWith('@')) return args.GetValueOrDefault(v[1..]);
        if (v.StartsWith('\'')) return v[1..^1].Replace("''", "'");
        if (v.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
        return long.TryParse(v, out var l) ? l : double.Parse(v, CultureInfo.InvariantCulture);
    }

    static Result Step(sqlite3 db, sqlite3_stmt stmt, Dictionary<string, object?> args)
    {
        for (int i = 1, n = raw.sqlite3_bind_parameter_count(stmt); i <= n; i++)
        {
            var name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
            var v = name == null ? null : args.GetValueOrDefault(name[1..]);
            _ = v switch
            {
                null or Tvp => raw.sqlite3_bind_null(stmt, i),
                long l => raw.sqlite3_bind_int64(stmt, i, l),
                double d => raw.sqlite3_bind_double(stmt, i, d),
                byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                _ => raw.sqlite3_bind_text(stmt, i, Conv.Text(v)),
            };
        }
        int cols = raw.sqlite3_column_count(stmt), rc;
        var rows = new List<object?[]>();
        while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
        {
            var row = new object?[cols];
            for (int i = 0; i < cols; i++)
                row[i] = raw.sqlite3_column_type(stmt, i) switch
                {
                    raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                    raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                    raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                    raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                    _ => null,
                };
            rows.Add(row);
        }
        if (rc != raw.SQLITE_DONE) throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
        var text = raw.sqlite3_sql(stmt).utf8_to_string();
        if (cols == 0)
        {
            bool dml = Regex.IsMatch(text, @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\b", I);
            return new Result { Counted = dml, Count = dml ? raw.sqlite3_changes(db) : 0 };
        }
        var hints = TSql.Hints(text);
        var r = new Result { Names = new string[cols], Types = new Ty[cols], Rows = rows, Count = rows.Count, Counted = true };
        for (int i = 0; i < cols; i++)
        {
            r.Names[i] = raw.sqlite3_column_name(stmt, i).utf8_to_string();
            var decl = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
            r.Types[i] = decl != null ? FromDecl(decl) : hints.Length == cols && hints[i] is Ty h ? h : FromValues(rows, i);
            if (r.Types[i] == Ty.Str && rows.Any(x => x[i] is string s && s.Length > 4000)) r.Types[i] = Ty.StrMax;
        }
        return text.Contains("/*json") ? Json(r, text.Contains("/*json1*/")) : r;
    }

    static Ty FromDecl(string d)
    {
        d = d.ToUpperInvariant();
        if (d.StartsWith("UNIQUEIDENTIFIER")) return Ty.Guid;
        if (d == "BIT") return Ty.Bit;
        if (d.StartsWith("BIGINT")) return Ty.BigInt;
        if (d.Contains("INT")) return Ty.Int;
        if (d.StartsWith("DATETIMEOFFSET")) return Ty.Dto;
        if (d.StartsWith("DATE")) return Ty.Dt2;
        if (d.StartsWith("REAL") || d.StartsWith("FLOA") || d.StartsWith("DOUB") || d.StartsWith("DECIMAL") || d.StartsWith("NUMERIC")) return Ty.Float;
        return Ty.Str;
    }

    static Ty FromValues(List<object?[]> rows, int i) => rows.Select(r => r[i]).FirstOrDefault(v => v != null) switch
    {
        long => rows.All(r => r[i] is not long l || l == (int)l) ? Ty.Int : Ty.BigInt,
        double => Ty.Float,
        _ => Ty.Str,
    };

    /// <summary>The FOR JSON PATH answer: one text column, in rows of at most 2033 characters.</summary>
    static Result Json(Result r, bool noWrapper)
    {
        var objects = r.Rows.Select(row =>
        {
            var ms = new MemoryStream();
            using (var j = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                j.WriteStartObject();
                for (int i = 0; i < row.Length; i++)
                {
                    if (row[i] is not { } v) continue;
                    j.WritePropertyName(r.Names![i]);
                    switch (r.Types[i])
                    {
                        case Ty.Bit: j.WriteBooleanValue(Conv.Long(v) != 0); break;
                        case Ty.Int or Ty.BigInt: j.WriteNumberValue(Conv.Long(v)); break;
                        case Ty.Float: j.WriteNumberValue(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
                        case Ty.Guid: j.WriteStringValue(Conv.Guid(v).ToString().ToUpperInvariant()); break;
                        case Ty.Dto: j.WriteStringValue(Conv.Dto(v).ToString("o", CultureInfo.InvariantCulture)); break;
                        case Ty.Dt2: j.WriteStringValue(Conv.Dt(v).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff")); break;
                        default:
                            var s = Conv.Text(v);
                            if (IsJson(s)) j.WriteRawValue(s); else j.WriteStringValue(s);
                            break;
                    }
                }
                j.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }).ToList();
        var text = objects.Count == 0 ? "" : noWrapper ? string.Join(",", objects) : "[" + string.Join(",", objects) + "]";
        var rows = text.Chunk(2033).Select(c => new object?[] { new string(c) }).ToList();
        return new Result { Names = [JsonColumn], Types = [Ty.Str], Rows = rows, Count = rows.Count, Counted = true };
    }

    static bool IsJson(string s)
    {
        var t = s.TrimStart();
        if (!t.StartsWith('{') && !t.StartsWith('[')) return false;
        try { JsonDocument.Parse(s).Dispose(); return true; } catch (JsonException) { return false; }
    }

    public void Dispose() => conn.Dispose();
}
