using System;

namespace UserLib
{
    /// <summary>
    /// Error in a workspace file. Line and Column stay 0 when not given.
    /// </summary>
    public class WorkspaceFileException : Exception
    {
        public int Line { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// The message without the appended line and column text.
        /// </summary>
        public string ErrorMessage { get; set; }

        public WorkspaceFileException(int line, string message) :
            base($"{message} at line {line}.")
        {
            Line = line;
            ErrorMessage = message;
        }

        public WorkspaceFileException(int line, int column, string message) :
            base($"{message} at line {line}, column {column}.")
        {
            Line = line;
            Column = column;
            ErrorMessage = message;
        }

        public WorkspaceFileException(string message) :
            base(message)
        {
            ErrorMessage = message;
        }
    }
}
