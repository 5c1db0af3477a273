using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data
{
    /// <summary>
    /// An estimate value and its metadata.
    /// </summary>
    /// <param name="Name">The estimate's name.</param>
    /// <param name="EstimatedValue">The estimated value.</param>
    /// <param name="StandardError">The standard error associated with the estimated value.</param>
    /// <param name="ProfileLikelihoodEstimates">The profile likelihood estimates for the estimate.</param>
    public record DataEstimateValue(string Name, double EstimatedValue, double StandardError, ReadOnlyCollection<DataProfileLikelihoodEstimate> ProfileLikelihoodEstimates) : DataBase
    {
        private const string NameKey = "name";
        private const string EstimatedValueKey = "estimate";
        private const string StandardErrorKey = "se";
        private const string ProfileLikelihoodKey = "profile-likelihoods";



        /// <summary>
        /// Creates a new <see cref="DataEstimateValue
        /// "/> from the specified <see cref="YamlNode"/>.
        /// </summary>
        /// <param name="node">The node to create the object from.</param>
        /// <returns>A new instance of <see cref="DataEstimateValue
        /// "/>.</returns>
        public static DataEstimateValue FromYaml(YamlNode node)
        {
            // name, estimate and se are required. A missing key makes the indexer throw, and a
            // non-numeric scalar makes double.Parse throw.
            IDictionary<YamlNode, YamlNode> yaml = node.AsMappingDictionary();
            string name = yaml[NameKey].AsScalarValue();
            double estimatedValue = double.Parse(yaml[EstimatedValueKey].AsScalarValue(), CultureInfo.InvariantCulture);
            double standardError = double.Parse(yaml[StandardErrorKey].AsScalarValue(), CultureInfo.InvariantCulture);

            // Profile likelihoods are optional, so a missing key leaves the list null here.
            YamlNode? profileLikelihoodsNode = yaml.GetValueOrDefault(ProfileLikelihoodKey);
            List<DataProfileLikelihoodEstimate>? profileLikelihoods =
                profileLikelihoodsNode?.AsSequence()
                                     ?.Select(DataProfileLikelihoodEstimate.FromYaml)
                                     .ToList();
            // After this line the list is never null, so ToYaml can read Count without a check.
            profileLikelihoods ??= [];

            return new DataEstimateValue(name,
                estimatedValue,
                standardError,
                new ReadOnlyCollection<DataProfileLikelihoodEstimate>(profileLikelihoods));
        }

        /// <summary>
        /// Converts this object to a <see cref="YamlNode"/>.
        /// </summary>
        /// <returns>The instance as a mapping.</returns>
        public override YamlNode ToYaml()
        {
            // Keys and values alternate here, and the mapping pairs each key with the node that
            // follows it.
            List<YamlNode> nodes =
            [
                NameKey,
                Name,
                EstimatedValueKey,
                EstimatedValue.ToString(CultureInfo.InvariantCulture),
                StandardErrorKey,
                StandardError.ToString(CultureInfo.InvariantCulture)
            ];
            // An empty list is left out. FromYaml reads the missing key back as an empty list, so
            // the round trip keeps it unchanged.
            if (ProfileLikelihoodEstimates.Count > 0)
            {
                nodes.Add(ProfileLikelihoodKey);
                nodes.Add(new YamlSequenceNode(
                    ProfileLikelihoodEstimates.Select(e => e.ToYaml())));
            }

            return new YamlMappingNode(nodes);
        }
    }
}
