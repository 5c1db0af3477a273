namespace WELROREL.User.Desktop.Model.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using YamlDotNet.RepresentationModel;

/// <summary>
/// Represents a distribution residual.
/// </summary>
/// <param name="Category">The category abundance value.</param>
/// <param name="Observed">The observed abundance of the category.</param>
/// <param name="Expected">The expected abundance of the category.</param>
/// <param name="AnscombeResidual">The Anscombe residual value.</param>
public record DataResidual(string Category, uint Observed, double Expected, double AnscombeResidual) : DataBase
{
    /// <summary>
    /// The file key "residual" holds AnscombeResidual. Renaming any key breaks reading existing
    /// files.
    /// </summary>
    private const string CategoryKey = "category";
    private const string ObservedKey = "observed";
    private const string ExpectedKey = "expected";
    private const string ResidualKey = "residual";

    /// <summary>
    /// The category abundance value.
    /// </summary>
    public string Category { get; init; } = Category;

    /// <summary>
    /// The observed abundance of the category.
    /// </summary>
    public uint Observed { get; init; } = Observed;

    /// <summary>
    /// The expected abundance of the category.
    /// </summary>
    public double Expected { get; init; } = Expected;

    /// <summary>
    /// The Anscombe residual value.
    /// </summary>
    public double AnscombeResidual { get; init; } = AnscombeResidual;

    /// <summary>
    /// Create the data object from YAML.
    /// </summary>
    /// <param name="node">The node value.</param>
    /// <returns>The data object.</returns>
    public static DataResidual FromYaml(YamlNode node)
    {
        // All four keys are required, and none has a default.
        var iMap = node.AsMappingDictionary();
        // uint.Parse rejects negative, fractional or too-large observed counts, so only 0 to
        // 4294967295 loads. The double values use the same invariant format that ToYaml writes,
        // so a file reads the same whatever the culture.
        return new DataResidual(
            iMap[CategoryKey].AsScalarValue(),
            uint.Parse(iMap[ObservedKey].AsScalarValue()),
            double.Parse(iMap[ExpectedKey].AsScalarValue(), CultureInfo.InvariantCulture),
            double.Parse(iMap[ResidualKey].AsScalarValue(), CultureInfo.InvariantCulture)
        );
    }

    /// <inheritdoc />
    public override YamlNode ToYaml() =>
        new YamlMappingNode(
            CategoryKey,
            Category,
            ObservedKey,
            Observed.ToString(),
            ExpectedKey,
            Expected.ToString(CultureInfo.InvariantCulture),
            ResidualKey,
            AnscombeResidual.ToString(CultureInfo.InvariantCulture)
        );

    /// <inheritdoc />
    public override string ToString()
    {
        var iBuilder = new StringBuilder();
        iBuilder.Append("DataResidual");
        iBuilder.Append(" { ");
        // PrintMembers always returns true here, giving "DataResidual { Category = 3, ... }".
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

        builder.Append("Category = ");
        builder.Append(Category);
        builder.Append(", Observed = ");
        builder.Append(Observed.ToString());
        builder.Append(", Expected = ");
        builder.Append(Expected.ToString());
        builder.Append(", AnscombeResidual = ");
        builder.Append(AnscombeResidual.ToString());
        return true;
    }
}
