/*
 * Runs T-SQL on SQLite. Translate rewrites a few constructs by regular expression and Open adds a
 * few SQL Server functions, so other T-SQL keeps SQLite's meaning or fails. Procedures are stored
 * as text and parsed only when run, whereas SQL Server checks the body at CREATE PROCEDURE.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Column
{
    public string Name;
    public string DeclType;
    public bool IsExpression;
}

/// <summary>One statement's outcome: a result set (Columns not null) or a count of rows changed.</summary>
public class StatementResult
{
    public List<Column> Columns;
    public List<object[]> Rows = new();
    public int RecordsAffected;
    public byte Command;
}

/// <summary>
/// The SQLite store and the T-SQL it accepts: statements are turned into SQLite where the two
/// differ, and stored procedures are kept as their parameter list and body.
/// </summary>
public class Store
{
    private const RegexOptions I = RegexOptions.IgnoreCase;
    private readonly string mainPath, logsPath;
    public bool IsNew { get; }
    private string scriptDatabase = "SOExec";

    public Store(string dir)
    {
        Directory.CreateDirectory(dir);
        mainPath = Path.Combine(dir, "soexec.db");
        logsPath = Path.Combine(dir, "logs.db");
        IsNew = !File.Exists(mainPath);
        using var c = Open();
        Run(c, "create table if not exists __procedures (name text primary key collate nocase, params text, body text)");
    }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection("Data Source=" + mainPath + ";Default Timeout=60;Pooling=False");
        c.Open();
        Run(c, "PRAGMA journal_mode=WAL");
        Run(c, "ATTACH DATABASE '" + logsPath.Replace("'", "''") + "' AS logs");
        Run(c, "PRAGMA logs.journal_mode=WAL");
        // getdate returns text in yyyy-MM-dd HH:mm:ss.fff form, not a datetime value as in SQL
        // Server.
        c.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false);
        c.CreateFunction("format", (object value, string format) => Format(value, format), false);
        c.CreateFunction("dateadd", (string unit, long number, string value) => DateAdd(unit, number, value), false);
        c.CreateAggregate("string_agg", (string)null, (string list, object value, string separator) => value is DBNull || value == null ? list : list == null ? Convert.ToString(value, CultureInfo.InvariantCulture) : list + separator + Convert.ToString(value, CultureInfo.InvariantCulture), list => list, false);
        c.CreateFunction("concat", (object[] values) => string.Concat(values.Select(v => v is DBNull || v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture))), true);
        return c;
    }

    private static string Format(object value, string format)
    {
        if (value == null || value is DBNull)
            return null;
        if (value is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            return date.ToString(format, CultureInfo.InvariantCulture);
        return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture);
    }

    private static string DateAdd(string unit, long number, string value)
    {
        DateTime date = DateTime.Parse(value, CultureInfo.InvariantCulture);
        // Any other unit adds days, so m, quarter and wk, which SQL Server reads as month, quarter
        // and week, add that many days here.
        date = unit.ToLowerInvariant() switch
        {
            "year" or "yy" => date.AddYears((int)number), "month" or "mm" => date.AddMonths((int)number),
            "hour" or "hh" => date.AddHours(number), "minute" or "mi" => date.AddMinutes(number),
            "second" or "ss" => date.AddSeconds(number), _ => date.AddDays(number)
        };
        return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    private static void Run(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Runs a script of batches separated by GO lines.</summary>
    public void RunScript(string script)
    {
        using var c = Open();
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | I))
            foreach (var _ in Execute(c, batch, new Dictionary<string, object>())) { }
    }

    /// <summary>Runs a batch: a CREATE PROCEDURE, or statements separated by ';'.</summary>
    public IEnumerable<StatementResult> Execute(SqliteConnection c, string batch, Dictionary<string, object> parameters)
    {
        batch = Regex.Replace(batch, @"^\s*--.*$", "", RegexOptions.Multiline);
        var proc = Regex.Match(batch, @"^\s*create\s+proc(edure)?\s+(\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bas\s+begin\b(.*)\bend\s*;?\s*$", I | RegexOptions.Singleline);
        if (proc.Success)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = "insert or replace into __procedures (name, params, body) values ($name, $params, $body)";
            cmd.Parameters.AddWithValue("$name", proc.Groups[3].Value);
            cmd.Parameters.AddWithValue("$params", proc.Groups[4].Value);
            cmd.Parameters.AddWithValue("$body", proc.Groups[5].Value);
            cmd.ExecuteNonQuery();
            yield break;
        }
        foreach (string statement in SplitStatements(batch))
        {
            var use = Regex.Match(statement, @"^\s*use\s+\[?(\w+)\]?\s*$", I);
            if (use.Success)
            {
                scriptDatabase = use.Groups[1].Value;
                continue;
            }
            if (Regex.IsMatch(statement, @"^\s*set\s+nocount\b", I))
                continue;
            yield return Run(c, statement, parameters);
        }
    }

    /// <summary>Runs a stored procedure's statements in order, its parameters bound by name.</summary>
    public IEnumerable<StatementResult> ExecuteProcedure(SqliteConnection c, string name, Dictionary<string, object> arguments)
    {
        string declared, body;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "select params, body from __procedures where name = $name";
            cmd.Parameters.AddWithValue("$name", Regex.Replace(name, @"^(\[?dbo\]?\.)", "", I).Trim('[', ']'));
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            declared = reader.GetString(0);
            body = reader.GetString(1);
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Defaults in the parameter list are ignored, so an argument that is not passed is NULL.
        // SQL Server uses the declared default, and raises an error when a parameter without one
        // is missing.
        foreach (Match p in Regex.Matches(declared, @"@(\w+)"))
            parameters[p.Groups[1].Value] = DBNull.Value;
        foreach (var a in arguments)
            parameters[a.Key.TrimStart('@')] = a.Value;
        return Execute(c, body, parameters);
    }

    private StatementResult Run(SqliteConnection c, string statement, Dictionary<string, object> parameters)
    {
        string sql = Translate(statement);
        var result = new StatementResult { Command = CommandOf(sql) };
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (Match p in Regex.Matches(sql, @"@(\w+)"))
        {
            string key = p.Groups[1].Value;
            if (cmd.Parameters.Contains("@" + key))
                continue;
            // A variable with no value is bound as NULL, whereas SQL Server reports that it must
            // be declared.
            object value = parameters.FirstOrDefault(kv => string.Equals(kv.Key.TrimStart('@'), key, StringComparison.OrdinalIgnoreCase)).Value;
            cmd.Parameters.AddWithValue("@" + key, value ?? DBNull.Value);
        }
        using var reader = cmd.ExecuteReader();
        if (reader.FieldCount > 0)
        {
            result.Columns = new List<Column>();
            var schema = reader.GetSchemaTable();
            for (int i = 0; i < reader.FieldCount; i++)
                result.Columns.Add(new Column { Name = reader.GetName(i), IsExpression = (bool)schema.Rows[i]["IsExpression"] });
            bool first = true;
            while (reader.Read())
            {
                if (first)
                    for (int i = 0; i < reader.FieldCount; i++)
                        result.Columns[i].DeclType = reader.GetDataTypeName(i);
                first = false;
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                result.Rows.Add(row);
            }
            if (first)
                for (int i = 0; i < reader.FieldCount; i++)
                    result.Columns[i].DeclType = TryDeclType(reader, i);
        }
        while (reader.NextResult()) { }
        result.RecordsAffected = result.Columns != null && result.Command == 0xC1 ? result.Rows.Count : Math.Max(reader.RecordsAffected, 0);
        return result;
    }

    private static string TryDeclType(SqliteDataReader reader, int i)
    {
        try { return reader.GetDataTypeName(i); } catch (Exception) { return "TEXT"; }
    }

    private static byte CommandOf(string sql)
    {
        string verb = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
        return verb switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, "SELECT" or "WITH" => 0xC1, _ => 0xC6 };
    }

    /// <summary>
    /// T-SQL to SQLite: N'..', dbo., TOP n (also "Top 1.col"), OUTPUT INSERTED.x, ISNULL, LEN,
    /// and in CREATE TABLE: IDENTITY, (MAX), case-insensitive text columns and the Logs database.
    /// </summary>
    public string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"(?<![\w'])N'", "'");
        sql = Regex.Replace(sql, @"\[?\bdbo\]?\.", "", I);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", I);
        // SQLite's length counts trailing spaces and SQL Server's LEN does not: for 'ab  ' it is 4
        // here and 2 there.
        sql = Regex.Replace(sql, @"\blen\s*\(", "length(", I);
        sql = Regex.Replace(sql, @"\bdateadd\s*\(\s*(\w+)\s*,", "dateadd('$1',", I);
        if (Regex.IsMatch(sql, @"^\s*create\s+table\b", I))
        {
            // Seed and increment are dropped, and AUTOINCREMENT numbers from 1 in steps of 1. So
            // IDENTITY(100, 5) starts at 1 here and at 100 in SQL Server.
            sql = Regex.Replace(sql, @"\b(big)?int\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", I);
            sql = Regex.Replace(sql, @"\b(n?varchar|n?char|n?text)\b(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", I);
            if (scriptDatabase.Equals("Logs", StringComparison.OrdinalIgnoreCase))
                sql = Regex.Replace(sql, @"^\s*create\s+table\s+", "CREATE TABLE logs.", I);
        }
        string limit = null, returning = null;
        var top = Regex.Match(sql, @"\bselect\s+top\s*\(?\s*(\d+)\s*\)?\s*\.?", I);
        if (top.Success)
        {
            limit = top.Groups[1].Value;
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "select ");
        }
        var output = Regex.Match(sql, @"\boutput\s+inserted\.(\w+)", I);
        if (output.Success)
        {
            returning = output.Groups[1].Value;
            sql = sql.Remove(output.Index, output.Length);
        }
        sql = sql.Trim().TrimEnd(';');
        if (limit != null)
            sql += " LIMIT " + limit;
        if (returning != null)
            sql += " RETURNING " + returning;
        return sql;
    }

    /// <summary>Splits on ';' outside quotes and brackets; blank statements are dropped.</summary>
    public static List<string> SplitStatements(string batch)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        char quote = '\0';
        for (int i = 0; i < batch.Length; i++)
        {
            char ch = batch[i];
            if (quote != '\0')
            {
                if (ch == quote)
                    quote = '\0';
            }
            else if (ch == '\'' || ch == '"')
                quote = ch;
            else if (ch == '[')
                quote = ']';
            else if (ch == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
            {
                while (i < batch.Length && batch[i] != '\n')
                    i++;
                continue;
            }
            else if (ch == ';')
            {
                statements.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(ch);
        }
        statements.Add(current.ToString());
        return statements.Where(s => s.Trim().Length > 0).ToList();
    }
}
