/*
 * Reads one workspace section per Parse call from the shared file reader, leaving the reader at
 * the start of the next section. A heading line is followed by lines whose items are separated by
 * commas; a semicolon ends the section, and one item may span several lines. A first line that
 * contains a colon instead starts the legacy category-count format, which consumes the rest of the
 * file. Parse returns null at end of input, and WorkspaceParser uses that to stop.
 */
using System;
using System.Linq;

namespace UserLib
{
    public class WorkspaceSectionParser
    {
        public WorkspaceSection Parse(IWorkspaceFileReader fileReader)
        {            
            string line = fileReader.ReadLine();

            // The reader skips blank lines, so this branch is reached only at end of input.
            if (string.IsNullOrEmpty(line)) return null;

            WorkspaceSection ws = new WorkspaceSection();
            ws.StartingLineNumber = fileReader.LineNumber;

            if(line.Contains(':'))
            {
                //this is a legacy category count section
                ws.Heading = WorkspaceTokens.CategoryCountsSection;
                ParseLegacyCategoryCountsSection(line, fileReader, ws);
                return ws;
            }

            // A heading such as "profileLikelihoodRequests;" ends the section immediately, with no
            // components.
            if (line[line.Length - 1] == WorkspaceTokens.SectionTerminator)
            {
                ws.Heading = line.Substring(0, line.Length - 1);
                return ws;
            }
            else
            {
                ws.Heading = line;
            }

            bool endOfSection = false;

            // sc carries an item across lines until a trailing comma or semicolon closes it.
            SectionComponent sc = new SectionComponent();

            while (!endOfSection)
            {
                bool endOfSectionComponent = false;

                line = fileReader.ReadLine();
                // Input that ends before a semicolon throws, without a line number.
                if (string.IsNullOrEmpty(line)) throw new WorkspaceFileException("Invalid file format");

                // The trailing marker is removed before splitting, so "a, b," becomes "a, b", and
                // its last token then closes the open item.
                if (line[line.Length - 1] == WorkspaceTokens.SectionTerminator)
                {
                    endOfSection = true;
                    endOfSectionComponent = true;
                    line = line.Substring(0, line.Length - 1);
                }
                else if (line[line.Length - 1] == WorkspaceTokens.ComponentDelimiter)
                {
                    endOfSectionComponent = true;
                    line = line.Substring(0, line.Length - 1);
                }

                if (line.Contains(WorkspaceTokens.ComponentDelimiter))
                {

                    // Every token but the last closes an item, and the first token completes any
                    // item continued from earlier lines. For example, "a, b," followed by "c;"
                    // yields the items a, b and c.
                    string[] toks = line.Split(WorkspaceTokens.ComponentDelimiter);

                    for (int i = 0; i < toks.Length - 1; i++)
                    {
                        string newTok = toks[i].Trim();
                        sc.ComponentLines.Add(new ComponentLine() { Content = newTok, LineNumber = fileReader.LineNumber });
                        ws.SectionComponents.Add(sc);
                        sc = new SectionComponent();
                    }

                    // The last token stays open unless the line ended with a comma or a semicolon.
                    sc.ComponentLines.Add(new ComponentLine() { Content = toks[toks.Length - 1].Trim(), LineNumber = fileReader.LineNumber });

                    if (endOfSectionComponent)
                    {
                        ws.SectionComponents.Add(sc);


                        if (!endOfSection)
                        {
                            sc = new SectionComponent();
                        }
                    }

                }
                else
                {
                    // A line without commas continues the current item, as with an expression
                    // written over several lines.
                    sc.ComponentLines.Add(new ComponentLine() { Content = line, LineNumber = fileReader.LineNumber });

                    if (endOfSectionComponent)
                    {
                        ws.SectionComponents.Add(sc);

                        if (!endOfSection)
                        {
                            sc = new SectionComponent();
                        }
                    }
                }
            }

            return ws;
        }

        /// <summary>
        /// Every remaining line is read as "label: count", so a legacy section must be the last one
        /// in the file.
        /// </summary>
        private void ParseLegacyCategoryCountsSection(string firstLine,
            IWorkspaceFileReader fileReader,
            WorkspaceSection categoryCountsSection)
        {
            ParseLegacyCategoryCountsLine(firstLine, categoryCountsSection.StartingLineNumber, categoryCountsSection);

            string line = fileReader.ReadLine();

            while (line != null)
            {

                ParseLegacyCategoryCountsLine(line, fileReader.LineNumber, categoryCountsSection);

                line = fileReader.ReadLine();
            }
        }

        /// <summary>
        /// Each line becomes two items, label then count; "red: 12" gives "red" and "12". Text
        /// after a second colon is dropped, and a line without a colon throws.
        /// </summary>
        private void ParseLegacyCategoryCountsLine(string line, int lineNumber, WorkspaceSection categoryCountsSection)
        {
            SectionComponent sc = new SectionComponent();

            string[] toks = line.Split(':');
            if (toks.Length < 2) throw new WorkspaceFileException(lineNumber, "Invalid counts");

            sc.ComponentLines.Add(new ComponentLine() { Content = toks[0].Trim(), LineNumber = lineNumber });
            categoryCountsSection.SectionComponents.Add(sc);

            sc = new SectionComponent();
            sc.ComponentLines.Add(new ComponentLine() { Content = toks[1].Trim(), LineNumber = lineNumber });
            categoryCountsSection.SectionComponents.Add(sc);
        }
    }
}
