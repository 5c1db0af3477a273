namespace WELROREL.User.Desktop.Model.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WELROREL.User.Desktop.Adapters;
using YamlDotNet.RepresentationModel;

/// <summary>
/// Represents a parameter.
/// </summary>
/// <param name="Name">The name.</param>
/// <param name="Type">The type.</param>
/// <param name="Seed">The seed value.</param>
/// <param name="Value">The fixed value.</param>
/// <param name="Confidence">The confidence intervals.</param>
/// <param name="Documentation">The arbitrary documentation.</param>
public record DataParameter(
    string Name,
    ParameterType Type,
    string Seed,
    string Value,
    DataConfidenceIntervals Confidence,
    string Documentation
) : DataBase
{
    /// <summary>
    /// The default generic seed value.
    /// </summary>
    public const string DefaultGenericSeed = "0.5";

    /// <summary>
    /// The default abundance seed value.
    /// </summary>
    public const string DefaultAbundanceSeed = "100";

    /// <summary>
    /// These key strings are the YAML field names, so renaming one stops existing files from
    /// loading.
    /// </summary>
    private const string NameKey = "name";
    private const string TypeKey = "type";
    private const string SeedKey = "seed";
    private const string ValueKey = "value";
    private const string ConfidenceKey = "confidence";
    private const string DocumentationKey = "documentation";

    /// <summary>
    /// The name.
    /// </summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// The type.
    /// </summary>
    public ParameterType Type { get; init; } = Type;

    /// <summary>
    /// The seed value.
    /// </summary>
    public string Seed { get; init; } = Seed;

    /// <summary>
    /// The fixed value.
    /// </summary>
    public string Value { get; init; } = Value;

    /// <summary>
    /// The confidence intervals.
    /// </summary>
    public DataConfidenceIntervals Confidence { get; init; } = Confidence;

    /// <summary>
    /// The arbitrary documentation.
    /// </summary>
    public string Documentation { get; init; } = Documentation;

    /// <summary>
    /// Create the data object from YAML.
    /// </summary>
    /// <param name="node">The node value.</param>
    /// <returns>The data object.</returns>
    /// <exception cref="ArgumentException">Thrown when invalid node provided.</exception>
    public static DataParameter FromYaml(YamlNode node)
    {
        // Accepts three shapes: a bare name, the short fixed form {name: value}, or a full
        // mapping.
        switch (node.NodeType)
        {
            case YamlNodeType.Mapping:
            {
                var iMap = node.AsMappingDictionary();
                // Any one-entry mapping is read as the short fixed form, with the key as the name
                // and the value as the fixed value, whatever the key says.
                if (iMap.Count == 1)
                {
                    var iEntry = iMap.Single();
                    return new DataParameter(
                        iEntry.Key.AsScalarValue(),
                        ParameterType.Fixed,
                        string.Empty,
                        iEntry.Value.AsScalarValue(),
                        DataConfidenceIntervals.DefaultValue,
                        string.Empty
                    );
                }

                // A missing type means Generic. Parsing ignores case because ToYaml writes the
                // type in lower case. An unknown type throws.
                var iRawType = iMap.GetValueOrDefault(TypeKey)?.AsScalarValue() ?? ParameterType.Generic.ToString();
                var iType = Enum.Parse<ParameterType>(iRawType, true);
                // Name is the only key required for every type in the full form.
                var iName = iMap[NameKey].AsScalarValue();
                // Fixed parameters never carry a seed. Other types fall back to DefaultGenericSeed
                // when the seed key is absent.
                var iSeed = iType == ParameterType.Fixed
                    ? string.Empty
                    : iMap.GetValueOrDefault(SeedKey)?.AsScalarValue() ?? DefaultGenericSeed;
                // Value is required for Fixed and ignored for all other types.
                var iValue = iType == ParameterType.Fixed ? iMap[ValueKey].AsScalarValue() : string.Empty;
                // Passes null when the confidence key is absent.
                var iConfidence = DataConfidenceIntervals.FromYaml(iMap.GetValueOrDefault(ConfidenceKey));
                var iDocumentation = iMap.GetValueOrDefault(DocumentationKey)?.AsScalarValue() ?? string.Empty;
                return new DataParameter(iName, iType, iSeed, iValue, iConfidence, iDocumentation);
            }
            // A bare scalar is the short form ToYaml writes for a Generic parameter with the
            // default seed. For example, "k" reads back with seed "0.5".
            case YamlNodeType.Scalar:
                return new DataParameter(
                    node.AsScalarValue(),
                    ParameterType.Generic,
                    DefaultGenericSeed,
                    string.Empty,
                    DataConfidenceIntervals.DefaultValue,
                    string.Empty
                );
            default:
                throw new ArgumentException("Parameter must be either a scalar or a mapping.", nameof(node));
        }
    }

    /// <inheritdoc />
    public override YamlNode ToYaml()
    {
        // Output simple name if parameter is simple and all other properties are defaults.
        // If the type is "fixed", then use a single-entry mapping {name_here: 0.12}.
        var iSimple = Type == ParameterType.Generic && Seed == DefaultGenericSeed;
        var iFixed = Type == ParameterType.Fixed;
        // The short forms have no room for confidence or documentation, so they are used only when
        // both are defaults.
        if (Confidence == DataConfidenceIntervals.DefaultValue && string.IsNullOrEmpty(Documentation))
        {
            if (iSimple)
            {
                return Name;
            }

            if (iFixed)
            {
                // Seed is dropped here, which matches FromYaml clearing the seed for Fixed.
                return new YamlMappingNode(Name, Value);
            }
        }

        // Include all entries that have value
        var iEmits = new List<YamlNode> { NameKey, Name };
        // Generic is left out because FromYaml assumes it when type is absent.
        if (Type != ParameterType.Generic)
        {
            iEmits.Add(TypeKey);
            iEmits.Add(Type.ToString().ToLower());
        }

        // A type that takes a seed writes it even when empty: an absent seed reads back as the
        // default, and a name alone would read back as the short fixed form.
        if (Type == ParameterType.Fixed)
        {
            AddIfValueNotEmpty(iEmits, SeedKey, Seed);
        }
        else
        {
            iEmits.Add(SeedKey);
            iEmits.Add(Seed);
        }
        AddIfValueNotEmpty(iEmits, ValueKey, Value);
        AddIfValueNotEmpty(iEmits, ConfidenceKey, Confidence.ToYaml());
        AddIfValueNotEmpty(iEmits, DocumentationKey, Documentation);
        return new YamlMappingNode(iEmits);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var iBuilder = new StringBuilder();
        iBuilder.Append("DataParameter");
        iBuilder.Append(" { ");
        // PrintMembers always returns true here, so the output ends as "DataParameter { Name = a,
        // ... }".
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

        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", Type = ");
        builder.Append(Type.ToString());
        builder.Append(", Seed = ");
        builder.Append(Seed);
        builder.Append(", Value = ");
        builder.Append(Value);
        builder.Append(", Confidence = ");
        builder.Append(Confidence);
        builder.Append(", Documentation = ");
        builder.Append(Documentation);
        return true;
    }
}
