/*
 * Holds one editing session's model, data sources, optimizer settings and estimates, loads it from
 * YAML workspace, model or estimate files, and writes it back as workspace YAML. The children are
 * registered with the issue-provider base, and the partial change hooks move issue sources
 * whenever Model, OptimizerSettings or DataSources is replaced, so ValidationIssues always
 * reflects the current children. Messenger notices about parameters and the minimum sufficient
 * statistic refresh ShouldWarnMSS. Loaders wrap estimate insertion in BeginInit/EndInit, which
 * silences estimate created/deleted messages and turns IsActive off until loading ends.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Specialized;

using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model.Data;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using YamlDotNet.RepresentationModel;

using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WELROREL.User.Desktop.Adapters;

public partial class Workspace : ObservableIssueProvider, System.ComponentModel.ISupportInitialize,
    IRecipient<PropertyChangedMessage<int>>, IRecipient<ParameterCreatedMessage>, IRecipient<ParameterDeletedMessage>
{
	private const string NewWorkspaceName = "Untitled Workspace";

	/// <summary>
	/// True only between BeginInit and EndInit; while set, adding or removing estimates sends no
	/// messages.
	/// </summary>
	private bool initializing;
	[ObservableProperty]
	public partial string Name { get; set; }

	/// <summary>
	/// Assigning a new model also broadcasts a property-changed message through the messenger.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedRecipients]
	public partial WorkspaceModel Model { get; set; }

	[ObservableProperty]
	public partial WorkspaceOptimizerSettings OptimizerSettings { get; set; }

	[ObservableProperty]
	public partial bool HasFile { get; private set; }

	[ObservableProperty]
	public partial WorkspaceDataSources DataSources { get; private set; }

	[ObservableProperty]
	public partial ObservableCollection<ModelEstimate> Estimates { get; private set; } = new();

	[ObservableProperty]
	public partial ObservableCollection<WorkspaceValidationIssue> ValidationIssues { get; private set;  }


	/// <summary>
	/// True only when there are no errors and the statistic is below the number of estimable
	/// parameters, e.g. 3 against 4 estimable parameters gives true, 4 against 4 gives false.
	/// </summary>
	public bool ShouldWarnMSS => !HasErrors && Model.MinimumSufficientStatistic < Model.Parameters.Count(p => p.IsEstimable);

    public string? Filename { get; private set; }

    /// <summary>
    /// Recounted on every read; UpdateIssueCountProperties raises the change notice for this and
    /// the warning count.
    /// </summary>
    public int ValidationErrorCount => ValidationIssues.Count(i => i.Severity == ValidationIssueSeverity.Error);

    public int ValidationWarningCount => ValidationIssues.Count(i => i.Severity == ValidationIssueSeverity.Warning);

    /// <summary>
    /// Builds an empty, unnamed-file workspace and only then sets IsActive, so it starts receiving
    /// messages once fully wired.
    /// </summary>
    public Workspace(IMessenger messenger) : base(messenger)
    {
        Model = new WorkspaceModel(messenger);
        DataSources = new(this);
        OptimizerSettings = new(messenger);
        Name = NewWorkspaceName;

        // ValidationIssues is the base Issues collection itself, so its change events drive the
        // count properties.
        ValidationIssues = Issues;
        ValidationIssues.CollectionChanged += UpdateIssueCountProperties;

        // Each estimate added or removed later raises the matching messenger message unless
        // initializing.
        Estimates.HandleCollectionChanges(OnEstimateCreated, OnEstimateDeleted);

        AddChild(Model);
        AddChild(DataSources);
        AddChild(OptimizerSettings);
        RegisterChildCollection(Estimates);

        IsActive = true;
    }

    public Workspace(string filename, WorkspaceModel model, WorkspaceOptimizerSettings optimizerSettings) : this(model.Messenger)
    {
        // The file is a model, estimate or text workspace, not a workspace file, so HasFile stays
        // false and saving asks for a workspace file instead of writing over this one.
        Filename = filename;
        Name = Path.GetFileName(filename);

        // The default model and settings made by the chained constructor are detached first, so
        // only the passed-in objects stay tracked as children.
        RemoveChild(Model);
        RemoveChild(OptimizerSettings);

        Model = model;
        OptimizerSettings = optimizerSettings;

        AddChild(model);
        AddChild(optimizerSettings);
    }

    /// <summary>
    /// Restore path: HasFile is true only when a filename is given, and needsSaving marks the
    /// workspace changed. IsActive is not set here; EndInit in RestoreFrom turns it on.
    /// </summary>
    private Workspace(IMessenger messenger, string? filename, bool needsSaving, DataWorkspace workspace) : base(messenger)
    {
        Filename = filename;
        HasFile = filename != null;

        if (needsSaving)
            HasChanged();

        Model = new WorkspaceModel(messenger, workspace.Model);
        DataSources = new(this, workspace.DataSources);
        OptimizerSettings = new(messenger, workspace.OptimizerSettings);
        Name = Path.GetFileName(filename) ?? NewWorkspaceName;

        ValidationIssues = Issues;
        ValidationIssues.CollectionChanged += UpdateIssueCountProperties;

        Estimates.HandleCollectionChanges(OnEstimateCreated, OnEstimateDeleted);

        AddChild(Model);
        AddChild(DataSources);
        AddChild(OptimizerSettings);
        RegisterChildCollection(Estimates);
    }

    /// <summary>
    /// Single() requires exactly one YAML document and throws otherwise; the result counts as
    /// already saved.
    /// </summary>
    public static async Task<Workspace> Open(IMessenger messenger, string filename)
    {
        using StreamReader reader = new(filename);

        YamlStream data = new();
        data.Load(reader);

        DataWorkspace dataWorkspace = DataWorkspace.FromYaml(data.Single().RootNode);
        return await RestoreFrom(messenger, filename, false, dataWorkspace);
    }

    /// <summary>
    /// Marked changed because the model has no workspace file yet.
    /// </summary>
    public static Workspace FromModel(IMessenger messenger, string filename)
    {
        using StreamReader reader = new(filename);

        YamlStream data = new();
        data.Load(reader);

        DataModel dataModel = DataModel.FromYaml(data.Single().RootNode);
        Workspace workspace = new(filename, new WorkspaceModel(messenger, dataModel), new WorkspaceOptimizerSettings(messenger));
        workspace.HasChanged();

        return workspace;
    }

    /// <summary>
    /// The estimate's model snapshot becomes the workspace model, and the estimate is added under
    /// BeginInit so no EstimateCreatedMessage is sent.
    /// </summary>
    public static async Task<Workspace> FromEstimate(IMessenger messenger, string filename)
    {
        using StreamReader reader = new(filename);

        YamlStream data = new();
        data.Load(reader);

        DataEstimate dataEstimate = DataEstimate.FromYaml(data.Single().RootNode);
        DataModel dataModel = dataEstimate.ModelSnapshot;

        Workspace workspace = new(filename, new WorkspaceModel(messenger, dataModel), new WorkspaceOptimizerSettings(messenger));
        workspace.BeginInit();
        workspace.Estimates.Add(await ModelEstimate.Load(dataEstimate));
        workspace.EndInit();

        return workspace;
    }

    /// <summary>
    /// Estimates load concurrently through Task.WhenAll, which keeps their input order. OnSaved
    /// runs after they are added so a loaded, unmodified workspace ends in the saved state.
    /// </summary>
    public static async Task<Workspace> RestoreFrom(IMessenger messenger, string? filename, bool needsSaving, DataWorkspace dataWorkspace)
    {
        Workspace workspace = new(messenger, filename, needsSaving, dataWorkspace);
        workspace.BeginInit();
        workspace.Estimates.AddRange(await Task.WhenAll(dataWorkspace.Estimates.Select(ModelEstimate.Load)));
        if (!needsSaving)
            workspace.OnSaved();
        workspace.EndInit();

        return workspace;
    }

    /// <summary>
    /// A given filename becomes the new target and sets HasFile; with none, Filename must already
    /// be set.
    /// </summary>
    [RelayCommand]
    public void Save(string? filename = null)
    {
        if (filename is not null)
        {
            Filename = filename;
            HasFile = true;
        }

        using StreamWriter stream = new(Filename!);

        DataWorkspace data = ToData();

        YamlStream yaml = new(new YamlDocument(data.ToYaml()));
        yaml.Save(stream, false);

        OnSaved();
    }

    /// <summary>
    /// Reads only the first YAML document, unlike the Single() checks in the loaders; estimates and
    /// data sources are left as they are.
    /// </summary>
    [RelayCommand]
    public void ImportModel(string filename)
    {
        using StreamReader stream = new(filename);

        YamlStream data = new();
        data.Load(stream);

        DataModel model = DataModel.FromYaml(data.Documents[0].RootNode);
        // The new model replaces the old one as a child, so its changes are tracked.
        RemoveChild(Model);
        Model = new WorkspaceModel(Messenger, model);
        AddChild(Model);
        HasChanged();
    }

    /// <summary>
    /// Must be paired with EndInit, which clears the flag and sets IsActive again.
    /// </summary>
    public void BeginInit()
    {
        initializing = true;
        IsActive = false;
    }

    public void EndInit()
    {
        initializing = false;
        IsActive = true;
    }

    /// <summary>
    /// Other int property messages are ignored.
    /// </summary>
    public void Receive(PropertyChangedMessage<int> message)
    {
        if (message.PropertyName == nameof(WorkspaceModel.MinimumSufficientStatistic))
            OnPropertyChanged(nameof(ShouldWarnMSS));
    }

    public void Receive(ParameterCreatedMessage message) => OnPropertyChanged(nameof(ShouldWarnMSS));

    public void Receive(ParameterDeletedMessage message) => OnPropertyChanged(nameof(ShouldWarnMSS));

    /// <summary>
    /// Writes format version 1, with data sources and estimates copied into read-only collections.
    /// </summary>
    public DataWorkspace ToData()
    {
        const int formatVersion = 1;
        DataModel modelData = Model.ToData();

        List<DataSource> dataSources = [..DataSources.DataSources.Select(d => d.ToData())];
        ReadOnlyCollection<DataSource> sourceData = new(dataSources);

        DataOptimizerSettings settingsData = OptimizerSettings.ToData();

        List<DataEstimate> estimates = [ ..Estimates.Select(e => e.ToData()) ];

        return new DataWorkspace(formatVersion, modelData, sourceData, settingsData, new ReadOnlyCollection<DataEstimate>(estimates));
    }

    /// <summary>
    /// newName must be non-empty; oldName and two keys, one for new estimates and one for renames,
    /// go to Validate.NoneWithName.
    /// </summary>
    public void EnsureNewEstimateNameValid(string? oldName, string? newName)
    {
        Validate.NameNotEmpty(newName, "EstimateNameEmpty");
        Validate.NoneWithName(Estimates, e => e.Name == newName, oldName, newName, "NewEstimateNameInUse",
            "RenameEstimateNameInUse");
    }

    /// <summary>
    /// Checks run in order and the first failure throws: errors, then no non-fixed parameter, then
    /// no likelihood.
    /// </summary>
    public void EnsureCanEstimate()
    {
        if (HasErrors)
            throw new ValidationException("WorkspaceHasErrors");
        if (!Model.Parameters.Any(p => p.ParameterType != ParameterType.Fixed))
            throw new ValidationException("WorkspaceHasNoParameters");
        if (Model.Likelihoods.Count == 0)
            throw new ValidationException("WorkspaceHasNoLikelihoods");
    }

    /// <summary>
    /// Relative to the workspace file's directory, e.g. Filename C:\w\a.yaml and path
    /// C:\w\data\x.csv give data\x.csv; empty when there is no file.
    /// </summary>
    public string GetWorkspaceRelativePath(string path)
    {
        if (Filename is not null)
            return Path.GetRelativePath(Path.GetDirectoryName(Filename)!, path);

        return string.Empty;
    }

    /// <summary>
    /// Inverse of GetWorkspaceRelativePath; without a file the path is returned unchanged, and
    /// Path.Combine also returns a rooted path as is.
    /// </summary>
    public string ResolveRelativePath(string path)
    {
        if (Filename is not null)
            return Path.Combine(Path.GetDirectoryName(Filename)!, path);

        return path;
    }

    /// <summary>
    /// ShouldWarnMSS is included because it reads HasErrors, which changes with the issues.
    /// </summary>
    private void UpdateIssueCountProperties(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ValidationErrorCount));
        OnPropertyChanged(nameof(ValidationWarningCount));
        OnPropertyChanged(nameof(ShouldWarnMSS));
    }

    /// <summary>
    /// Skipped while initializing so bulk loading sends no per-estimate messages.
    /// </summary>
    private void OnEstimateCreated(ModelEstimate estimate)
    {
        if (!initializing)
            Messenger.Send(new EstimateCreatedMessage(estimate));
    }

    private void OnEstimateDeleted(ModelEstimate estimate)
    {
        if (!initializing)
            Messenger.Send(new EstimateDeletedMessage(estimate));
    }

    /// <summary>
    /// Runs before the swap so the old model's issues are removed and the new model's added.
    /// </summary>
    partial void OnModelChanging(WorkspaceModel? oldValue, WorkspaceModel? newValue)
    {
        if (oldValue is not null)
            RemoveIssuesSource(oldValue.Issues);

        if (newValue is not null)
            AddIssuesSource(newValue.Issues);
    }

    /// <summary>
    /// Same issue-source swap as for Model, for the optimizer settings.
    /// </summary>
    partial void OnOptimizerSettingsChanged(WorkspaceOptimizerSettings? oldValue, WorkspaceOptimizerSettings? newValue)
    {
        if (oldValue is not null)
            RemoveIssuesSource(oldValue.Issues);

        if (newValue is not null)
            AddIssuesSource(newValue.Issues);
    }

    /// <summary>
    /// Same issue-source swap for the data sources.
    /// </summary>
    partial void OnDataSourcesChanged(WorkspaceDataSources? oldValue, WorkspaceDataSources? newValue)
    {
        if (oldValue is not null)
            RemoveIssuesSource(oldValue.Issues);

        if (newValue is not null)
            AddIssuesSource(newValue.Issues);
    }
}
