/*
 * Reads and writes the optimizer options: two flags, a profile-likelihood precision string and
 * nested Fletch settings. An empty node yields defaults, with both flags true, no precision and
 * DataFletchSettings.DefaultValue. A non-empty mapping is read key by key, and every key is
 * optional. ToYaml always writes both flags and adds the other two entries through
 * AddIfValueNotEmpty.
 */
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

public record DataOptimizerSettings(
  bool UsePreviousAsSeeds,
  bool CalculateCovariance,
  string ProfileLikelihoodPrecision,
  DataFletchSettings FletchSettings
) : DataBase
{
  private const string UsePreviousAsSeedsKey = "use-previous-estimates-as-new-seeds";
  private const string CalculateCovarianceKey = "calculate-covariance";
  private const string ProfileLikelihoodPrecisionKey = "profile-likelihood-estimation-precision";
  private const string FletchKey = "fletch";

  public static DataOptimizerSettings FromYaml(YamlNode node)
  {
    if (IsEmpty(node))
    {
      return new DataOptimizerSettings(
        UsePreviousAsSeeds: true,
        CalculateCovariance: true,
        ProfileLikelihoodPrecision: string.Empty,
        DataFletchSettings.DefaultValue
      );
    }

    var dict = node.AsMappingDictionary();

    // Within a non-empty mapping, a missing or unparsable flag becomes false, not the true used
    // for an empty node. So {calculate-covariance: true} alone gives UsePreviousAsSeeds false.
    var usePrevious = ParseBoolOrDefault(dict.GetValueOrDefault(UsePreviousAsSeedsKey)?.AsScalarValue()) ?? false;
    var calcCovariance = ParseBoolOrDefault(dict.GetValueOrDefault(CalculateCovarianceKey)?.AsScalarValue()) ?? false;
    var profile = dict.GetValueOrDefault(ProfileLikelihoodPrecisionKey)?.AsScalarValue() ?? string.Empty;
    // The Fletch node may be null here, and DataFletchSettings.FromYaml receives it as is.
    var fletch = DataFletchSettings.FromYaml(dict.GetValueOrDefault(FletchKey));
    return new DataOptimizerSettings(usePrevious, calcCovariance, profile, fletch);
  }

  public override YamlNode ToYaml()
  {
    // bool.ToString() writes "True" or "False", and these are read back through
    // ParseBoolOrDefault.
    var nodes = new List<YamlNode>
    {
      UsePreviousAsSeedsKey, UsePreviousAsSeeds.ToString(),
      CalculateCovarianceKey, CalculateCovariance.ToString(),
    };
    AddIfValueNotEmpty(nodes, ProfileLikelihoodPrecisionKey, ProfileLikelihoodPrecision);
    AddIfValueNotEmpty(nodes, FletchKey, FletchSettings.ToYaml());

    return new YamlMappingNode(nodes);
  }
}
