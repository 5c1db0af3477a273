using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data
{
    /// <summary>
    /// An encapsulation of likelihood data.
    /// </summary>
    /// <param name="Name">The likelihood's name.</param>
    /// <param name="Categories">The categories for the likelihood.</param>
    /// <param name="AbundanceParameterName">The name used to denote the abundance parameter.</param>
    /// <param name="Documentation">The extended notes/documentation string.</param>
    public record DataLikelihood(string Name,
                                 ReadOnlyCollection<DataLikelihoodCategory> Categories,
                                 string AbundanceParameterName,
                                 string Documentation) : DataBase
    {
        private const string NameKey = "name";
        private const string CategoriesKey = "categories";
        private const string AbundanceParameterNameKey = "abundance";
        private const string DocumentationKey = "documentation";



        /// <summary>
        /// Whether this <see cref="DataLikelihood
        /// "/> has an associated abundance.
        /// </summary>
        public bool HasAbundance => AbundanceParameterName != string.Empty;



        /// <summary>
        /// Creates a new <see cref="DataLikelihood
        /// "/> from the specified <see cref="YamlNode"/>.
        /// </summary>
        /// <param name="node">The node to create the object from.</param>
        /// <returns>A new instance of <see cref="DataLikelihood
        /// "/>.</returns>
        public static DataLikelihood FromYaml(YamlNode node)
        {
            IDictionary<YamlNode, YamlNode> yaml = node.AsMappingDictionary();
            // A single-entry mapping is the short form, with the symbol mapped to its category
            // sequence. ToYaml writes this form when abundance and documentation are both empty,
            // and it is read back with both empty.
            if (yaml.Count is 1)
            {
                var keyValuePair = yaml.Single();
                string symbol = keyValuePair.Key.AsScalarValue();
                var categories = new List<DataLikelihoodCategory>();
                keyValuePair = yaml.Single();
                categories.AddRange(keyValuePair.Value
                                                .AsSequence()
                                                .Select(DataLikelihoodCategory.FromYaml));
                return new DataLikelihood(symbol,
                                          new ReadOnlyCollection<DataLikelihoodCategory>(
                                              categories),
                                          string.Empty,
                                          string.Empty);
            }

            // In the long form, name and categories are required, and the indexer throws when
            // either is missing. Abundance and documentation are optional.
            string name = yaml[NameKey].AsScalarValue();
            var cats = new List<DataLikelihoodCategory>();
            cats.AddRange(yaml[CategoriesKey].AsSequence().Select(DataLikelihoodCategory.FromYaml));
            var likelihoodCategories = new ReadOnlyCollection<DataLikelihoodCategory>(cats);
            string? abundanceParameterName = yaml.GetValueOrDefault(AbundanceParameterNameKey)
                                                 ?.AsScalar()
                                                ?.Value;
            // A missing abundance becomes empty rather than null, which HasAbundance relies on.
            abundanceParameterName ??= string.Empty;
            string? documentation = yaml.GetValueOrDefault(DocumentationKey)?.AsScalarValue();
            documentation ??= string.Empty;
            return new DataLikelihood(name,
                                      likelihoodCategories,
                                      abundanceParameterName,
                                      documentation);
        }

        /// <summary>
        /// Converts this object to a <see cref="YamlNode"/>.
        /// </summary>
        /// <returns>The instance as a mapping.</returns>
        public override YamlNode ToYaml()
        {
            // Any non-empty abundance or documentation forces the long form, because the short
            // form has no place for them.
            if (string.IsNullOrEmpty(Documentation) && string.IsNullOrEmpty(AbundanceParameterName))
            {
                return new YamlMappingNode(Name,
                                           new YamlSequenceNode(
                                               Categories.Select(c => c.ToYaml())));
            }

            // Name and categories are written even when Categories is empty.
            List<YamlNode> nodes = [NameKey, Name, CategoriesKey];
            nodes.Add(new YamlSequenceNode(Categories.Select(c => c.ToYaml())));
            AddIfValueNotEmpty(nodes, AbundanceParameterNameKey, AbundanceParameterName);
            AddIfValueNotEmpty(nodes, DocumentationKey, Documentation);

            return new YamlMappingNode(nodes);
        }
    }
}
