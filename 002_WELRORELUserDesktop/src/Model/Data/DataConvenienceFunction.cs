/*
 * Reads and writes one named function definition, with optional confidence intervals and
 * documentation, as a YAML mapping. FromYaml accepts two shapes: an implicit one, where one
 * unreserved key is the name and its value is the definition, or an explicit one using the name
 * and definition keys. Either shape may sit beside confidence and documentation keys. ToYaml
 * writes the implicit shape unless the name would be mistaken for a reserved key, and it leaves
 * out empty confidence and documentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// WELROREL case-base reasoner convenience function type.
/// </summary>
public record DataConvenienceFunction(string Name, string Definition, DataConfidenceIntervals Confidence, string Documentation)
    : DataBase
{
    // These keys are used in an extended case-base yaml node to help distinguish the name from the definition.
    private const string NameKey = "name";
    private const string DefinitionKey = "definition";
    // These keys are used in an extended convenience function yaml node.
    private const string ConfidenceKey = "confidence";
    private const string DocumenationKey = "documentation";

    /// <summary>
    /// Creates convenience function data from the given YAML node.
    /// </summary>
    public static DataConvenienceFunction FromYaml(YamlNode node)
    {
        if (IsEmpty(node))
        {
            throw new ArgumentException("Convenience function cannot be empty.", nameof(node));
        }

        var nodeDictionary = node.AsMappingDictionary();
        string? name = null;
        string? definition = null;
        var confidence = DataConfidenceIntervals.DefaultValue;
        var documenation = string.Empty;

        foreach (var entry in nodeDictionary)
        {
            switch (entry.Key.AsScalarValue())
            {
                case NameKey:
                    // Finding name already set also catches an explicit name after an implicit
                    // entry, so mixing the two shapes throws in either order.
                    if (name != null)
                    {
                        throw new ArgumentException("Convenience function name cannot be specified twice.", nameof(node));
                    }
                    name = entry.Value.AsScalarValue();
                    break;
                case DefinitionKey:
                    if (definition != null)
                    {
                        throw new ArgumentException("Convenience function definition cannot be specified twice.", nameof(node));
                    }
                    definition = entry.Value.AsScalarValue();
                    break;
                case ConfidenceKey:
                    confidence = DataConfidenceIntervals.FromYaml(entry.Value);
                    break;
                case DocumenationKey:
                    documenation = entry.Value.AsScalarValue();
                    break;
                default:
                    // Any key other than the four reserved ones is read as the implicit form, e.g.
                    // "mean: avg(x)" gives name mean and definition avg(x); a second such key
                    // throws.
                    if (name != null || definition != null)
                    {
                        throw new ArgumentException("Convenience function cannot be specified implicity and explicitly.", nameof(node));
                    }
                    name = entry.Key.AsScalarValue();
                    definition = entry.Value.AsScalarValue();
                    break;
            }
        }

        // A missing definition becomes empty, but a name is required.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Convenience function name cannot be empty.", nameof(node));
        }

        return new DataConvenienceFunction(name, definition ?? string.Empty, confidence, documenation ?? string.Empty);
    }

    /// <summary>
    /// Converts this convenience function to its YAML equivalent.
    /// </summary>
    public override YamlNode ToYaml()
    {
        var nodes = new List<YamlNode>();

        // To avoid data-loss, we only use NameKey and DefinitionKey if necessary.
        if (Name == NameKey || Name == DefinitionKey || Name == ConfidenceKey || Name == DocumenationKey)
        {
            // A reserved name written implicitly would be read back as that key, e.g. name
            // "confidence" would be parsed as confidence intervals, so the explicit
            // name/definition pair is written.
            nodes.Add(new YamlScalarNode(NameKey));
            nodes.Add(new YamlScalarNode(Name));
            nodes.Add(new YamlScalarNode(DefinitionKey));
            nodes.Add(new YamlScalarNode(Definition));
        }

        // An empty list here means the name is unreserved, so the shorter implicit Name:
        // Definition pair is used.
        if (nodes.Count == 0)
        {
            nodes.Add(new YamlScalarNode(Name));
            nodes.Add(new YamlScalarNode(Definition));
        }

        // With no flags set, Confidence.ToYaml gives an empty scalar, and empty documentation is
        // an empty scalar too, so both keys are left out.
        AddIfValueNotEmpty(nodes, new YamlScalarNode(ConfidenceKey), Confidence.ToYaml());
        AddIfValueNotEmpty(nodes, new YamlScalarNode(DocumenationKey), new YamlScalarNode(Documentation));

        // The list alternates key and value entries, which the mapping constructor pairs in order.
        return new YamlMappingNode(nodes);
    }
}
