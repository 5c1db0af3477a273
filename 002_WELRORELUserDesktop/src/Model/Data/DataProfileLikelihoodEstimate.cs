namespace WELROREL.User.Desktop.Model.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using YamlDotNet.RepresentationModel;

/// <summary>
/// Represents a profile likelihood estimate.
/// </summary>
/// <param name="Alpha">The alpha value.</param>
/// <param name="LowerBound">The lower bound estimate.</param>
/// <param name="UpperBound">The upper bound estimate.</param>
/// <param name="Precision">The optimization precision.</param>
public record DataProfileLikelihoodEstimate(
    double Alpha,
    double LowerBound,
    double UpperBound,
    double Precision
) : DataBase
{
    /// <summary>
    /// Short names "lb" and "ub" are the file format. Changing any key breaks reading existing
    /// files.
    /// </summary>
    private const string AlphaKey = "alpha";
    private const string LowerBoundKey = "lb";
    private const string UpperBoundKey = "ub";
    private const string PrecisionKey = "precision";

    /// <summary>
    /// The alpha value.
    /// </summary>
    public double Alpha { get; init; } = Alpha;

    /// <summary>
    /// The lower bound estimate.
    /// </summary>
    public double LowerBound { get; init; } = LowerBound;

    /// <summary>
    /// The upper bound estimate.
    /// </summary>
    public double UpperBound { get; init; } = UpperBound;

    /// <summary>
    /// The optimization precision.
    /// </summary>
    public double Precision { get; init; } = Precision;

    /// <summary>
    /// Create the data object from YAML.
    /// </summary>
    /// <param name="node">The node value.</param>
    /// <returns>The data object.</returns>
    public static DataProfileLikelihoodEstimate FromYaml(YamlNode node)
    {
        // All four keys are required, and none has a default.
        var iMap = node.AsMappingDictionary();
        // If ParseDoubleOrDefault returns null, .Value throws InvalidOperationException. The !
        // only silences the nullable warning and does not supply a fallback.
        return new DataProfileLikelihoodEstimate(
            ParseDoubleOrDefault(iMap[AlphaKey].AsScalarValue())!.Value,
            ParseDoubleOrDefault(iMap[LowerBoundKey].AsScalarValue())!.Value,
            ParseDoubleOrDefault(iMap[UpperBoundKey].AsScalarValue())!.Value,
            ParseDoubleOrDefault(iMap[PrecisionKey].AsScalarValue())!.Value
        );
    }

    /// <inheritdoc />
    public override YamlNode ToYaml() =>
        new YamlMappingNode(
            AlphaKey,
            Alpha.ToString(CultureInfo.InvariantCulture),
            LowerBoundKey,
            LowerBound.ToString(CultureInfo.InvariantCulture),
            UpperBoundKey,
            UpperBound.ToString(CultureInfo.InvariantCulture),
            PrecisionKey,
            Precision.ToString(CultureInfo.InvariantCulture)
        );

    /// <inheritdoc />
    public override string ToString()
    {
        var iBuilder = new StringBuilder();
        iBuilder.Append("DataProfileLikelihoodEstimate");
        iBuilder.Append(" { ");
        // PrintMembers always returns true here, giving "DataProfileLikelihoodEstimate { Alpha =
        // 0.05, ... }".
        if (PrintMembers(iBuilder))
        {
            iBuilder.Append(' ');
        }

        iBuilder.Append('}');
        return iBuilder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base members come first, with a comma only if the base printed anything.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Alpha = ");
        builder.Append(Alpha.ToString());
        builder.Append(", LowerBound = ");
        builder.Append(LowerBound.ToString());
        builder.Append(", UpperBound = ");
        builder.Append(UpperBound.ToString());
        builder.Append(", Precision = ");
        builder.Append(Precision.ToString());
        return true;
    }
}
