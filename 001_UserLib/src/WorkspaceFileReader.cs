/*
 * Reads trimmed lines with comments stripped, skipping blank and comment-only lines, while
 * LineNumber counts every physical line read.
 */
using System.IO;

namespace UserLib
{
    public class WorkspaceFileReader : IWorkspaceFileReader
    {
        public int LineNumber { get; set; }

        private StreamReader sr;

        public WorkspaceFileReader(StreamReader sr)
        {
            this.sr = sr;
            LineNumber = 0;
        }

        /// <summary>
        /// Given the lines "#c", "" and "parameters", returns "parameters" with LineNumber 3;
        /// returns null at end of input.
        /// </summary>
        public string ReadLine()
        {            
            string line = getLine();

            if (line == null) return null;

            while(string.IsNullOrEmpty(line) || line.Substring(0, 1) == WorkspaceTokens.Comment)
            {
                LineNumber++;
                line = getLine();

                if (line == null) return null;
            }

            LineNumber++;
            return line;
        }

        private string getLine()
        {
            string line = sr.ReadLine();
            if (line == null) return null;

            // An index of 0 marks a whole-line comment, which ReadLine skips; a "#" found later in
            // the line cuts off the rest.
            int index = line.IndexOf(WorkspaceTokens.Comment);                    
            if (index > 0) line = line.Substring(0, index);

            return line.Trim();
        }
    }
}
