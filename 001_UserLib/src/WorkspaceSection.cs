/*
 * Stores a section's heading, the line it began on, and its components in file order.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class WorkspaceSection
    {
        public string Heading { get; set; }
        public int StartingLineNumber { get; set; }

        public List<SectionComponent> SectionComponents { get; set; }

        public WorkspaceSection()
        {
            SectionComponents = new List<SectionComponent>();
        }
    }
}
