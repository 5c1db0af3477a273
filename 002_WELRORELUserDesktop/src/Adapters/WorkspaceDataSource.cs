/*
 * Wraps one saved data source record for the UI and loads per-label category counts from its file.
 * Each editable property reads from the immutable `data` record and, on a real change, replaces it
 * with an updated copy and calls OnStateChanged. The absolute path setter also derives the
 * workspace-relative path again. LoadCategoryCountsAsync opens the file, picks a parser by Type,
 * and sums the counts per label into a read-only dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using DataSource = WELROREL.User.Desktop.Model.Data.DataSource;

namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceDataSource(Workspace workspace) : ObservableIssueProvider(workspace.Messenger)
{
    private readonly Workspace workspace = workspace;
    /// <summary>
    /// Placeholder state until a record is supplied: empty paths, all flags off, and -1 for both
    /// column indexes. A counts column of -1 makes every CSV row count as 1.
    /// </summary>
    private DataSource data = new(string.Empty, string.Empty, false, false, false, -1, -1);

    public WorkspaceDataSource(Workspace workspace, DataSource dataSource) : this(workspace)
    {
        data = dataSource;
        // Fills in whichever path is missing. An empty relative path is derived from the absolute
        // one. An empty absolute path is resolved from the relative one, and the setter then
        // derives the relative path again. If both are set, neither is recomputed; if both are
        // empty, the first branch runs with an empty path.
        if (dataSource.RelativePath == string.Empty)
        {
            OnAbsolutePathChanged(dataSource.AbsolutePath);
        }
        else if (dataSource.AbsolutePath == string.Empty)
        {
            AbsolutePath = workspace.ResolveRelativePath(dataSource.RelativePath);
        }
    }

    public string AbsolutePath
    {
        get => data.AbsolutePath;
        // SetProperty runs the callback only when the value differs, so assigning the same path
        // neither derives the relative path again nor reports a state change.
        set => SetProperty(data.AbsolutePath, value, v =>
        {
            data = data with { AbsolutePath = v };
            OnAbsolutePathChanged(v);
            OnStateChanged();
        });
    }

    public string RelativePath
    {
        get => data.RelativePath;
        set => SetProperty(data.RelativePath, value, v =>
        {
            data = data with { RelativePath = v };
            OnStateChanged();
        });
    }

    public string Filename => Path.GetFileName(data.AbsolutePath);

    public bool IsAutoImport
    {
        get => data.IsAutoImport;
        set => SetProperty(data.IsAutoImport, value, v =>
        {
            data = data with { IsAutoImport = v };
            OnStateChanged();
        });
    }

    /// <summary>
    /// Type is kept outside `data`, so ToData and CurrentState do not carry it, and changing it
    /// does not call OnStateChanged.
    /// </summary>
    [ObservableProperty] private DataSourceType type;

    public bool CsvHasHeaders
    {
        get => data.CsvHasHeaders;
        set => SetProperty(data.CsvHasHeaders, value, v =>
        {
            data = data with { CsvHasHeaders = v };
            OnStateChanged();
        });
    }

    public bool CsvHasQuotes
    {
        get => data.CsvHasQuotes;
        set => SetProperty(data.CsvHasQuotes, value, v =>
        {
            data = data with { CsvHasQuotes = v };
            OnStateChanged();
        });
    }

    public int CsvLabelsColumn
    {
        get => data.CsvLabelsColumn;
        set => SetProperty(data.CsvLabelsColumn, value, v =>
        {
            data = data with { CsvLabelsColumn = v };
            OnStateChanged();
        });
    }

    public int CsvCountsColumn
    {
        get => data.CsvCountsColumn;
        set => SetProperty(data.CsvCountsColumn, value, v =>
        {
            data = data with { CsvCountsColumn = v };
            OnStateChanged();
        });
    }

    protected override object CurrentState => data;

    public DataSource ToData()
    {
        return data;
    }

    public async Task<WorkspaceDataSourceSnapshot> LoadCategoryCountsAsync(CancellationToken cancellationToken = default)
    {
        // The stream is disposed when the method returns, after the chosen parser has read it to
        // the end. Any Type other than Counts or CSV throws.
        using var file = OpenDataSource();
        ReadOnlyDictionary<string, uint> countsForLabels = Type switch
        {
            DataSourceType.Counts => await LoadFromCountsFileAsync(file, cancellationToken),
            DataSourceType.CSV => await LoadFromCSVFileAsync(file, cancellationToken),
            _ => throw new Exception()
        };

        // file.Name is the path that was actually opened, which is the resolved relative path when
        // opening the absolute one failed.
        return new WorkspaceDataSourceSnapshot(IsExternal: false, file.Name,
            countsForLabels);
    }

    private FileStream OpenDataSource()
    {
        try
        {
            return File.OpenRead(AbsolutePath);
        }
        catch // use relative path only if we couldn't hit absolute path
        {
            // Any exception from the absolute path triggers this fallback; if the relative path
            // also fails, that exception propagates to the caller.
            return File.OpenRead(workspace.ResolveRelativePath(RelativePath));
        }
    }

    private async Task<ReadOnlyDictionary<string, uint>> LoadFromCountsFileAsync(FileStream file,
        CancellationToken cancellationToken)
    {
        Dictionary<string, uint> result = [];
        using CountsFileReader reader = new(file);

        var record = await reader.ReadAsync(cancellationToken);
        // Reads until the reader returns null. Repeated labels are summed, so records (a, 3) and
        // (a, 2) give a = 5.
        while (record != null)
        {
            if (result.ContainsKey(record.Value.Label))
            {
                result[record.Value.Label] += record.Value.Counts;
            }
            else
            {
                result.Add(record.Value.Label, record.Value.Counts);
            }

            record = await reader.ReadAsync(cancellationToken);
        }

        return new ReadOnlyDictionary<string, uint>(result);
    }

    private async Task<ReadOnlyDictionary<string, uint>> LoadFromCSVFileAsync(FileStream file,
        CancellationToken cancellationToken)
    {
        Dictionary<string, uint> result = [];
        using CsvFileReader reader = new(file, CsvHasQuotes);
        string[]? record = null;

        if (CsvHasHeaders)
        {
            record = await reader.ReadAsync(cancellationToken); // read first record as header
        }

        record = await reader.ReadAsync(cancellationToken); // now read first actual record
        while (record != null)
        {
            // With no counts column each row counts once, so rows labelled x, x, y give x = 2 and
            // y = 1. Otherwise the cell must parse as an unsigned integer, or uint.Parse throws
            // and the load fails.
            uint counts = CsvCountsColumn == -1 ? 1 : uint.Parse(record[CsvCountsColumn]);
            if (result.ContainsKey(record[CsvLabelsColumn]))
            {
                result[record[CsvLabelsColumn]] += counts;
            }
            else
            {
                result.Add(record[CsvLabelsColumn], counts);
            }

            record = await reader.ReadAsync(cancellationToken);
        }

        return new ReadOnlyDictionary<string, uint>(result);
    }

    private void OnAbsolutePathChanged(string value)
    {
        // Filename is computed from the absolute path, so its change is raised here by hand.
        // RelativePath goes through its own setter, which reports the state change.
        RelativePath = workspace.GetWorkspaceRelativePath(value);
        OnPropertyChanged(nameof(Filename));
    }
}
