// Stand-in for SQL Server: the engine. Each database is one SQLite file in the data folder; the
// session's database is SQLite's main, every other one is attached under its own name. It runs the
// T-SQL forms that the tool set, its tests and the README example send, translated to SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServer
{
    internal class SqlError : Exception
    {
        public int Number { get; }

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    internal class Result
    {
        public List<string> Columns;
        public List<object[]> Rows;
        public long Count = -1;
        public string Database, PreviousDatabase;
    }

    internal class Engine : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly string dataDir;
        private SqliteConnection connection;

        public string Database { get; private set; }
        public string LoginDatabase { get; set; }

        public Engine(string dataDir)
        {
            this.dataDir = dataDir;
        }

        #region Databases

        public static void Create(string dataDir, string name)
        {
            using (var created = Open(Path.Combine(dataDir, name + ".db")))
            using (var command = new SqliteCommand("CREATE TABLE sys_sequences (name TEXT PRIMARY KEY COLLATE NOCASE, current_value INTEGER)", created))
                command.ExecuteNonQuery();
        }

        private static SqliteConnection Open(string file)
        {
            var opened = new SqliteConnection($"Data Source={file};Version=3;Default Timeout=30");
            opened.Open();
            return opened;
        }

        private string FileOf(string name)
        {
            return Directory.GetFiles(dataDir, "*.db").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        public void Use(string name)
        {
            var file = FileOf(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            connection?.Dispose();
            connection = Open(file);
            Database = Path.GetFileNameWithoutExtension(file);
            foreach (var other in Directory.GetFiles(dataDir, "*.db").Where(f => f != file))
                Scalar($"ATTACH DATABASE @file AS \"{Path.GetFileNameWithoutExtension(other)}\"", new Dictionary<string, object> { ["@file"] = other });
        }

        private bool TableExists(string table)
        {
            return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM main.sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", new Dictionary<string, object> { ["@name"] = table })) > 0;
        }

        public void Dispose()
        {
            connection?.Dispose();
        }

        #endregion

        #region Statements

        public void Execute(string sql, IDictionary<string, object> parameters, List<Result> results, Action<string> info)
        {
            var script = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> errors) as TSqlScript;
            // Only the first parse error is raised, always as number 102, where SQL Server reports
            // each error with its own number. An error anywhere in the text stops every statement
            // before any of them runs.
            if (errors.Count > 0) throw new SqlError(102, errors[0].Message);
            foreach (var statement in script.Batches.SelectMany(b => b.Statements))
                Run(sql, statement, parameters, results, info);
        }

        private void Run(string sql, TSqlStatement statement, IDictionary<string, object> parameters, List<Result> results, Action<string> info)
        {
            if (statement is BeginEndBlockStatement block)
            {
                foreach (var inner in block.StatementList.Statements)
                    Run(sql, inner, parameters, results, info);
                return;
            }
            if (statement is IfStatement condition)
            {
                var predicate = Regex.Match(Text(sql, condition.Predicate), @"^OBJECT_ID\s*\(\s*N?'(?:\[?\w+\]?\.)?\[?(\w+)\]?'\s*(?:,\s*N?'U'\s*)?\)\s+IS\s+(NOT\s+)?NULL$", Options);
                // Only this OBJECT_ID form runs, and it looks only for tables in the current
                // database. SQL Server evaluates any predicate, and its OBJECT_ID also finds other
                // object types and objects in other databases.
                if (!predicate.Success) throw new SqlError(50000, "Only OBJECT_ID(...) IS [NOT] NULL conditions are served.");
                var branch = TableExists(predicate.Groups[1].Value) == predicate.Groups[2].Success ? condition.ThenStatement : condition.ElseStatement;
                if (branch != null) Run(sql, branch, parameters, results, info);
                return;
            }

            var text = Translate(Text(sql, statement).TrimEnd(';', ' ', '\r', '\n', '\t'));
            Match match;
            // SET statements such as SET NOCOUNT or SET QUOTED_IDENTIFIER are accepted and ignored
            // here, whereas SQL Server applies them to the session.
            if (Regex.IsMatch(text, @"^SET\s", Options))
                return;
            // PRINT is served only with a single string literal; SQL Server prints any expression.
            // Other PRINT forms fall through to SQLite.
            if ((match = Regex.Match(text, @"^PRINT\s+'((?:[^']|'')*)'$", Options)).Success)
                info(match.Groups[1].Value.Replace("''", "'"));
            else if ((match = Regex.Match(text, @"^USE\s+(\w+)$", Options)).Success)
            {
                var previous = Database;
                Use(match.Groups[1].Value);
                results.Add(new Result { Database = Database, PreviousDatabase = previous });
            }
            else if ((match = Regex.Match(text, @"^CREATE\s+DATABASE\s+(\w+)$", Options)).Success)
            {
                if (FileOf(match.Groups[1].Value) != null) throw new SqlError(1801, $"Database '{match.Groups[1].Value}' already exists. Choose a different database name.");
                Create(dataDir, match.Groups[1].Value);
                Use(Database);
                results.Add(new Result());
            }
            else if ((match = Regex.Match(text, @"^DROP\s+DATABASE\s+(\w+)$", Options)).Success)
            {
                var file = FileOf(match.Groups[1].Value) ?? throw new SqlError(3701, $"Cannot drop the database '{match.Groups[1].Value}', because it does not exist or you do not have permission.");
                if (string.Equals(match.Groups[1].Value, Database, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, $"Cannot drop database \"{Database}\" because it is currently in use.");
                Scalar($"DETACH DATABASE \"{Path.GetFileNameWithoutExtension(file)}\"", null);
                File.Delete(file);
                results.Add(new Result());
            }
            else if ((match = Regex.Match(text, @"^DBCC\s+CHECKIDENT\s*\(\s*'(?:\w+\.)?(\w+)'\s*,\s*RESEED\s*,\s*(-?\d+)\s*\)(?:\s+WITH\s+NO_INFOMSGS)?$", Options)).Success)
            {
                if (!TableExists(match.Groups[1].Value)) throw new SqlError(2501, $"Cannot find a table or object with the name \"{match.Groups[1].Value}\". Check the system catalog.");
                var values = new Dictionary<string, object> { ["@name"] = match.Groups[1].Value, ["@seq"] = long.Parse(match.Groups[2].Value) };
                if (Execute("UPDATE main.sqlite_sequence SET seq = @seq WHERE name = @name COLLATE NOCASE", values) == 0)
                    Execute("INSERT INTO main.sqlite_sequence (name, seq) SELECT name, @seq FROM main.sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", values);
                results.Add(new Result());
            }
            else if ((match = Regex.Match(text, @"^CREATE\s+SEQUENCE\s+(\w+)(?:\s+AS\s+\w+)?\s+START\s+WITH\s+(-?\d+)(?:\s+INCREMENT\s+BY\s+-?\d+)?$", Options)).Success)
            {
                Execute("INSERT INTO main.sys_sequences (name, current_value) VALUES (@name, @value)", new Dictionary<string, object> { ["@name"] = match.Groups[1].Value, ["@value"] = long.Parse(match.Groups[2].Value) });
                results.Add(new Result());
            }
            else if ((match = Regex.Match(text, @"^ALTER\s+SEQUENCE\s+(\w+)\s+RESTART\s+WITH\s+(-?\d+)$", Options)).Success)
            {
                if (Execute("UPDATE main.sys_sequences SET current_value = @value WHERE name = @name", new Dictionary<string, object> { ["@name"] = match.Groups[1].Value, ["@value"] = long.Parse(match.Groups[2].Value) }) == 0)
                    throw new SqlError(15151, $"Cannot alter the sequence '{match.Groups[1].Value}', because it does not exist or you do not have permission.");
                results.Add(new Result());
            }
            else
                results.Add(Query(text, parameters));
        }

        private static string Text(string sql, TSqlFragment fragment)
        {
            return sql.Substring(fragment.StartOffset, fragment.FragmentLength);
        }

        /// <summary>
        /// T-SQL to SQLite: [names], N'text', three-part and dbo names, table hints, ISNULL,
        /// sys.sequences, HAS_PERMS_BY_NAME (every login holds every permission) and IDENTITY.
        /// </summary>
        private string Translate(string text)
        {
            text = Regex.Replace(text, @"\[(\w+)\]", "$1");
            text = Regex.Replace(text, @"\bN'", "'");
            text = Regex.Replace(text, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", Options);
            text = Regex.Replace(text, @"\b(\w+)\.dbo\.(\w+)", m => (string.Equals(m.Groups[1].Value, Database, StringComparison.OrdinalIgnoreCase) ? "main" : m.Groups[1].Value) + "." + m.Groups[2].Value, Options);
            text = Regex.Replace(text, @"\bdbo\.", "", Options);
            text = Regex.Replace(text, @"\bISNULL\s*\(", "IFNULL(", Options);
            text = Regex.Replace(text, @"\bsys\.sequences\b", "sys_sequences", Options);
            text = Regex.Replace(text, @"\bHAS_PERMS_BY_NAME\s*\([^)]*\)", "1", Options);
            return Regex.Replace(text, @"\b(?:BIG)?INT\s+IDENTITY(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
        }

        private Result Query(string text, IDictionary<string, object> parameters)
        {
            try
            {
                if (Regex.IsMatch(text, @"^(INSERT|UPDATE|DELETE)\s", Options))
                    return new Result { Count = Execute(text, parameters) };
                using (var command = Command(text, parameters))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                        return new Result();
                    var result = new Result { Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList(), Rows = new List<object[]>() };
                    while (reader.Read())
                        result.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Value(reader.GetValue(i))).ToArray());
                    result.Count = result.Rows.Count;
                    return result;
                }
            }
            catch (SqliteException ex)
            {
                var missing = Regex.Match(ex.Message, @"no such table: (\S+)");
                if (missing.Success) throw new SqlError(208, $"Invalid object name '{missing.Groups[1].Value}'.");
                // Any other SQLite failure is reported as number 50000 with SQLite's own message,
                // not the number SQL Server would raise.
                throw new SqlError(50000, ex.Message);
            }
        }

        /// <summary>
        /// Whole numbers go back as bigint, whatever column type SQLite declares.
        /// </summary>
        private static object Value(object value)
        {
            return value is DBNull ? null : value is int || value is short || value is byte ? Convert.ToInt64(value) : value;
        }

        private int Execute(string text, IDictionary<string, object> parameters)
        {
            using (var command = Command(text, parameters))
                return command.ExecuteNonQuery();
        }

        private object Scalar(string text, IDictionary<string, object> parameters)
        {
            using (var command = Command(text, parameters))
                return command.ExecuteScalar();
        }

        private SqliteCommand Command(string text, IDictionary<string, object> parameters)
        {
            var command = new SqliteCommand(text, connection);
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
                if (text.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            return command;
        }

        #endregion
    }
}
