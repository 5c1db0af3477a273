using System.Linq;
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data
{
    /// <summary>
    /// Encapsulates the settings required to run fletch.
    /// </summary>
    /// <param name="MaxIterations">The maximum number of iterations.</param>
    /// <param name="Precision">The precision.</param>
    /// <param name="StepSize">The step size.</param>
    public record DataFletchSettings(string MaxIterations, string Precision, string StepSize) : DataBase
    {
        private const string MaxIterationsKey = "max-iterations";
        private const string PrecisionKey = "precision";
        private const string StepSizeKey = "step-size";



        /// <summary>
        /// A value that represents the default.
        /// </summary>
        public static readonly DataFletchSettings DefaultValue = new("200", "1e-06", "1e-06");



        /// <summary>
        /// Creates a new <see cref="DataFletchSettings
        /// "/> from the specified <see cref="YamlNode"/>.
        /// </summary>
        /// <param name="node">The node to create the object from.</param>
        /// <returns>A new instance of <see cref="DataFletchSettings
        /// "/>.</returns>
        public static DataFletchSettings FromYaml(YamlNode node)
        {
            // An empty node stands for all defaults, which matches the empty scalar that ToYaml
            // writes for DefaultValue.
            if (IsEmpty(node)) return DefaultValue;

            var yaml = node.AsMappingDictionary();
            // Each key falls back to its default on its own. A mapping holding only precision
            // still gets 200 iterations and a step size of 1e-06.
            var maxIterations = yaml.GetValueOrDefault(MaxIterationsKey)?.AsScalarValue() ??
                                DefaultValue.MaxIterations;
            var precision = yaml.GetValueOrDefault(PrecisionKey)?.AsScalarValue() ??
                            DefaultValue.Precision;
            var stepSize = yaml.GetValueOrDefault(StepSizeKey)?.AsScalarValue() ??
                           DefaultValue.StepSize;

            return new DataFletchSettings(maxIterations, precision, stepSize);
        }

        /// <summary>
        /// Converts this object to a <see cref="YamlNode"/>.
        /// </summary>
        /// <returns>The instance as a mapping.</returns>
        public override YamlNode ToYaml()
        {
            // Record equality compares the three strings exactly. A precision of 1e-6 therefore
            // differs from 1e-06, and the full mapping is written.
            return this == DefaultValue
                ? string.Empty
                : new YamlMappingNode(MaxIterationsKey,
                                      MaxIterations,
                                      PrecisionKey,
                                      Precision,
                                      StepSizeKey,
                                      StepSize);
        }
    }
}
