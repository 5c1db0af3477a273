/*
 * Holds the workspace's list of data sources and the current selection, and exposes commands to
 * add, edit, remove and import them. Adding and editing go through DataSourceOperation objects
 * whose accept callbacks copy the chosen settings onto a WorkspaceDataSource. Importing loads the
 * selected source's counts and adds them onto the model's likelihood categories with matching
 * labels. Remove, import and edit are enabled only while a source is selected. The class serves as
 * a single document of type DataSources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceDataSources : ObservableIssueProvider, IDocumentSource
{
    private readonly Workspace workspace;
    [ObservableProperty] private ObservableCollection<WorkspaceDataSource> dataSources;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveSelectedDataSourceCommand)), NotifyCanExecuteChangedFor(nameof(ImportSelectedDataSourceCommand))]
    private WorkspaceDataSource? selectedDataSource;
    [ObservableProperty] private bool clearWorkspaceOnEstimation;

    public WorkspaceDataSources(Workspace workspace) : base(workspace.Messenger)
    {
        this.workspace = workspace;
        DataSources = [];
        RegisterChildCollection(DataSources);

        AddDataSourceOperation = new RelayOperation(CreateAddDataSourceOperation);
        // Editing starts disabled because nothing is selected yet; OnSelectedDataSourceChanged
        // keeps it in step with the selection.
        EditDataSourceOperation = new RelayOperation(CreateEditDataSourceOperation) { CanExecute = false };
    }

    /// <summary>
    /// Loads saved data sources. The type is not saved, so it is decided from the extension as
    /// DataSourceOperation does: ".csv", in any letter case, is CSV, anything else a counts file.
    /// </summary>
    public WorkspaceDataSources(Workspace workspace, IEnumerable<Model.Data.DataSource> dataSources) : this(workspace)
    {
        foreach (Model.Data.DataSource dataSource in dataSources)
        {
            WorkspaceDataSource loaded = new(workspace, dataSource);
            loaded.Type = Path.GetExtension(loaded.AbsolutePath).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? DataSourceType.CSV : DataSourceType.Counts;
            DataSources.Add(loaded);
        }
    }

    public string Type => "DataSources";

    public string Identifier => string.Empty; // singleton

    public bool CanClose => true;

    public DocumentFragment CurrentFragment => new(this);

    public RelayOperation AddDataSourceOperation { get; }

    public RelayOperation EditDataSourceOperation { get; }

    [RelayCommand]
    public void ClearWorkspaceData()
    {
        // Resets every category of every likelihood to the string "0", whichever data sources
        // contributed to it.
        foreach (LikelihoodCategory category in workspace.Model.Likelihoods.SelectMany(l => l.Categories))
        {
            category.Counts = "0";
        }
    }

    [RelayCommand(CanExecute = nameof(IsDataSourceSelected))]
    public void RemoveSelectedDataSource()
    {
        // Keeps the selection at the removed item's position, or on the new last item when the
        // last one was removed. With three items, removing index 2 selects index 1, and removing
        // index 0 selects the former second item.
        int index = DataSources.IndexOf(SelectedDataSource!);
        DataSources.Remove(SelectedDataSource!);
        if (DataSources.Count > 0)
        {
            SelectedDataSource = DataSources[Math.Min(index, DataSources.Count - 1)];
        }
        else
        {
            SelectedDataSource = null;
        }
    }

    [RelayCommand(CanExecute = nameof(IsDataSourceSelected))]
    public async Task ImportSelectedDataSource(CancellationToken cancellationToken)
    {
        ReadOnlyDictionary<string, uint> countsForLabels =
            (await SelectedDataSource!.LoadCategoryCountsAsync(cancellationToken)).CategoryCounts;

        // verify the categories of the current model against the likelihoods from the datasource
        // modifies the workspace model if all categories pass
        List<LikelihoodCategory> allCategories = [.. workspace.Model.Likelihoods.SelectMany(l => l.Categories)];
        // Checks every matching category before changing any, so one unparsable Counts value
        // aborts the import with no category updated. Labels in the source that match no category
        // are ignored.
        foreach (LikelihoodCategory category in allCategories)
        {
            if (countsForLabels.ContainsKey(category.Label))
            {
                // check that we can actually parse the current Counts, will throw if not
                if (!uint.TryParse(category.Counts, out _))
                {
                    throw new ValidationException("InvalidWorkspaceCounts", category.Likelihood.Name, category.Label,
                        category.Counts);
                }
            }
        }

        foreach (LikelihoodCategory category in allCategories)
        {
            if (countsForLabels.ContainsKey(category.Label))
            {
                // Adds the loaded count to the current one, so "4" plus 3 becomes "7". Every
                // category sharing the label, across likelihoods, receives the same amount.
                category.Counts = (uint.Parse(category.Counts) + countsForLabels[category.Label]).ToString();
            }
        }
    }

    public void OnClose()
    {
    }

    private static void UpdateDataSource(DataSourceOperation operation, WorkspaceDataSource dataSource)
    {
        // Type is set before the path, and the AbsolutePath setter derives the relative path
        // again. CSV options are copied only for CSV settings, so switching to a counts file
        // leaves the earlier CSV values in place.
        dataSource.Type = operation.Settings.Type;
        dataSource.AbsolutePath = operation.Filename;
        dataSource.IsAutoImport = operation.IsAutoImport;
        if (operation.Settings is CsvDataSourceSettings settings)
        {
            dataSource.CsvHasHeaders = settings.HasHeaders;
            dataSource.CsvHasQuotes = settings.HasQuotes;
            dataSource.CsvLabelsColumn = settings.LabelsColumnIndex;
            dataSource.CsvCountsColumn = settings.CountsColumnIndex;
        }
    }

    private bool IsDataSourceSelected()
    {
        return SelectedDataSource is not null;
    }

    private DataSourceOperation CreateAddDataSourceOperation()
    {
        // New sources start as counts files and are checked for a duplicate path before
        // AddDataSource runs. The operation also gets the import command, which acts on the
        // selected source, and AddDataSource selects the new source.
        return new DataSourceOperation(
            settings: new CountsDataSourceSettings(),
            validate: EnsureDataSourcePathUnique,
            accept: AddDataSource,
            reject: _ => { }, // do nothing
            isAdding: true)
        {
            ImportCommand = ImportSelectedDataSourceCommand
        };
    }

    private DataSourceOperation CreateEditDataSourceOperation()
    {
        // Copies the current settings into a fresh settings object, so the operation works on a
        // copy until it is accepted. An unknown Type throws. Edits skip the duplicate-path check.
        DataSourceSettingsBase settingsCopy = SelectedDataSource!.Type switch
        {
            DataSourceType.Counts => new CountsDataSourceSettings(),
            DataSourceType.CSV => new CsvDataSourceSettings
            {
                HasHeaders = SelectedDataSource.CsvHasHeaders,
                HasQuotes = SelectedDataSource.CsvHasQuotes,
                LabelsColumnIndex = SelectedDataSource.CsvLabelsColumn,
                CountsColumnIndex = SelectedDataSource.CsvCountsColumn
            },
            _ => throw new ApplicationException()
        };
        return new DataSourceOperation(
            settings: settingsCopy,
            validate: _ => { }, // do nothing
            accept: UpdateSelectedDataSource,
            reject: _ => { }, // do nothing
            isAdding: false)
        {
            Filename = SelectedDataSource.AbsolutePath,
            IsAutoImport = SelectedDataSource.IsAutoImport
        };
    }

    private void EnsureDataSourcePathUnique(DataSourceOperation operation)
    {
        // The entered filename is made absolute and compared with the stored absolute paths by
        // exact string equality. A path differing only in letter case is not treated as a
        // duplicate.
        if (DataSources.Any(d => d.AbsolutePath == Path.GetFullPath(operation.Filename)))
        {
            throw new ValidationException("DuplicateDataSourceError", operation.Filename);
        }
    }

    private void AddDataSource(DataSourceOperation operation)
    {
        WorkspaceDataSource newDataSource = new(workspace);
        UpdateDataSource(operation, newDataSource);
        DataSources.Add(newDataSource);
        // Selecting the new source raises the change hooks that enable remove, import and edit for
        // it.
        SelectedDataSource = newDataSource;
    }

    private void UpdateSelectedDataSource(DataSourceOperation operation)
    {
        UpdateDataSource(operation, SelectedDataSource!);
    }

    partial void OnSelectedDataSourceChanged(WorkspaceDataSource? value)
    {
        EditDataSourceOperation.CanExecute = value is not null;
    }
}
