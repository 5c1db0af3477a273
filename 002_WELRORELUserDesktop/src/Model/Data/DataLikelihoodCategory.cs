/*
 * Reads and writes one likelihood category, which holds a label, a probability and a count, all
 * kept as strings. It accepts two YAML shapes. One is a single-entry mapping {label: probability}
 * with the count taken as "0". The other is a full mapping with label, probability and optional
 * counts keys. ToYaml writes the short shape whenever the count is zero.
 */
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

public record DataLikelihoodCategory(string Label, string Probability, string Counts) : DataBase
{
  private const string LabelKey = "label";
  private const string ProbabilityKey = "probability";
  private const string CountsKey = "counts";

  public static DataLikelihoodCategory FromYaml(YamlNode node)
  {
    var dict = node.AsMappingDictionary();

    // Any mapping with exactly one entry takes this branch, so its key is read as the label, even
    // if that key is "label".
    if (dict.Count == 1)
    {
      return new DataLikelihoodCategory(
        Label: dict.Single().Key.AsScalarValue(),
        Probability: dict.Single().Value.AsScalarValue(),
        Counts: "0"
      );
    }

    var label = dict[LabelKey].AsScalarValue();
    var probability = dict[ProbabilityKey].AsScalarValue();
    // An absent counts key gives "0", matching the short shape.
    var counts = dict.GetValueOrDefault(CountsKey)?.AsScalar()?.Value ?? "0";

    return new DataLikelihoodCategory(label, probability, counts);
  }

  public override YamlNode ToYaml()
  {
    // Counts of "", " " or " 0 " all take the short shape, and they read back as "0".
    if (string.IsNullOrWhiteSpace(Counts) || Counts.Trim() == "0")
    {
      return new YamlMappingNode(
        Label,
        Probability
      );
    }
    else
    {
      return new YamlMappingNode(
        LabelKey, Label,
        ProbabilityKey, Probability,
        CountsKey, Counts
      );
    }
  }
}
