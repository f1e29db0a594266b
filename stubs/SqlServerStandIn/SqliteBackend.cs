// Part of the SQL Server stand-in (see Program.cs): runs the SQL on SQLite, one file per database
// (<data>/<Initial Catalog>.sqlite), made on first use from <schema>/<Initial Catalog>.sql and then
// <schema>/<Initial Catalog>.settings.sql when there is one. Translates the T-SQL this project uses,
// and no more: TOP n, OUTPUT inserted.col, format(getDate(),'yyyyMMddHHmmssfff'), statements with no
// semicolon between them, identity columns, nvarchar(max), CREATE PROCEDURE ... AS SELECT (kept as a
// view and run by name), GO between batches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqliteBackend
    {
        private readonly string dataFolder;
        private readonly string schemaFolder;
        private readonly object creating = new object();

        public SqliteBackend(string dataFolder, string schemaFolder)
        {
            this.dataFolder = dataFolder;
            this.schemaFolder = schemaFolder;
        }

        public SqliteSession Open(string database)
        {
            lock (creating)
            {
                string file = Path.Combine(dataFolder, database + ".sqlite");
                bool isNew = !File.Exists(file);
                string schema = Path.Combine(schemaFolder, database + ".sql");
                if (isNew && !File.Exists(schema))
                    throw new FileNotFoundException("No schema script " + schema);
                Directory.CreateDirectory(dataFolder);
                SqliteSession session = new SqliteSession("Data Source=" + file);
                if (isNew)
                {
                    session.RunScript(File.ReadAllText(schema));
                    string settings = Path.Combine(schemaFolder, database + ".settings.sql");
                    if (File.Exists(settings)) session.RunScript(File.ReadAllText(settings));
                }
                return session;
            }
        }
    }

    public class Column
    {
        public string Name;
        public ColumnType Type;
    }

    /// <summary>One statement's outcome: a result set (Columns, Rows), a row count, or an Error.</summary>
    public class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public int RowsAffected;
        public string Error;
    }

    public class SqliteSession : IDisposable
    {
        private readonly SqliteConnection connection;

        public SqliteSession(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
            connection.Open();
            // SQLite waits up to 10 seconds on a locked file and then fails, whereas SQL Server by
            // default waits for a lock with no time limit.
            using (SqliteCommand pragma = new SqliteCommand("PRAGMA busy_timeout = 10000", connection))
                pragma.ExecuteNonQuery();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>Runs a T-SQL script whose batches are separated by GO lines; throws on the first error.</summary>
        public void RunScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                StatementResult failed = Execute(batch, new Dictionary<string, object>()).FirstOrDefault(r => r.Error != null);
                if (failed != null) throw new InvalidOperationException(failed.Error);
            }
        }

        /// <summary>Runs each statement of a batch until one fails.</summary>
        public List<StatementResult> Execute(string batch, Dictionary<string, object> parameters)
        {
            List<StatementResult> results = new List<StatementResult>();
            foreach (string statement in Translate(batch))
            {
                StatementResult result = new StatementResult();
                results.Add(result);
                try
                {
                    using (SqliteCommand command = new SqliteCommand(statement, connection))
                    {
                        foreach (KeyValuePair<string, object> p in parameters)
                        {
                            if (Regex.IsMatch(statement, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase))
                                command.Parameters.Add(new SqliteParameter(p.Key, ToSqlite(p.Value)));
                        }
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount == 0)
                            {
                                result.RowsAffected = reader.RecordsAffected;
                                continue;
                            }
                            result.Rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            result.Columns = new List<Column>();
                            for (int i = 0; i < reader.FieldCount; i++)
                                result.Columns.Add(new Column { Name = reader.GetName(i), Type = TypeOf(reader.GetDataTypeName(i), result.Rows.Select(r => r[i])) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    break;
                }
            }
            return results;
        }

        private static object ToSqlite(object value)
        {
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (value is decimal) return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>The SQL Server type of a column, from its declared type, else from its values.</summary>
        private static ColumnType TypeOf(string declared, IEnumerable<object> values)
        {
            string t = (declared ?? "").ToLowerInvariant();
            if (t.Contains("bigint")) return new ColumnType { Of = ColumnType.Kind.BigInt };
            if (t.Contains("int")) return new ColumnType { Of = ColumnType.Kind.Int };
            if (t == "bit") return new ColumnType { Of = ColumnType.Kind.Bit };
            if (t.StartsWith("decimal") || t.StartsWith("numeric") || t == "money")
            {
                Match scale = Regex.Match(t, @",\s*(\d+)\s*\)");
                return new ColumnType { Of = ColumnType.Kind.Decimal, Scale = (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : t == "money" ? 4 : 0) };
            }
            if (t.StartsWith("float") || t == "real" || t == "double") return new ColumnType { Of = ColumnType.Kind.Float };
            // Any other declared type, datetime included, is reported as NVarChar, so dates reach
            // the client as text rather than as SQL Server datetime; tinyint and smallint were
            // already reported as Int above.
            if (t.Length > 0) return new ColumnType { Of = ColumnType.Kind.NVarChar };

            object first = values.FirstOrDefault(v => v != null && !(v is DBNull));
            if (first is long || first is int)
                return new ColumnType { Of = values.All(v => !(v is long) || ((long)v >= int.MinValue && (long)v <= int.MaxValue)) ? ColumnType.Kind.Int : ColumnType.Kind.BigInt };
            if (first is double) return new ColumnType { Of = ColumnType.Kind.Float };
            return new ColumnType { Of = ColumnType.Kind.NVarChar };
        }

        /// <summary>Turns a T-SQL batch into SQLite statements.</summary>
        public static List<string> Translate(string batch)
        {
            const RegexOptions I = RegexOptions.IgnoreCase;
            // This strips from any -- to the end of the line, inside string literals too, where
            // SQL Server would keep the dashes as text.
            batch = Regex.Replace(batch, @"--[^\r\n]*", "");
            Match procedure = Regex.Match(batch, @"^\s*create\s+proc(edure)?\s+([\w\.\[\]]+)\s+as\s+(.*)$", I | RegexOptions.Singleline);
            if (procedure.Success)
                return new List<string> { "create view " + procedure.Groups[2].Value + " as " + procedure.Groups[3].Value.Trim().TrimEnd(';') };

            string sql = Regex.Replace(batch, @"format\s*\(\s*getdate\s*\(\s*\)\s*,\s*'yyyyMMddHHmmssfff'\s*\)", "replace(strftime('%Y%m%d%H%M%f','now','localtime'),'.','')", I);
            // datetime('now','localtime') yields text to the whole second, while SQL Server's
            // getdate() returns a datetime with fractions of a second.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", I);
            sql = Regex.Replace(sql, @"\b(big)?int\s+(not\s+null\s+)?identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?\s+primary\s+key", "integer primary key autoincrement", I);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", I);

            List<string> statements = new List<string>();
            foreach (string part in SplitOutsideQuotes(sql))
            {
                // A new line starting with select, insert, update and the like begins a new
                // statement, so an INSERT ... SELECT written over two lines runs as two statements
                // here, while SQL Server runs it as one.
                foreach (string piece in Regex.Split(part, @"\r?\n(?=\s*(?:select|insert|update|delete|create|drop|exec)\b)", I))
                {
                    string s = piece.Trim();
                    if (s.Length == 0) continue;
                    // Only a bare EXEC name is turned into a select; an EXEC with arguments passes
                    // through unchanged, whereas SQL Server would run the procedure with those
                    // arguments.
                    Match exec = Regex.Match(s, @"^exec(ute)?\s+([\w\.\[\]]+)\s*$", I);
                    if (exec.Success) s = "select * from " + exec.Groups[2].Value;
                    Match top = Regex.Match(s, @"^select\s+top\s*\(?\s*(\d+)\s*\)?\s+", I);
                    if (top.Success) s = "select " + s.Substring(top.Length) + " limit " + top.Groups[1].Value;
                    Match output = Regex.Match(s, @"\s+output\s+(inserted\.\w+(\s*,\s*inserted\.\w+)*)\s+", I);
                    if (output.Success)
                        s = s.Substring(0, output.Index) + " " + s.Substring(output.Index + output.Length) + " returning " + Regex.Replace(output.Groups[1].Value, @"inserted\.", "", I);
                    statements.Add(s);
                }
            }
            return statements;
        }

        private static IEnumerable<string> SplitOutsideQuotes(string sql)
        {
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'') quoted = !quoted;
                else if (sql[i] == ';' && !quoted)
                {
                    yield return sql.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return sql.Substring(start);
        }
    }
}
