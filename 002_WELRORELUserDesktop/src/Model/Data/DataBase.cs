using System;
using System.Collections.Generic;
using System.Globalization;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// Abstract case-base reasoner data base type.
/// </summary>
abstract public record DataBase
{
    /// <summary>
    /// Converts this data to its YAML equivalent.
    /// </summary>
    abstract public YamlNode ToYaml();

    /// <summary>
    /// Checks whether or not the given node is empty.
    /// </summary>
    protected static bool IsEmpty(YamlNode? value)
    {
        if (value == null)
        {
            return true;
        }

        // Node types other than scalar, sequence and mapping fall through and count as non-empty.
        switch (value.NodeType)
        {
            case YamlNodeType.Scalar:
                if (string.IsNullOrEmpty(value.AsScalarValue()))
                {
                    return true;
                }

                break;
            case YamlNodeType.Sequence:
                if (value.AsSequence().Children.Count == 0)
                {
                    return true;
                }

                break;
            case YamlNodeType.Mapping:
                if (value.AsMappingDictionary().Count == 0)
                {
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Adds the value to the node list as a key/value pair if it is not empty.
    /// </summary>
    protected static void AddIfValueNotEmpty(List<YamlNode> nodes, YamlNode key, YamlNode value)
    {
        // Key and value are added together or not at all, so the list stays in key/value pairs for
        // a mapping node.
        if (IsEmpty(value))
        {
            return;
        }

        nodes.Add(key);
        nodes.Add(value);
    }

    /// <summary>
    /// Converts the given string to a double if not null.
    /// </summary>
    protected static double? ParseDoubleOrDefault(string? value)
    {
        if (value != null)
        {
            // Only null yields null. Text that is not a number throws instead of giving null. The
            // invariant culture reads a file the same whatever the machine's.
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Converts the given string to an int if not null.
    /// </summary>
    protected static int? ParseIntOrDefault(string? value)
    {
        if (value != null)
        {
            return int.Parse(value);
        }

        return null;
    }

    /// <summary>
    /// Converts the given string to an uint if not null.
    /// </summary>
    protected static uint? ParseUintOrDefault(string? value)
    {
        if (value != null)
        {
            return uint.Parse(value);
        }

        return null;
    }

    /// <summary>
    /// Converts the given string to a bool if not null.
    /// </summary>
    /// <exception cref="ArgumentException">The value is not a valid boolean.</exception>
    protected static bool? ParseBoolOrDefault(string? value)
    {
        if (value == null)
        {
            return null;
        }

        // Text in neither set is rejected rather than read as false, so a typo such as "ture" is
        // not silently stored as false.
        if (!IsTruthy(value) && !IsFalsy(value))
        {
            throw new ArgumentException("Value must be a valid boolean.");
        }

        return IsTruthy(value);
    }

    /// <summary>
    /// Matching is case-insensitive, so "Yes", "Y" and "TRUE" are all true.
    /// </summary>
    private static bool IsTruthy(string value) => value.ToLowerInvariant() switch
    {
        "true" or "t" or "yes" or "y" or "1" => true,
        _ => false,
    };

    private static bool IsFalsy(string value) => value.ToLowerInvariant() switch
    {
        "false" or "f" or "no" or "n" or "0" => true,
        _ => false,
    };
}
