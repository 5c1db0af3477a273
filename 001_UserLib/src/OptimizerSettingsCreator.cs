/*
 * Reads optimizer settings from the optimizer section, starting from built-in defaults and
 * overriding them component by component. The first component must name the fletch optimizer.
 * Every later component is a single "key = value" line: the key selects a setting, and the value
 * is checked before it is stored. Model copies the resulting properties after construction.
 */
using System;
using System.Linq;

namespace UserLib
{
    public class OptimizerSettingsCreator
    {
        /// <summary>
        /// Used for any key the section omits; UsePreviousEstimatesAsSeeds has no constant and
        /// stays false unless set to yes.
        /// </summary>
        const int DefaultMaxIterations = 20000;
        const double DefaultPrecision = 0.000001;
        const double DefaultStepSize = 0.000001;
        const double DefaultEndingCriterion = 0.0001;

        public bool UsePreviousEstimatesAsSeeds { get; set; }
        public int MaxIterations { get; set; }
        public double Precision { get; set; }
        public double StepSize { get; set; }

        public double EndingCriterion { get; set; }

        public OptimizerSettingsCreator (WorkspaceSection optimizerSettingsSection)
        {
            //set up some default settings
            //they can be overriden by specifying different values in the workspace file
            MaxIterations = DefaultMaxIterations;
            Precision = DefaultPrecision;
            StepSize = DefaultStepSize;
            EndingCriterion = DefaultEndingCriterion;

            // Only the first line of the first component is checked, after trimming and with exact
            // case, so "Fletch" is rejected.
            SectionComponent sc = optimizerSettingsSection.SectionComponents.First();
            if(sc.ComponentLines.First().Content.Trim() != WorkspaceTokens.FletchOptimizer)
            {
                throw new WorkspaceFileException(sc.ComponentLines.First().LineNumber, "Currently the only supported optimizer is \"fletch.\".");
            }

            // Starts at 1 to skip the optimizer name; only the first line of each component is
            // read, so extra lines in a component are ignored.
            for(int i = 1; i < optimizerSettingsSection.SectionComponents.Count(); i++)
            {
                sc = optimizerSettingsSection.SectionComponents[i];
                string line = sc.ComponentLines.First().Content;
                int lineNumber = sc.ComponentLines.First().LineNumber;

                // For example, "maxIterations = 500" splits into two tokens, while a value
                // containing another "=" gives three tokens and throws.
                string[] toks = line.Split('=');

                if(toks.Length != 2)
                {
                    throw new WorkspaceFileException(lineNumber, "Invalid format");
                }

                string key = toks[0].Trim();
                string val = toks[1].Trim();

                int vali;
                double vald;

                // A key given twice keeps its last value.
                switch (key)
                {
                    // Only the exact strings "yes" and "no" are accepted.
                    case (WorkspaceTokens.OptimizerUsePreviousEstimates):

                        if (!(val == "yes" || val == "no")) throw new WorkspaceFileException(lineNumber, "Invalid value specified.");

                        UsePreviousEstimatesAsSeeds = val == "yes";
                        break;

                    case (WorkspaceTokens.FletchMaxIterations):

                        if (!int.TryParse(val, out vali)) throw new WorkspaceFileException(lineNumber, "Invalid value specified.");

                        MaxIterations = vali;
                        break;

                    case (WorkspaceTokens.FletchPrecision):

                        // double.TryParse follows the current culture, so exponent forms such as
                        // "1e-8" parse, but the decimal separator depends on host settings.
                        if (!double.TryParse(val, out vald)) throw new WorkspaceFileException(lineNumber, "Invalid value specified.");

                        Precision = vald;
                        break;

                    case (WorkspaceTokens.FletchStepSize):

                        if (!double.TryParse(val, out vald)) throw new WorkspaceFileException(lineNumber, "Invalid value specified.");

                        StepSize = vald;
                        break;

                    case (WorkspaceTokens.EndingCriterion):

                        if (!double.TryParse(val, out vald)) throw new WorkspaceFileException(lineNumber, "Invalid value specified.");

                        EndingCriterion = vald;
                        break;

                    // Recognized so that it does not throw, but nothing is stored for it.
                    case (WorkspaceTokens.OptimizerCalculateCovariance):

                        break;

                    default:

                        throw new WorkspaceFileException(lineNumber, "Invalid key specified.");
                }
            }
        }
    }
}
