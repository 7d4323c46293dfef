/*
 * Maps file extensions to the handler objects that run them. A caller constructs one Command,
 * which rebuilds the shared static table, and then looks handlers up through the static
 * GetCommand; Dispose empties the table.
 */
using System;
using System.Collections.Generic;

namespace InstallerDB
{
    public class Command : IDisposable
    {
        #region Properties

        private static Dictionary<string, ICommand> extList;

        #endregion

        #region CTor

        public Command()
        {
            extList = new Dictionary<string, ICommand>();
            new TSQLCommand().Register(extList);
            new RegCommand().Register(extList);
            new ExecutableCommand().Register(extList);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Looks up the extension with the dictionary's default case-sensitive comparer, so ".SQL"
        /// does not match ".sql". A Command must have been constructed first so that extList
        /// exists.
        /// </summary>
        public static ICommand GetCommand(string extension)
        {
            if (extList.ContainsKey(extension))
                return extList[extension];
            throw new NotSupportedException(string.Format("Action on this extension is not supported: {0}", extension));
        }

        public void Dispose()
        {
            extList.Clear();
        }

        #endregion
    }
}
