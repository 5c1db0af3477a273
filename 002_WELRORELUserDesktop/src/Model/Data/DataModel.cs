/*
 * Holds the whole model as three read-only lists: parameters, convenience functions and
 * likelihoods. Each list item is parsed and written by its own Data* type. FromYaml returns the
 * shared EmptyModel for an empty node. Otherwise each of the three keys is optional and becomes an
 * empty list when absent. ToYaml goes the other way. It builds a mapping from whichever sections
 * AddIfValueNotEmpty appends and falls back to an empty string when none were added.
 */
using System.Collections.ObjectModel;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

public record DataModel(
  ReadOnlyCollection<DataParameter> Parameters,
  ReadOnlyCollection<DataConvenienceFunction> ConvenienceFunctions,
  ReadOnlyCollection<DataLikelihood> Likelihoods
) : DataBase
{
  private const string ParametersKey = "parameters";
  private const string ConvenienceFunctionsKey = "convenience-functions";
  private const string LikelihoodsKey = "likelihoods";

  /// <summary>
  /// CreateCollection over a default span yields three empty collections. This shared instance is
  /// what FromYaml returns for empty input.
  /// </summary>
  public static readonly DataModel EmptyModel = new(
    ReadOnlyCollection.CreateCollection<DataParameter>(default),
    ReadOnlyCollection.CreateCollection<DataConvenienceFunction>(default),
    ReadOnlyCollection.CreateCollection<DataLikelihood>(default)
  );

  public static DataModel FromYaml(YamlNode node)
  {
    if (IsEmpty(node))
    {
      return EmptyModel;
    }

    var dict = node.AsMappingDictionary();

    var parametersNode = dict.GetValueOrDefault(ParametersKey);
    // Children keep their YAML order. A missing key short-circuits the null-conditional chain to
    // an empty list.
    var parameters =
      parametersNode?.AsSequence()?.Children?.Select(DataParameter.FromYaml).ToList() ?? new List<DataParameter>();
    var parametersReadonly = new ReadOnlyCollection<DataParameter>(parameters);

    var convenienceFunctionsNode = dict.GetValueOrDefault(ConvenienceFunctionsKey);
    var convenienceFunctions =
      convenienceFunctionsNode?.AsSequence()?.Children?.Select(DataConvenienceFunction.FromYaml).ToList() ??
      new List<DataConvenienceFunction>();
    var convenienceFunctionsReadonly = new ReadOnlyCollection<DataConvenienceFunction>(convenienceFunctions);

    var likelihoodsNode = dict.GetValueOrDefault(LikelihoodsKey);
    var likelihoods = likelihoodsNode?.AsSequence()?.Children?.Select(DataLikelihood.FromYaml).ToList() ??
                      new List<DataLikelihood>();
    var likelihoodsReadOnly = new ReadOnlyCollection<DataLikelihood>(likelihoods);

    return new DataModel(
      Parameters: parametersReadonly,
      ConvenienceFunctions: convenienceFunctionsReadonly,
      Likelihoods: likelihoodsReadOnly
    );
  }

  public override YamlNode ToYaml()
  {
    // The list holds alternating key and value nodes, which the YamlMappingNode constructor pairs
    // up.
    var nodes = new List<YamlNode>();

    var parametersNode = Parameters.ToYaml();
    var convenienceNode = ConvenienceFunctions.ToYaml();
    var likelihoodsNode = Likelihoods.ToYaml();

    AddIfValueNotEmpty(nodes, ParametersKey, parametersNode);
    AddIfValueNotEmpty(nodes, ConvenienceFunctionsKey, convenienceNode);
    AddIfValueNotEmpty(nodes, LikelihoodsKey, likelihoodsNode);

    // The string converts implicitly to a YamlScalarNode. An empty model therefore serializes to
    // an empty scalar, not to an empty mapping.
    return nodes.Count == 0 ? string.Empty : new YamlMappingNode(nodes);
  }
}
