/*
 * Holds recorded per-label counts for a data source, optionally tied to an external file path, and
 * maps them to and from a YAML mapping with a data entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Model.Data;

public record DataSourceSnapshot(
    bool IsExternal,
    string Path,
    ReadOnlyDictionary<string, uint> Counts) : DataBase
{
    private const string PathKey = "path";

    private const string DataKey = "data";

    public static DataSourceSnapshot FromYaml(YamlNode node)
    {
        var dict = node.AsMappingDictionary();

        // The presence of the path key alone marks the snapshot as external; otherwise the path is
        // empty.
        var isExternal = dict.ContainsKey(PathKey);
        var path = dict.GetValueOrDefault(PathKey)?.AsScalarValue() ?? string.Empty;
        // Count values are converted with uint.Parse.
        var data = dict[DataKey].ToDictionary(uint.Parse);

        return new(isExternal, path, data);
    }

    public override YamlNode ToYaml()
    {
        var nodes = new List<YamlNode>() { DataKey, Counts.ToYaml() };

        // Writing the path only when the snapshot is external keeps IsExternal the same on the
        // next FromYaml.
        if (IsExternal)
        {
            nodes.Add(PathKey);
            nodes.Add(Path);
        }

        return new YamlMappingNode(nodes);
    }
}
