/*
 * Immutable result of one load: the file path, an external flag and the per-label counts.
 */
using System.Collections.ObjectModel;

namespace WELROREL.User.Desktop.Adapters;

public record WorkspaceDataSourceSnapshot(bool IsExternal, string Path, ReadOnlyDictionary<string, uint> CategoryCounts);
