/*
 * Collects the literal strings and characters that the reader, the section parser, Model and
 * OptimizerSettingsCreator compare against, all case-sensitively.
 */
namespace UserLib
{
    /// <summary>
    /// Heading and key strings of the workspace format.
    /// </summary>
    public static class WorkspaceTokens
    {
        public const string ParametersSection = "parameters";
        public const string VariablesSection = "variables";
        /// <summary>
        /// Also used as a prefix: any heading that begins with it is treated as a likelihood
        /// section.
        /// </summary>
        public const string LikelihoodSection = "likelihood";
        public const string CategoryCountsSection = "categoryCounts";
        public const string ParameterSeedsSection = "parameterSeeds";
        public const string ProfileLikelihoodsSection = "profileLikelihoodRequests";

        public const string OptimizerSection = "optimizer";

        public const string OptimizerUsePreviousEstimates = "usePreviousEstimatesAsSeeds";
        public const string OptimizerCalculateCovariance = "calculateCovariance";
        public const string EndingCriterion = "endingCriterion";

        public const string FletchOptimizer = "fletch";
        public const string FletchMaxIterations = "maxIterations";
        public const string FletchPrecision = "precision";
        public const string FletchStepSize = "stepSize";

        /// <summary>
        /// Kept as a string; it is compared with the first character of a trimmed line and searched
        /// for to cut off trailing comments.
        /// </summary>
        public const string Comment = "#";

        /// <summary>
        /// Checked only as the last character of a line, where it closes both the current item and
        /// the section.
        /// </summary>
        public const char SectionTerminator = ';';

        public const char ComponentDelimiter = ',';
    }
}
