using System;

namespace UserLib
{
    /// <summary>
    /// ComponentLine consists of the line under consideration and the line's number.
    /// </summary>
    public class ComponentLine
    {
        /// <summary>
        /// Reported in WorkspaceFileException so errors point at the source line.
        /// </summary>
        public int LineNumber { get; set; }
        public String Content { get; set; }
    }

}
