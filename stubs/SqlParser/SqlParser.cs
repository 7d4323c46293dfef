// Stand-in for Microsoft.SqlServer.Management.SqlParser, which NuGet does not serve. It holds only
// the members that TSQLCommand calls and hands the parse on to ScriptDom's T-SQL parser and tokenizer.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.SqlParser.Common;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Microsoft.SqlServer.Management.SqlParser.Common
{
    public enum TransactSqlVersion { Current }

    public enum DatabaseCompatibilityLevel { Current }
}

namespace Microsoft.SqlServer.Management.SqlParser.Parser
{
    public class ParseOptions
    {
        public bool IsQuotedIdentifierSet { get; set; }
        public TransactSqlVersion TransactSqlVersion { get; set; }
        public DatabaseCompatibilityLevel CompatibilityLevel { get; set; }
        public bool IsErrorRecoveryEnabled { get; set; }
    }

    public enum ErrorType { SyntaxError }

    public class Location
    {
        public int LineNumber { get; set; }
        public int ColumnNumber { get; set; }
        public int Offset { get; set; }
    }

    public class Error
    {
        public ErrorType Type { get; set; }
        public bool IsWarning { get; set; }
        public string Message { get; set; }
        public Location Start { get; set; }
    }

    public class Batch
    {
        public string Sql { get; set; }
        public int Length { get { return Sql.Length; } }
    }

    public class Script
    {
        public IEnumerable<Batch> Batches { get; set; }
    }

    public class ParseResult
    {
        public IEnumerable<Error> Errors { get; set; }
        public Script Script { get; set; }
    }

    public static class Parser
    {
        /// <summary>
        /// Splits the text into its batches at the GO separators, whether or not they parse, and
        /// reports the syntax errors found.
        /// </summary>
        public static ParseResult Parse(string sql, ParseOptions options)
        {
            // Only IsQuotedIdentifierSet is read. The version, compatibility level and
            // error-recovery options are ignored, and the ScriptDom 160 grammar is always used.
            // IsWarning is never set, so every reported error reads as a non-warning.
            var parser = new TSql160Parser(options.IsQuotedIdentifierSet);
            parser.Parse(new StringReader(sql), out IList<ParseError> errors);
            var batches = new List<Batch>();
            var start = 0;
            foreach (var separator in parser.GetTokenStream(new StringReader(sql), out _).Where(t => t.TokenType == TSqlTokenType.Go || t.TokenType == TSqlTokenType.EndOfFile))
            {
                var text = sql.Substring(start, separator.Offset - start).Trim();
                if (text.Length > 0) batches.Add(new Batch { Sql = text });
                start = separator.Offset + (separator.Text ?? string.Empty).Length;
            }
            return new ParseResult
            {
                Errors = errors.Select(e => new Error { Type = ErrorType.SyntaxError, Message = e.Message, Start = new Location { LineNumber = e.Line, ColumnNumber = e.Column, Offset = e.Offset } }).ToList(),
                Script = new Script { Batches = batches }
            };
        }
    }
}
