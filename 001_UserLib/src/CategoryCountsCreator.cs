using System;
using System.Collections.Generic;
using System.Linq;

namespace UserLib
{
    /// <summary>
    /// Pairs each label with the count that follows it. Components must alternate label then count,
    /// starting with a label.
    /// </summary>
    public class CategoryCountsCreator
    {
        public List<string> CategoryLabels { get; set; }
        public List<int> CategoryCounts { get; set; }
        public List<int> LineNumbers { get; set; }

        /// <summary>
        /// Constructor for this class.  Parses the catgeory count section of the input workspace file.  There must be one category label
        /// for each category count.
        /// </summary>
        /// <param name="categoryCountsSection">The workspace section containing the category counts.</param>
        public CategoryCountsCreator(WorkspaceSection categoryCountsSection)
        {
            CategoryLabels = new List<string>();
            CategoryCounts = new List<int>();
            LineNumbers = new List<int>();
            bool isLabel = true;
            foreach (SectionComponent sectionComponent in categoryCountsSection.SectionComponents)
            {
                if (isLabel)            // first line of section component is category label
                {
                    // Only the first line of each component is read; any further lines are
                    // ignored.
                    CategoryLabels.Add(sectionComponent.ComponentLines.First().Content);  
                    isLabel = false;
                    // Line numbers are recorded for labels only, so LineNumbers lines up with
                    // CategoryLabels.
                    LineNumbers.Add(sectionComponent.ComponentLines.First().LineNumber);
                }
                else
                {
                    // TryParse accepts a leading sign and surrounding white space.
                    bool success = Int32.TryParse(sectionComponent.ComponentLines.First().Content, out int count);
                    if (success == false) throw new WorkspaceFileException(sectionComponent.ComponentLines.First().LineNumber, "Invalid counts");
                    CategoryCounts.Add(count);
                    isLabel = true;
                }
            }
        }
    }
}
