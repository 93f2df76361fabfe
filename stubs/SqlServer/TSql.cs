// Stand-in for SQL Server: rewrites of the T-SQL that the library and EF Core send into SQLite SQL.
using System.Text.RegularExpressions;

namespace StandIn.SqlServer;

static class TSql
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly Regex Literal = new(@"'(?:[^']|'')*'");
    const string Name = @"(?:@?\w+|\[[^\]]*\])";

    /// <summary>T-SQL text to SQLite text; string literals are left as they are. A statement that
    /// ended in FOR JSON PATH carries the comment /*json*/, or /*json1*/ without the array wrapper.</summary>
    public static string ToSqlite(string sql, IEnumerable<string> tables)
    {
        var lits = new List<string>();
        sql = Literal.Replace(sql, m => { lits.Add(m.Value); return $"\u0001{lits.Count - 1}\u0002"; });
        sql = Regex.Replace(sql, @"\bN(?=\u0001)", "");
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", I);
        sql = Regex.Replace(sql, $@"({Name}(?:\.{Name})*?)\.IsDescendantOf\s*\(", "isdescendantof($1, ", I);
        sql = Regex.Replace(sql, @"\s*\bFOR\s+JSON\s+PATH\b(\s*,\s*WITHOUT_ARRAY_WRAPPER)?", m => m.Groups[1].Success ? " /*json1*/" : " /*json*/", I);
        sql = Regex.Replace(sql, @"\bOFFSET\s+(\S+?)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+?)\s+ROWS?\s+ONLY\b", "LIMIT $2 OFFSET $1", I);
        sql = Regex.Replace(sql, @"\bOFFSET\s+(\S+?)\s+ROWS?\b", "LIMIT -1 OFFSET $1", I);
        sql = Regex.Replace(sql, @"\u0002\s*\+|\+\s*(?=\u0001)", m => m.Value.Replace("+", "||"));
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "ifnull(", I);
        sql = Regex.Replace(sql, @"\bOPENJSON\s*\(", "json_each(", I);
        sql = Regex.Replace(sql, @"\bAS\s+N?VARCHAR\s*\(\s*MAX\s*\)", "AS TEXT", I);
        sql = Regex.Replace(sql, @"\bAS\s+UNIQUEIDENTIFIER\b", "AS TEXT", I);
        foreach (var t in tables) sql = Regex.Replace(sql, $@"@{t}\b", $"temp.tvp_{t}", I);
        var tops = Regex.Matches(sql, @"\bSELECT(?:\s+DISTINCT)?\s+(TOP\s*(?:\(\s*([^()]+?)\s*\)|(\d+)))", I);
        for (int i = tops.Count - 1; i >= 0; i--)
        {
            var top = tops[i].Groups[1];
            int end = ScopeEnd(sql, top.Index + top.Length);
            sql = sql[..end] + $" LIMIT {tops[i].Groups[2].Value}{tops[i].Groups[3].Value} " + sql[end..];
            sql = sql.Remove(top.Index, top.Length);
        }
        return Regex.Replace(sql, @"\u0001(\d+)\u0002", m => lits[int.Parse(m.Groups[1].Value)]);
    }

    /// <summary>Where the query that starts before <paramref name="from"/> ends: its closing
    /// parenthesis, a semicolon or the end of the text.</summary>
    static int ScopeEnd(string s, int from)
    {
        for (int i = from, depth = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && depth-- == 0) return i;
            else if (s[i] == ';' && depth == 0) return i;
        }
        return s.Length;
    }

    /// <summary>Types that the select list of a statement gives its expression columns:
    /// CAST(… AS bit) and CASE … CAST(… AS bit) END are bit, as is a column that names such an
    /// expression's alias in a derived table; COUNT is int, COUNT_BIG bigint.</summary>
    public static Ty?[] Hints(string sql)
    {
        var s = Regex.Replace(Literal.Replace(sql, "''"), @"/\*.*?\*/|--[^\n]*", " ", RegexOptions.Singleline);
        int at = 0;
        for (int depth = 0; at < s.Length && !(depth == 0 && Word(s, at, "SELECT")); at++)
            depth += s[at] == '(' ? 1 : s[at] == ')' ? -1 : 0;
        if (at == s.Length) return [];
        var bits = Regex.Matches(s, $@"\bAS\s+BIT\s*\)(?:\s*END)?\s+AS\s+({Name})", I).Select(m => m.Groups[1].Value).ToHashSet();
        var items = new List<Ty?>();
        at += Regex.Match(s[at..], @"^SELECT\s+(DISTINCT\s+)?", I).Length;
        for (int i = at, start = i, depth = 0; i <= s.Length; i++)
        {
            char c = i < s.Length ? s[i] : ';';
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (depth == 0 && (c is ',' or ';' || Word(s, i, "FROM")))
            {
                items.Add(Hint(s[start..i].Trim(), bits));
                start = i + 1;
                if (c != ',') break;
            }
        }
        return items.ToArray();
    }

    static bool Word(string s, int i, string w) =>
        string.Compare(s, i, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) == 0
        && (i == 0 || !(char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '_'))
        && (i + w.Length == s.Length || !(char.IsLetterOrDigit(s[i + w.Length]) || s[i + w.Length] == '_'));

    static Ty? Hint(string item, HashSet<string> bits)
    {
        item = Regex.Replace(item, @"\s+AS\s+(\[[^\]]*\]|""[^""]*""|\w+)$", "", I);
        if (Regex.IsMatch(item, @"\bAS\s+BIT\s*\)(\s*END)?$", I) || bits.Contains(Regex.Match(item, $@"^{Name}\.({Name})$").Groups[1].Value)) return Ty.Bit;
        if (Regex.IsMatch(item, @"^COUNT_BIG\s*\(", I)) return Ty.BigInt;
        if (Regex.IsMatch(item, @"^COUNT\s*\(", I)) return Ty.Int;
        return null;
    }
}
