/*
 * Runs a .sql script in-process over SqlClient. It reads the file, substitutes $(name) variables,
 * and parses the text with the SQL Server script parser to log syntax issues and split it into
 * batches. It then executes the batches in order on one connection opened inside an
 * ImpersonatedUser scope. Server info messages, row counts, parse issues and errors gather in
 * _log, which is written beside the script after the connection closes. The result is 0 on
 * success, or else an error code and message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.SqlParser.Common;
using Microsoft.SqlServer.Management.SqlParser.Parser;

namespace InstallerDB
{
    internal class TSQLCommand : ICommand
    {
        #region Properties

        /// <summary>
        /// Sent as the first command so that the session treats double-quoted text as string
        /// literals, which matches IsQuotedIdentifierSet = false in the parse options.
        /// </summary>
        private const string _defaultPrefix = "SET QUOTED_IDENTIFIER OFF;";

        public bool RetryNeeded { get; set; }
        public string RetryReason { get; set; }

        /// <summary>
        /// Shared by Run and the InfoMessage handler. Run replaces it on each call, and the handler
        /// appends to whichever builder is current.
        /// </summary>
        private StringBuilder _log;

        #endregion

        #region CTor

        public TSQLCommand()
        {
            RetryNeeded = false;
            RetryReason = string.Empty;
        }

        #endregion

        #region Methods

        public (int exitCode, string misc) Run(ParamArgs paramArgs)
        {
            // Starts at 1 as a generic failure code. Only a complete run sets it to 0, and a
            // SqlException replaces it with the server's first error number.
            var exceptionCode = 1;
            var exceptionMessage = string.Empty;
            // On the two early returns below nothing is written to this log; only the message goes
            // back.
            var logFileName = Common.PrepareLogFile($"{paramArgs.FilePath}.log");

            if (!File.Exists(paramArgs.FilePath))
            {
                exceptionMessage = $"An error occurred during script execution. Reason: '{paramArgs.FilePath}': Invalid filename.";
                LoggerWrap.CriticalMsg(exceptionMessage);
                return (exceptionCode, exceptionMessage);
            }
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = paramArgs.Port > -1 ? $"{paramArgs.SqlServerInstanceName},{paramArgs.Port}" : paramArgs.SqlServerInstanceName,
                InitialCatalog = paramArgs.Database,
                IntegratedSecurity = true,
                ApplicationName = "Installer and Patch Infrastructure"
            };

            var fileContent = string.Empty;
            // The true argument detects the encoding from a byte order mark and otherwise reads
            // the file as UTF-8.
            using (var reader = new StreamReader(paramArgs.FilePath, true))
                fileContent = reader.ReadToEnd();

            if (paramArgs.variables != null && paramArgs.variables.Count > 0)
            {
                foreach (var item in paramArgs.variables)
                {
                    // The key goes into the pattern unescaped, between \$\( and \), and matches
                    // without regard to case. Each $ in the value is doubled because $ is special
                    // in replacement strings. For example, key Db with value X$1 turns $(db) into
                    // X$1.
                    if (!string.IsNullOrEmpty(item.Value))
                        fileContent = Regex.Replace(fileContent, $@"\$\({item.Key}\)", item.Value.Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    else
                        throw new NoNullAllowedException(string.Format("Invalid value has received for {0} variable", item.Key));
                }
            }

            _log = new StringBuilder();
            using (var connection = new SqlConnection(builder.ToString()))
            {
                // Opening the connection and running every batch both happen inside this scope,
                // which ends only after finally has closed the connection.
                using (new ImpersonatedUser())
                {
                    try
                    {
                        if (connection.State != ConnectionState.Open) connection.Open();
                    }
                    catch (Exception ex)
                    {
                        // The failure message lists the target and the Domain\UserName from
                        // ParamArgs, and the code stays 1.
                        exceptionMessage = string.Format("Can't connect to the server. \nServer: {0}\nPort: {1}\nDatabase: {2}\nRunning under: {3}\\{4}\nReason: {5}",
                                                                         paramArgs.SqlServerInstanceName, paramArgs.Port, paramArgs.Database, paramArgs.Domain, paramArgs.UserName, ex.Message);
                        LoggerWrap.CriticalMsg(exceptionMessage);
                        return (exceptionCode, exceptionMessage);
                    }
                    // Attached only after a successful open, so server PRINT and info text land in
                    // _log; finally detaches it.
                    connection.InfoMessage += connection_InfoMessage;
                    try
                    {
                        var parseOptions = new ParseOptions
                        {
                            IsQuotedIdentifierSet = false,
                            TransactSqlVersion = TransactSqlVersion.Current,
                            CompatibilityLevel = DatabaseCompatibilityLevel.Current,
                            IsErrorRecoveryEnabled = false
                        };

                        var parsedSql = Parser.Parse(fileContent, parseOptions);
                        // Parse issues are only logged, with no separator between entries, and
                        // execution still goes ahead with the batches the parser produced.
                        if (parsedSql.Errors.Any())
                        {
                            _log.Append("Sql Parser has detected the following issues:" + Environment.NewLine + Environment.NewLine);
                            foreach (var error in parsedSql.Errors)
                                _log.Append(string.Format(@"{0} {1}: {2} Line Number: {3}, Column Number: {4}, Offset: {5}",
                                                            error.Type.ToString().Replace("Error",""),
                                                            error.IsWarning ? "Warning" : "Error",
                                                            error.Message,
                                                            error.Start.LineNumber,
                                                            error.Start.ColumnNumber,
                                                            error.Start.Offset));
                        }

                        // The prefix runs first, then every batch in order, repeated ones too;
                        // empty batches are skipped.
                        var sqlCommandQueue = new Queue<string>(new[] { _defaultPrefix }.Concat(parsedSql.Script.Batches.Where(c=> 0 < c.Length).Select(s => s.Sql)));

                        while (sqlCommandQueue.Count > 0)
                        {
                            // Each batch gets up to 3600 seconds.
                            using (var command = new SqlCommand(sqlCommandQueue.Dequeue(), connection)
                            {
                                CommandTimeout = 3600,
                                CommandType = CommandType.Text
                            })
                            {
                                // ExecuteNonQuery returns -1 when no row count is reported, so
                                // only real counts are logged. For example, an UPDATE that touches
                                // 3 rows logs "(3 rows affected)".
                                var recordsAffected = command.ExecuteNonQuery();
                                if (recordsAffected > -1) _log.AppendFormat(@"({0} rows affected){1}", recordsAffected, Environment.NewLine);
                            }
                        }
                        // Reached only if every batch ran; the first batch that throws stops the
                        // remaining ones.
                        exceptionCode = 0;
                    }
                    catch (SqlException ex)
                    {
                        _log.Append(ex.Message);
                        exceptionMessage = ex.Message;

                        if (ex.Errors != null && ex.Errors.Count > 0)
                            exceptionCode = ex.Errors[0].Number;
                    }
                    catch (Exception ex) when (ex.InnerException != null && ex.InnerException.Message != null)
                    {
                        _log.Append(ex.InnerException.Message);
                        exceptionMessage = ex.InnerException.Message;
                    }
                    catch (Exception ex)
                    {
                        _log.Append(ex.Message);
                        exceptionMessage = ex.Message;
                    }
                    finally
                    {
                        // Runs after success or any caught failure. The connection-failure return
                        // above happens before this try block, so the handler is never left
                        // attached.
                        if (connection != null)
                        {
                            connection.InfoMessage -= connection_InfoMessage;
                            if (connection.State != ConnectionState.Closed) connection.Close();
                        }
                    }
                }
            }
            // Overwrites any earlier log using the system default encoding, and is written whether
            // the run succeeded or failed.
            using (var logWriter = new StreamWriter(logFileName, false, Encoding.Default))
                logWriter.Write(_log);

            return (exceptionCode, exceptionMessage);
        }

        public void Register(System.Collections.Generic.IDictionary<string, ICommand> extensions)
        {
            extensions.Add(".sql", this);
        }

        /// <summary>
        /// Appends server messages to the current Run's log.
        /// </summary>
        private void connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            if (e != null) _log.Append(e.Message);
        }

        #endregion
    }
}
