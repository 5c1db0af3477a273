/*
 * Holds the desktop application's saved settings and maps them to and from a YAML mapping node.
 * FromYaml reads each key on its own and falls back to a default when an entry is absent, and
 * ToYaml writes the record back under the same keys.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using WELROREL.User.Desktop.Model.Data;

using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Data;

public record DataApplicationSettings(
    DataWindowState? LastWindowState,
    string? LastDockLayout,
    int MaxRecentFiles,
    ReadOnlyCollection<DataRecentFileLayout> RecentFiles
) : DataBase
{
    public const int DefaultMaxRecentFiles = 100;

    private const string LastWindowStateKey = "window-state";
    private const string LastDockLayoutKey = "layout";
    private const string MaxRecentFilesKey = "max-files";
    private const string RecentFilesKey = "recent-files";

    public static readonly DataApplicationSettings Default = new(null, null, DefaultMaxRecentFiles, ReadOnlyCollection.CreateCollection<DataRecentFileLayout>([]));

    public static DataApplicationSettings FromYaml(YamlNode node)
    {
        var map = node.AsMappingDictionary();

        var lastWindowState = DataWindowState.FromYaml(map.GetValueOrDefault(LastWindowStateKey));

        var lastDockLayout = map.GetValueOrDefault(LastDockLayoutKey)?.AsScalarValue();

        // An absent max-files entry, or one for which ParseIntOrDefault returns null, becomes
        // DefaultMaxRecentFiles, which is 100.
        var maxRecentFiles = ParseIntOrDefault(map.GetValueOrDefault(MaxRecentFilesKey)?.AsScalarValue()) ?? DefaultMaxRecentFiles;

        // A missing recent-files key gives an empty list; otherwise each sequence item is read by
        // DataRecentFileLayout.FromYaml, keeping its order.
        var recentFiles = map.GetValueOrDefault(RecentFilesKey)?.AsSequence()?.Select(DataRecentFileLayout.FromYaml)?.ToList() ?? [];

        return new(lastWindowState, lastDockLayout, maxRecentFiles, new(recentFiles));
    }

    public override YamlNode ToYaml()
    {
        // Items alternate key then value, and YamlMappingNode pairs them up; max-files is always
        // written, while the other keys go through AddIfValueNotEmpty.
        List<YamlNode> values = new()
        {
            MaxRecentFilesKey, MaxRecentFiles.ToString(),
        };

        AddIfValueNotEmpty(values, LastWindowStateKey, LastWindowState?.ToYaml());
        AddIfValueNotEmpty(values, LastDockLayoutKey, LastDockLayout ?? string.Empty);
        AddIfValueNotEmpty(values, RecentFilesKey, new YamlSequenceNode(RecentFiles.Select(f => f.ToYaml())));

        return new YamlMappingNode(values);
    }
}
