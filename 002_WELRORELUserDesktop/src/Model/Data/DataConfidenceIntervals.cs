/*
 * Reads and writes three confidence-level flags (0.01, 0.05, 0.10) as YAML. FromYaml starts from
 * the all-false default and passes each scalar through ParseValue, which sets one flag per
 * recognized string. A scalar node is read as one value, and a sequence node is read item by item.
 * ToYaml reverses this: one flag set gives a single scalar, two or three give a flow sequence, and
 * none gives an empty scalar that FromYaml reads back as the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

/// <summary>
/// WELROREL case-base reasoner confidence intervals type.
/// </summary>
public record DataConfidenceIntervals(bool CalculateConfidence01, bool CalculateConfidence05, bool CalculateConfidence10)
    : DataBase
{
    /// <summary>
    /// The default confidence interval value.
    /// </summary>
    public static readonly DataConfidenceIntervals DefaultValue = new(false, false, false);

    private const string Confidence01Value = "0.01";
    private const string Confidence05Value = "0.05";
    private const string Confidence10Value = "0.10";
    /// <summary>
    /// Accepted on input only; ToYaml always writes the two-decimal form, so "0.1" read in comes
    /// back out as "0.10".
    /// </summary>
    private const string Confidence10AlternateValue = "0.1";

    /// <summary>
    /// Creates confidence intervals data from the given YAML node.
    /// </summary>
    public static DataConfidenceIntervals FromYaml(YamlNode node)
    {
        // A null node, an empty string, an empty sequence or an empty mapping all give the default
        // with every flag false.
        if (IsEmpty(node))
        {
            return DefaultValue;
        }

        switch (node.NodeType)
        {
            case YamlNodeType.Scalar:
                return ParseValue(DefaultValue, node.AsScalarValue());
            case YamlNodeType.Sequence:
                var intervals = DefaultValue;
                // Each item sets its flag on the running value, and repeats are harmless, so
                // [0.05, 0.05] sets only CalculateConfidence05.
                foreach (var interval in node.AsSequence().Children.Select(n => n.AsScalarValue()))
                {
                    intervals = ParseValue(intervals, interval);
                }
                return intervals;
            default:
                throw new ArgumentException("Confidence intervals must be a scalar or sequence.");
        }
    }

    /// <summary>
    /// Converts these confidence intervals to its YAML equivalent.
    /// </summary>
    public override YamlNode ToYaml()
    {
        if (CalculateConfidence01 && !CalculateConfidence05 && !CalculateConfidence10)
        {
            return Confidence01Value;
        }
        if (!CalculateConfidence01 && CalculateConfidence05 && !CalculateConfidence10)
        {
            return Confidence05Value;
        }
        if (!CalculateConfidence01 && !CalculateConfidence05 && CalculateConfidence10)
        {
            return Confidence10Value;
        }

        var nodes = new List<YamlNode>(3);
        if (CalculateConfidence01)
        {
            nodes.Add(Confidence01Value);
        }
        if (CalculateConfidence05)
        {
            nodes.Add(Confidence05Value);
        }
        if (CalculateConfidence10)
        {
            nodes.Add(Confidence10Value);
        }
        if (nodes.Count > 0)
        {
            // For example, with 0.01 and 0.10 set the output is [0.01, 0.10] written on one line.
            return new YamlSequenceNode(nodes) { Style = YamlDotNet.Core.Events.SequenceStyle.Flow };
        }

        return string.Empty;
    }

    /// <summary>
    /// Matching is on exact text, so a value such as "0.050" throws rather than being treated as
    /// 0.05.
    /// </summary>
    private static DataConfidenceIntervals ParseValue(DataConfidenceIntervals current, string value) => value switch
    {
        Confidence01Value => current with { CalculateConfidence01 = true },
        Confidence05Value => current with { CalculateConfidence05 = true },
        Confidence10Value or Confidence10AlternateValue => current with { CalculateConfidence10 = true },
        _ => throw new ArgumentException($"Invalid confidence interval value '{value}'.", nameof(value)),
    };
}
