/*
 * Reads a workspace-format file and keeps its category counts section. Parse must run first, since
 * CategoryCountsSection stays null until it succeeds.
 */
using System;
using System.IO;

namespace UserLib
{
    public class CategoryCountsFile
    {
        public WorkspaceSection? CategoryCountsSection { get; set; }

        /// <summary>
        /// Parse the category counts file.
        /// </summary>
        /// <param name="fileName">Name of the file to be parsed</param>
        public void Parse(string fileName)
        {
            WorkspaceFileReader reader = new WorkspaceFileReader(new StreamReader(fileName));
            WorkspaceParser parser = new WorkspaceParser();
            parser.Parse(reader);
            // Takes the first section whose heading matches the category counts token; any other
            // sections in the file are ignored.
            CategoryCountsSection = parser.WorkspaceSections.Find(x => x.Heading == WorkspaceTokens.CategoryCountsSection);
            if (CategoryCountsSection == null) throw new Exception("Category counts not found in file \"" + fileName + ".\"");
        }
    }
}
