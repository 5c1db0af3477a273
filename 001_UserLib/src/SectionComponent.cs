/*
 * Holds one delimited item of a section as its lines, each with its content and source line
 * number.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class SectionComponent
    {
        public List<ComponentLine> ComponentLines { get; set; }

        public SectionComponent()
        {
            ComponentLines = new List<ComponentLine>();
        }
    }
}
