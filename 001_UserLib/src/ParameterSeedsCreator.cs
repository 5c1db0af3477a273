/*
 * Parses the parameterSeeds section into three parallel lists, where entry i of ParameterNames,
 * Seeds and LineNumbers describes the same seed. The first line of each component must read "name
 * = number". Model then matches the names against its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UserLib
{
    public class ParameterSeedsCreator
    {
        public List<string> ParameterNames { get; set; }
        public List<double> Seeds { get; set; }

        public List<int> LineNumbers { get; set; }

        public ParameterSeedsCreator(WorkspaceSection parameterSeedsSection)
        {
            ParameterNames = new List<string>();
            Seeds = new List<double>();
            LineNumbers = new List<int>();

            foreach (SectionComponent sc in parameterSeedsSection.SectionComponents)
            {
                // Splitting on '=' must give exactly two parts, so "a = 0.5" passes, while "a" or
                // "a = 1 = 2" throws.
                string[] toks = sc.ComponentLines.First().Content.Split('=');

                if (toks.Length != 2)
                {
                    throw new WorkspaceFileException(sc.ComponentLines.First().LineNumber, "Invalid parameter seed specification");
                }

                string paramName = toks[0].Trim();
                double seed;
                // An empty name such as " = 0.3", or a value that is not numeric, throws with the
                // component's line.
                if (string.IsNullOrEmpty(paramName) || !double.TryParse(toks[1].Trim(), out seed))
                {
                    throw new WorkspaceFileException(sc.ComponentLines.First().LineNumber, "Invalid parameter seed specification");
                }

                ParameterNames.Add(paramName);
                Seeds.Add(seed);
                LineNumbers.Add(sc.ComponentLines.First().LineNumber);
            }
        }
    }
}
