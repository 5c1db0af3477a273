/*
 * Acts as the desktop application's main view model. It owns the active workspace, the open
 * documents, the tool panes, the navigation history and the estimation run, and keeps window and
 * dock placement in the application settings. The commands here switch workspaces, open documents
 * by object, fragment or link name, and start, pause, resume or cancel an estimate. Every document
 * is closed when the active workspace is replaced, and both history stacks are cleared. Messages
 * about deleted model items close their documents. The view exchanges serialized dock layouts
 * through two events, and it resolves saved pane ids through ResolveContentId.
 */
using System.Windows;

using System.Collections.ObjectModel;

namespace WELROREL.User.Desktop.Adapters
{
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using WELROREL.User.Desktop.Adapters.Messages;
    using WELROREL.User.Desktop.Data;
    using WELROREL.User.Desktop.Helpers;
    using WELROREL.User.Desktop.Properties;
    using WELROREL.User.Desktop.Model;
    using WELROREL.User.Desktop.Model.Data;
    using WELROREL.User.Desktop.Services;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using CommunityToolkit.Mvvm.Messaging;
    using CommunityToolkit.Mvvm.Messaging.Messages;
    using YamlDotNet.RepresentationModel;

    public partial class UserApplication : ObservableRecipient, ILayoutSynchronizer, IRecipient<ParameterDeletedMessage>, IRecipient<ConvenienceFunctionDeletedMessage>, IRecipient<LikelihoodDeletedMessage>, IRecipient<EstimateDeletedMessage>, IRecipient<PropertyChangedMessage<WorkspaceModel>>
    {
        /// <summary>
        /// Link prefix that OpenDocumentByName strips before it looks up a parameter by exact name,
        /// so "parameter/k" opens the parameter named "k".
        /// </summary>
        public const string ParameterRelativeUri = "parameter/";

        /// <summary>
        /// Link prefix for convenience functions; the remainder of the link is matched exactly
        /// against function names.
        /// </summary>
        public const string ConvenienceFunctionRelativeUri = "function/";

        /// <summary>
        /// Link prefix for likelihoods; the remainder of the link is matched exactly against
        /// likelihood names.
        /// </summary>
        public const string LikelihoodRelativeUri = "likelihood/";

        public const string PartialModelClipboardFormat = "WELROREL-USER Partial Model";

        /// <summary>
        /// History of fragments that were left by opening another document; NavigateBackward pops
        /// it and OpenDocument pushes to it.
        /// </summary>
        private readonly Stack<object> backStack = [];
        /// <summary>
        /// Fragments left by going backward; any ordinary OpenDocument call clears it, so going
        /// forward is only possible straight after going back.
        /// </summary>
        private readonly Stack<object> forwardStack = [];
        /// <summary>
        /// Starts signalled and is handed to the estimate run; Reset pauses the run and Set lets it
        /// continue, and the Can*Estimation checks read its state with WaitOne(0).
        /// </summary>
        private readonly ManualResetEvent continueEstimationEvent = new (true);
        private readonly IApplicationSettings settings;
        private readonly UserWorkspaceTool workspaceTool;
        private readonly UserIssuesTool issuesTool;
        /// <summary>
        /// Set only for the duration of a back or forward step, so that OpenDocument does not
        /// record that step as new history; GoToFragment clears it.
        /// </summary>
        private bool isNavigating;
        /// <summary>
        /// Stays true until a workspace is opened or a session is recovered, and while it is true
        /// ResolveContentId returns null for document panes.
        /// </summary>
        private bool initialLayout = true;

        public UserApplication(
            IApplicationSettings settings,
            VersionInformationService versionInformation,
            IMessenger messenger)
            : base(messenger)
        {
            this.settings = settings;

            // Setting the generated property runs OnActiveWorkspaceChanging, which closes
            // documents; Documents is already the empty collection from its initializer here, so
            // nothing closes.
            ActiveWorkspace = new Workspace(Messenger);
            workspaceTool = new UserWorkspaceTool(this)
            {
                IsSelected = true,
            };

            issuesTool = new UserIssuesTool(this);

            // Each operation is built from a factory method rather than from a finished operation
            // object; the About factory also captures the version service.
            OptionsOperation = new RelayOperation(CreateOptionsOperation);
            AddParameterOperation = new RelayOperation(CreateAddParameterOperation);
            AddConvenienceFunctionOperation = new RelayOperation(CreateAddConvenienceFunctionOperation);
            AddLikelihoodOperation = new RelayOperation(CreateAddLikelihoodOperation);
            LikelihoodsOperation = new RelayOperation(CreateLikelihoodsOperation);
            WindowsOperation = new RelayOperation(CreateWindowsOperation);
            AboutOperation = new RelayOperation(CreateAboutOperation(versionInformation));

            // Mirrors Documents as list items for the window list and keeps the two collections in
            // step; only the transformed collection is kept.
            DocumentsList = new ObservableCollectionTransformer<UserDocument, DocumentListItem>(
                Documents,
                d => new DocumentListItem(this, d))
                          .Collection;

            Tools.Add(workspaceTool);
            Tools.Add(issuesTool);

            // A missing saved state falls back to the normal state, and the position and size are
            // copied from the settings as they stand.
            WindowState = settings.LastWindowState ?? DataWindowState.NormalState;
            WindowLeft = settings.LastWindowLeft;
            WindowTop = settings.LastWindowTop;
            WindowWidth = settings.LastWindowWidth;
            WindowHeight = settings.LastWindowHeight;
            InitialDockLayout = settings.LastDockLayout;

            // The number shown is the 1-based position in the recent files list; the first file is
            // 1. New files go in at the top, so every change renumbers the whole list.
            void NumberRecentWorkspaces() =>
                RecentWorkspaces = [.. settings.RecentFiles.Select((f, i) => new RecentWorkspace(f, i + 1))];
            NumberRecentWorkspaces();
            // Renumbers the list each time the settings list changes, so the shown numbers always
            // match the current order.
            settings.RecentFiles.CollectionChanged += (_, _) => NumberRecentWorkspaces();

            // Watches documents as they are added and removed so that the close-all warning can
            // follow the CanClose state of each source.
            Documents.CollectionChanged += DocumentsCollectionChanged;

            // Activating the recipient registers it with the messenger for each IRecipient message
            // type that it implements, so deletion and model-change messages reach Receive from
            // here on.
            IsActive = true;
        }

        public event EventHandler<DockStateRequestedEventArgs>? DockStateRequested;
        public event EventHandler<DockStateUpdatedEventArgs>? DockStateUpdated;

        /// <summary>
        /// Replacing the workspace also broadcasts a PropertyChangedMessage to messenger
        /// recipients.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedRecipients]
        public partial Workspace ActiveWorkspace { get; private set; }

        /// <summary>
        /// ActiveDocument is derived from this value, so a change here also raises a change
        /// notification for ActiveDocument.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActiveDocument))]
        public partial ILayoutItem ActiveItem { get; set; }

        /// <summary>
        /// Yields null when the active item is a tool pane; setting it to null makes ActiveItem
        /// null, and OnActiveItemChanged then falls back to the workspace tool.
        /// </summary>
        public UserDocument? ActiveDocument
        {
            get => ActiveItem as UserDocument;
            private set => ActiveItem = value!;
        }

        [ObservableProperty]
        public partial ObservableCollection<UserDocument> Documents { get; private set; } = [];

        [ObservableProperty]
        public partial ObservableCollection<DocumentListItem> DocumentsList { get; private set; }

        [ObservableProperty]
        public partial ObservableCollection<UserToolBase> Tools { get; private set; } = [];

        [ObservableProperty]
        public partial ObservableCollection<RecentWorkspace> RecentWorkspaces { get; private set; }

        [ObservableProperty]
        public partial bool IsBusy { get; private set; }

        [ObservableProperty]
        public partial bool EstimationPaused { get; private set; }

        [ObservableProperty]
        public partial bool EstimationStarting { get; private set; }

        [ObservableProperty]
        public partial double EstimationProgress { get; private set; }

        [ObservableProperty]
        public partial bool WarnOnCloseAllTabs { get; private set; }

        [ObservableProperty]
        public partial string WindowState { get; set; }

        [ObservableProperty]
        public partial double WindowLeft { get; set; }

        [ObservableProperty]
        public partial double WindowTop { get; set; }

        [ObservableProperty]
        public partial double WindowWidth { get; set; }

        [ObservableProperty]
        public partial double WindowHeight { get; set; }

        public RelayOperation AboutOperation
        {
            get;
        }

        public RelayOperation OptionsOperation
        {
            get;
        }

        public RelayOperation AddParameterOperation
        {
            get;
        }

        public RelayOperation AddConvenienceFunctionOperation
        {
            get;
        }

        public RelayOperation AddLikelihoodOperation
        {
            get;
        }

        public RelayOperation LikelihoodsOperation
        {
            get;
        }

        public RelayOperation WindowsOperation
        {
            get;
        }

        /// <summary>
        /// Accepts only document list items whose Index is at most 10; an item with Index 11, or
        /// any other kind of object, is rejected.
        /// </summary>
        public Predicate<object> DocumentListMaxSizePredicate => t => t is DocumentListItem item && !(item.Index > 10);

        public string InitialDockLayout
        {
            get;
            private set;
        }

        /// <summary>
        /// Exposes the recipient's protected messenger so that workspaces and model items created
        /// here share the same one.
        /// </summary>
        public new IMessenger Messenger => base.Messenger;

        /// <summary>
        /// Saves the current dock layout for the next start and requests cancellation of any
        /// estimate that is running.
        /// </summary>
        [RelayCommand]
        public void Exit()
        {
            settings.LastDockLayout = RequestDockLayout();
            EstimateCommand.Cancel();
        }

        /// <summary>
        /// Replaces the workspace, and its setter closes every open document; the history is
        /// cleared because its fragments belong to the old workspace's items.
        /// </summary>
        [RelayCommand]
        public void NewWorkspace()
        {
            ActiveWorkspace = new Workspace(Messenger);
            backStack.Clear();
            forwardStack.Clear();
        }

        /// <summary>
        /// Enabled only while an estimate runs; it cancels the run before it discards the
        /// workspace.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsEstimating))]
        public void NewWorkspaceCancelEstimate()
        {
            EstimateCommand.Cancel();
            NewWorkspace();
        }

        /// <summary>
        /// Disabled while an estimate runs. The layout is captured and put into the message before
        /// the load, which is the layout in effect before the switch.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSave))]
        public async Task OpenWorkspace(string filename)
        {
            settings.LastDockLayout = RequestDockLayout();

            OpenedFileMessage message = new (filename, settings.LastDockLayout);

            // Clearing this flag before the load means that panes for the new workspace's
            // documents can be resolved from a layout.
            initialLayout = false;
            // The extension picks the loader; any other extension throws with the name of the
            // resource string as the key, and in that case the current workspace is left
            // unchanged.
            switch (Path.GetExtension(filename))
            {
                case ".cbruser-workspace":
                    ActiveWorkspace = await Workspace.Open(Messenger, filename);
                    break;
                case ".cbruser-model":
                    ActiveWorkspace = Workspace.FromModel(Messenger, filename);
                    break;
                case ".cbruser-estimate":
                    ActiveWorkspace = await Workspace.FromEstimate(Messenger, filename);
                    break;
                default:
                    throw new ValidationException(nameof(Strings.UnknownFileFormat));
            }

            backStack.Clear();
            forwardStack.Clear();

            Messenger.Send(message);
            // The message has set the last layout to the one remembered for this file, if any.
            UpdateDockLayout(settings.LastDockLayout);
        }

        [RelayCommand(CanExecute = nameof(CanSave))]
        public void Save(string filename)
        {
            // Disabled while an estimate runs, like OpenWorkspace.
            ActiveWorkspace.Save(filename);
        }

        [RelayCommand]
        public void ImportWorkspace(string filename)
        {
            // Loads the legacy format into a fresh workspace, which closes the open documents, and
            // clears the history just as opening a workspace does.
            ActiveWorkspace = LegacyWorkspace.Import(Messenger, filename);
            backStack.Clear();
            forwardStack.Clear();
        }

        [RelayCommand]
        public void ExportWorkspace(string filename)
        {
            LegacyWorkspace.Export(ActiveWorkspace, filename);
        }

        [RelayCommand]
        public void ShowWorkspace()
        {
            // A hidden pane is shown again and is then brought to the front.
            workspaceTool.IsVisible = true;
            workspaceTool.IsSelected = true;
        }

        [RelayCommand]
        public void ShowIssues()
        {
            issuesTool.IsVisible = true;
            issuesTool.IsSelected = true;
        }

        [RelayCommand]
        public void OpenDocument(object target)
        {
            // The place in the current document is captured before the switch, so that it can be
            // recorded as the point to go back to.
            DocumentFragment? currentFragment = ActiveDocument?.Source?.CurrentFragment;

            // A target that resolves to no fragment, null included, does nothing at all.
            if (GetFragmentForTarget(target) is { } fragment)
            {
                // At most one document exists per source: an open document for the same source is
                // reused, and otherwise a new document is created and added.
                if (Documents.FirstOrDefault(d => d.Source == fragment.Source) is not { } document)
                {
                    document = new UserDocument(this, fragment.Source);
                    Documents.Add(document);
                }

                ActiveDocument = document;

                // Nothing is recorded during back or forward steps, or when no document was
                // active; any new step discards the forward history.
                if (!isNavigating && currentFragment != null)
                {
                    backStack.Push(currentFragment);
                    forwardStack.Clear();
                }
            }
        }

        [RelayCommand]
        public void PastePartialModel(Stream modelStream)
        {
            using StreamReader reader = new (modelStream);
            YamlStream yaml = new ();
            yaml.Load(reader);
            // Only the first YAML document in the stream is read; any others are ignored, and the
            // merge itself is left to the model.
            DataModel data = DataModel.FromYaml(yaml.Documents[0].RootNode);

            ActiveWorkspace.Model.PastePartialModel(data);
        }

        [RelayCommand]
        public void GoToFragment(object target)
        {
            // Does nothing without a resolvable target or an active document, and in that case
            // isNavigating is left as it was.
            if (GetFragmentForTarget(target) is { } fragment
                && ActiveDocument != null)
            {
                ActiveDocument.NavigateToFragment(fragment);
                isNavigating = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanNavigateBackward))]
        public void NavigateBackward()
        {
            // With this flag set, OpenDocument does not push to the back stack. With history A, B
            // and the current place C, the step moves C onto the forward stack and returns to B.
            isNavigating = true;
            if (ActiveDocument is not null)
            {
                forwardStack.Push(ActiveDocument.Source.CurrentFragment!);
            }

            // Pop throws on an empty stack, so this relies on CanNavigateBackward guarding the
            // command. GoToFragment restores the place within the document and clears isNavigating.
            object target = backStack.Pop();
            OpenDocument(target);
            GoToFragment(target);
        }

        [RelayCommand(CanExecute = nameof(CanNavigateForward))]
        public void NavigateForward()
        {
            // This mirrors NavigateBackward: the current place moves to the back stack and the
            // newest forward entry becomes the target, guarded by CanNavigateForward.
            isNavigating = true;
            if (ActiveDocument is not null)
            {
                backStack.Push(ActiveDocument.Source.CurrentFragment!);
            }

            object target = forwardStack.Pop();
            OpenDocument(target);
            GoToFragment(target);
        }

        [RelayCommand]
        public void OpenDocumentByName(string name)
        {
            // The prefixes are tested in order against the start of the name; an unmatched link,
            // or a name with no item, throws a ValidationException that carries the name as its
            // argument.
            if (name.StartsWith(ParameterRelativeUri))
            {
                string parameterName = name[ParameterRelativeUri.Length..];
                if (ActiveWorkspace.Model.Parameters.FirstOrDefault(p => p.Name == parameterName) is not { } parameter)
                {
                    throw new ValidationException(nameof(Strings.ParameterNotFound), parameterName, null);
                }

                OpenDocument(parameter);
            }
            else if (name.StartsWith(ConvenienceFunctionRelativeUri))
            {
                string functionName = name[ConvenienceFunctionRelativeUri.Length..];
                if (ActiveWorkspace.Model.ConvenienceFunctions.FirstOrDefault(f => f.Name == functionName) is not { } function)
                {
                    throw new ValidationException(nameof(Strings.ConvenienceFunctionNotFound), functionName, null);
                }

                OpenDocument(function);
            }
            else if (name.StartsWith(LikelihoodRelativeUri))
            {
                string likelihoodName = name[LikelihoodRelativeUri.Length..];
                if (ActiveWorkspace.Model.Likelihoods.FirstOrDefault(l => l.Name == likelihoodName) is not { } likelihood)
                {
                    throw new ValidationException(nameof(Strings.LikelihoodNotFound), likelihoodName, null);
                }

                OpenDocument(likelihood);
            }
            else
            {
                throw new ValidationException(nameof(Strings.UnknownLink), name, null);
            }
        }

        /// <summary>
        /// Enabled only when the command parameter is a document.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsDocument))]
        public void CloseDocument(UserDocument document)
        {
            document.Close();
        }

        [RelayCommand]
        public Task Estimate(CancellationToken cancellationToken)
        {
            // The check runs before any workspace data is cleared or any flag is set.
            ActiveWorkspace.EnsureCanEstimate();

            if (ActiveWorkspace.DataSources.ClearWorkspaceOnEstimation)
            {
                ActiveWorkspace.DataSources.ClearWorkspaceData();
            }

            // Signalling the event here means that a pause left over from an earlier run cannot
            // block the new one.
            continueEstimationEvent.Set();

            IsBusy = true;
            EstimationStarting = true;
            EstimationPaused = false;

            // The returned task is the one the generated command tracks, so
            // EstimateCommand.IsRunning stays true until EstimateAsync has finished.
            return EstimateAsync(cancellationToken);
        }

        [RelayCommand(CanExecute = nameof(CanPauseEstimation))]
        public void PauseEstimation()
        {
            // Unsignals the event that the run was given. IsBusy is dropped while paused, and
            // CanResumeEstimation becomes true.
            continueEstimationEvent.Reset();

            IsBusy = false;
            EstimationPaused = true;
        }

        [RelayCommand(CanExecute = nameof(CanResumeEstimation))]
        public void ResumeEstimation()
        {
            continueEstimationEvent.Set();

            IsBusy = true;
            EstimationPaused = false;
        }

        [RelayCommand(CanExecute = nameof(CanCancelEstimation))]
        public void CancelEstimation()
        {
            // Requests cancellation through the command's token; EstimateAsync absorbs the
            // resulting OperationCanceledException.
            EstimateCommand.Cancel();
        }

        [RelayCommand(CanExecute = nameof(HasOpenDocuments))]
        public void CloseAllTabs()
        {
            // Iterates over a copy, so that Documents may change while the documents are being
            // closed.
            foreach (UserDocument document in Documents.ToList())
            {
                document.Close();
            }
        }

        [RelayCommand]
        public void CheckForUpdates()
        {
            // Launches an external updater with its check-now switch, without waiting for it to
            // finish.
            Process.Start(new ProcessStartInfo("updater.exe", "/checknow"));
        }

        public DataApplicationState ToData()
        {
            // Window coordinates and sizes are truncated to whole numbers, so a width of 800.7 is
            // stored as 800.
            return new DataApplicationState(
                new DataWindowState(
                    WindowState,
                    (int)WindowLeft,
                    (int)WindowTop,
                    (int)WindowWidth,
                    (int)WindowHeight),
                // Only a workspace file is kept: a text, model or estimate file it was imported
                // from is not one, and RestoreFrom takes any path as the workspace's own file.
                ActiveWorkspace.HasFile ? ActiveWorkspace.Filename : null,
                ActiveWorkspace.NeedsSaving,
                ActiveWorkspace.ToData(),
                RequestDockLayout(),
                workspaceTool.ToData());
        }

        public async Task RecoverSession(DataApplicationState state)
        {
            WindowState = state.WindowState.WindowState;
            WindowLeft = state.WindowState.X;
            WindowTop = state.WindowState.Y;
            WindowWidth = state.WindowState.Width;
            WindowHeight = state.WindowState.Height;

            // Window placement is restored first. Recovery runs before the main window exists, so
            // a saved dock layout becomes the one the window applies when it attaches, with the
            // restored workspace's documents resolved.
            ActiveWorkspace = await Workspace.RestoreFrom(Messenger, state.WorkspacePath, state.NeedsSaving, state.Workspace);

            if (state.DockLayout is not null)
            {
                InitialDockLayout = state.DockLayout;
                initialLayout = false;
            }

            // The workspace pane's own state is restored last, after the workspace it shows has
            // been replaced.
            workspaceTool.RestoreFrom(state.WorkspaceToolState);
        }

        public object? ResolveContentId(string contentId)
        {
            // Splits at the first dot only: "Parameter.a.b" gives the tool "Parameter" and the
            // identifier "a.b", while "WorkspaceView" has no dot and gives an empty identifier.
            int tagIndex = contentId.IndexOf('.');
            string tool = tagIndex < 0 ? contentId : contentId[..tagIndex];
            string docIdentifier = tagIndex >= 0 ? contentId[(tagIndex + 1) ..] : string.Empty;

            switch (tool)
            {
                case "WorkspaceView":
                    return workspaceTool;
                case "IssuesList":
                    return issuesTool;
            }

            // Tool panes always resolve, but document ids are withheld until a workspace has been
            // opened or recovered.
            if (initialLayout)
            {
                // Prevent tools from being resolved before the workspace is (or should be) loaded.
                return null;
            }

            // An identifier that no item has, as in a layout saved for another workspace, and a
            // tool name not listed here both yield null.
            IDocumentSource? documentSource = tool switch
            {
                "AllConvenienceFunctions" => ActiveWorkspace.Model.AllConvenienceFunctions,
                "AllParameters" => ActiveWorkspace.Model.AllParameters,
                "DataSources" => ActiveWorkspace.DataSources,
                "OptimizerSettings" => ActiveWorkspace.OptimizerSettings,
                "ConvenienceFunction" => ActiveWorkspace.Model.ConvenienceFunctions.FirstOrDefault(f => f.Identifier == docIdentifier),
                "Parameter" => ActiveWorkspace.Model.Parameters.FirstOrDefault(p => p.Identifier == docIdentifier),
                "Likelihood" => ActiveWorkspace.Model.Likelihoods.FirstOrDefault(l => l.Identifier == docIdentifier),
                "Estimate" => ActiveWorkspace.Estimates.FirstOrDefault(e => e.Identifier == docIdentifier),
                _ => null,
            };

            // A new document wrapper is made for each call and is not added to Documents here.
            return documentSource is not null ? new UserDocument(this, documentSource) : null;
        }

        public void Receive(ParameterDeletedMessage message)
        {
            // Closes the deleted parameter's document if it is open; when it is not, nothing
            // happens.
            Documents.FirstOrDefault(d => d.Source == message.DeletedParameter)?.Close();
        }

        public void Receive(ConvenienceFunctionDeletedMessage message)
        {
            // Closes the deleted function's document if one is open.
            Documents.FirstOrDefault(d => d.Source == message.DeletedConvenienceFunction)?.Close();
        }

        public void Receive(LikelihoodDeletedMessage message)
        {
            // Closes the deleted likelihood's document if one is open.
            Documents.FirstOrDefault(d => d.Source == message.DeletedLikelihood)?.Close();
        }

        public void Receive(EstimateDeletedMessage message)
        {
            // Closes the deleted estimate's document if one is open.
            Documents.FirstOrDefault(d => d.Source == message.DeletedEstimate)?.Close();
        }

        public void Receive(PropertyChangedMessage<WorkspaceModel> message)
        {
            // A model imported into the active workspace leaves its documents editing items that
            // are gone, so they are closed and the history is cleared, as for a new workspace.
            // Workspaces still being built send this too, and are not the active one.
            if (message.Sender == ActiveWorkspace)
            {
                CloseAllTabs();
                backStack.Clear();
                forwardStack.Clear();
            }
        }

        private async Task EstimateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The default name uses the local time on a 12-hour clock with an AM/PM marker, so
                // two runs started within the same second would share a name.
                ModelEstimate newEstimate = new ()
                {
                    Name = $"{DateTime.Now:yyyy-MM-dd-hh:mm:ss-tt}",
                };

                // RenameUnique is applied until no existing estimate has the same name.
                while (ActiveWorkspace.Estimates.Any(e => e.Name == newEstimate.Name))
                {
                    newEstimate.RenameUnique();
                }

                // The first source is always the snapshot of the model's workspace data; the
                // auto-import sources follow in order and are loaded one after another, each
                // observing the cancellation token.
                List<WorkspaceDataSourceSnapshot?> dataSources = [ActiveWorkspace.Model.SnapshotWorkspaceData()];
                foreach (WorkspaceDataSource source in ActiveWorkspace.DataSources.DataSources.Where(s => s.IsAutoImport))
                {
                    dataSources.Add(await source.LoadCategoryCountsAsync(cancellationToken));
                }

                // The estimate is added and opened before it runs, so its document is present
                // while the run reports progress; this goes through OpenDocument, so the previous
                // place is recorded in the history.
                ActiveWorkspace.Estimates.Add(newEstimate);
                OpenDocument(newEstimate);

                // Likelihoods that have abundance are passed as a map from each name to its
                // abundance probability, together with the model data, the optimizer settings, the
                // data sources and the pause event.
                await newEstimate.RunEstimateAsync(
                    ActiveWorkspace.Model.ToData(),
                    ActiveWorkspace.Model.MinimumSufficientStatistic,
                    new Dictionary<string, string>(
                        ActiveWorkspace.Model.Likelihoods.Where(l => l.HasAbundance).Select(l => new KeyValuePair<string, string>(l.Name, l.AbundanceProbability))),
                    ActiveWorkspace.OptimizerSettings,
                    dataSources!,
                    new Progress<EstimationProgressReport>(r =>
                        {
                            // Progress<T> delivers each report to the context that was captured
                            // when it was built; EstimationStarting stays true for as long as the
                            // reports are indeterminate.
                            EstimationStarting = !r.IsDeterminate;
                            // The progress value is the ratio of the current step to the maximum
                            // step.
                            EstimationProgress = r.Current / r.Maximum;
                        }),
                    continueEstimationEvent,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Clears IsBusy and EstimationPaused on every exit, including cancellation and
                // faults.
                IsBusy = false;
                EstimationPaused = false;
            }
        }

        /// <summary>
        /// Opening and saving wait until no estimate is running.
        /// </summary>
        private bool CanSave()
        {
            return !EstimateCommand.IsRunning;
        }

        private bool IsEstimating()
        {
            return EstimateCommand.IsRunning;
        }

        private bool CanNavigateBackward()
        {
            return backStack.Count > 0;
        }

        private bool CanNavigateForward()
        {
            return forwardStack.Count > 0;
        }

        private bool CanPauseEstimation()
        {
            // WaitOne(0) tests the event without blocking; a signalled event means the run is not
            // paused, so pausing is allowed.
            return EstimateCommand.IsRunning && continueEstimationEvent.WaitOne(0);
        }

        private bool CanResumeEstimation()
        {
            // Resuming is allowed only while the run is paused, that is, when the event is
            // unsignalled.
            return EstimateCommand.IsRunning && !continueEstimationEvent.WaitOne(0);
        }

        private bool CanCancelEstimation()
        {
            return EstimateCommand.IsRunning;
        }

        private bool HasOpenDocuments()
        {
            return Documents.Count > 0;
        }

        private static bool IsDocument(UserDocument? document)
        {
            return document is not null;
        }

        private OptionsOperation CreateOptionsOperation()
        {
            // The dialog starts from the current recent-files limit, and its validation step
            // accepts anything; ResetWindowLayout is passed as the last callback as well.
            return new OptionsOperation(
                settings.MaxRecentFiles,
                _ => Task.CompletedTask,
                UpdateOptions,
                ResetWindowLayout);
        }

        private AddParameterOperation CreateAddParameterOperation()
        {
            // The name check passes null as the existing item, because a new parameter has none;
            // the last callback does nothing.
            return new AddParameterOperation(
                o =>
                {
                    ActiveWorkspace.Model.EnsureNewParameterNameValid(null, o.Name);
                    return Task.CompletedTask;
                },
                AddParameterComplete,
                _ => { });
        }

        private AddConvenienceFunctionOperation CreateAddConvenienceFunctionOperation()
        {
            return new AddConvenienceFunctionOperation(
                o =>
                {
                    ActiveWorkspace.Model.EnsureNewConvenienceFunctionNameValid(null, o.Name);
                    return Task.CompletedTask;
                },
                AddConvenienceFunctionComplete,
                _ => { });
        }

        private AddLikelihoodOperation CreateAddLikelihoodOperation()
        {
            return new AddLikelihoodOperation(
                o =>
                {
                    // As for parameters, the new likelihood name is checked against the model,
                    // with no existing item.
                    ActiveWorkspace.Model.EnsureNewLikelihoodNameValid(null, o.Name);
                    return Task.CompletedTask;
                },
                AddLikelihoodComplete,
                _ => { })
            {
                // The suggested name is generated when the factory runs.
                Name = ActiveWorkspace.Model.GenerateNewLikelihoodName(),
            };
        }

        private LikelihoodsOperation CreateLikelihoodsOperation()
        {
            return new LikelihoodsOperation(
                ActiveWorkspace.Model,
                _ => Task.CompletedTask,
                o =>
                {
                    if (o.ShouldOpen)
                    {
                        // A null selection reaches OpenDocument as null, which resolves to no
                        // fragment, so nothing opens.
                        OpenDocument(o.SelectedLikelihood?.Likelihood!);
                    }
                },
                _ => { });
        }

        private WindowsOperation CreateWindowsOperation()
        {
            return new WindowsOperation(
                this,
                _ => Task.CompletedTask,
                o =>
                {
                    if (o.ShouldActivate)
                    {
                        // A null selection sets ActiveItem to null, so the workspace tool becomes
                        // active.
                        ActiveDocument = o.SelectedWindow!;
                    }
                },
                _ => { });
        }

        private Func<UserVersionInformation> CreateAboutOperation(VersionInformationService versionInformation)
        {
            return () => new UserVersionInformation(
                versionInformation,
                _ => Task.CompletedTask,
                _ => { },
                _ => { });
        }

        private void UpdateOptions(OptionsOperation operation)
        {
            // The setting is written only when the value has changed; the layout reset then runs
            // on its own flag.
            if (settings.MaxRecentFiles != operation.MaxRecentFiles)
            {
                settings.MaxRecentFiles = operation.MaxRecentFiles;
            }

            ResetWindowLayout(operation);
        }

        private void ResetWindowLayout(OptionsOperation operation)
        {
            if (operation.ShouldResetLayout)
            {
                // The view gets the default layout, and it is also stored as the last layout, so
                // it survives a restart.
                UpdateDockLayout(settings.DefaultDockLayout);
                settings.LastDockLayout = settings.DefaultDockLayout;
            }
        }

        private void AddParameterComplete(AddParameterOperation operation)
        {
            // The new parameter is added and opened directly rather than through OpenDocument, so
            // no history entry is recorded.
            ModelParameter newParameter = new (Messenger, operation.Name);
            ActiveWorkspace.Model.Parameters.Add(newParameter);

            UserDocument document = new (this, newParameter);
            Documents.Add(document);

            ActiveDocument = document;
        }

        private void AddConvenienceFunctionComplete(AddConvenienceFunctionOperation operation)
        {
            // Added and opened directly, like a new parameter, with no history entry.
            ModelConvenienceFunction newFunction = new (ActiveWorkspace.Model, operation.Name);
            ActiveWorkspace.Model.ConvenienceFunctions.Add(newFunction);

            UserDocument document = new (this, newFunction);
            Documents.Add(document);

            ActiveDocument = document;
        }

        private void AddLikelihoodComplete(AddLikelihoodOperation operation)
        {
            WorkspaceModel model = ActiveWorkspace.Model;

            ModelLikelihood newLikelihood = new (model, operation.Name);

            // The type and parameter settings are applied between BeginInit and EndInit, before
            // the likelihood is added to the model.
            newLikelihood.BeginInit();

            newLikelihood.HasAbundance = operation.HasAbundance;
            if (newLikelihood.HasAbundance)
            {
                // The first parameter of Abundance type is preferred; otherwise the first
                // parameter that the likelihood's predicate accepts is used, or null if there is
                // none.
                newLikelihood.AbundanceParameter = model.Parameters.FirstOrDefault(p => p.ParameterType == ParameterType.Abundance)
                                                    ?? model.Parameters.FirstOrDefault(p => newLikelihood.AbundanceParameterPredicate(p));
            }

            newLikelihood.EndInit();

            ActiveWorkspace.Model.Likelihoods.Add(newLikelihood);

            UserDocument document = new (this, newLikelihood);
            Documents.Add(document);

            ActiveDocument = document;
        }

        /// <summary>
        /// Targets are unwrapped until a fragment is found: a source becomes a fragment for the
        /// whole source, a provider is followed to its source, and anything else gives null.
        /// </summary>
        private DocumentFragment? GetFragmentForTarget(object target)
        {
            if (target is DocumentFragment fragment)
            {
                return fragment;
            }

            if (target is IDocumentSource source)
            {
                return new DocumentFragment(source);
            }

            if (target is IDocumentSourceProvider provider)
            {
                return GetFragmentForTarget(provider.DocumentSource);
            }

            return null;
        }

        private string RequestDockLayout()
        {
            // The view's handler fills in the serialized state; with no subscriber the arguments
            // come back as they were created.
            DockStateRequestedEventArgs args = new ();
            DockStateRequested?.Invoke(this, args);
            return args.SerializedDockState;
        }

        private void UpdateDockLayout(string dockLayout)
        {
            // Applies a serialized layout in the view, if a handler is attached.
            DockStateUpdated?.Invoke(this, new DockStateUpdatedEventArgs(dockLayout));
        }

        private void DocumentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems is not null)
            {
                foreach (UserDocument item in e.NewItems)
                {
                    // The handler stays attached only while the document is open, so closed
                    // sources no longer update the warning.
                    item.Source.PropertyChanged += UpdateWarnOnCloseAllTabs;
                }
            }

            if (e.OldItems is not null)
            {
                foreach (UserDocument item in e.OldItems)
                {
                    item.Source.PropertyChanged -= UpdateWarnOnCloseAllTabs;
                }
            }
        }

        private void UpdateWarnOnCloseAllTabs(object? sender, EventArgs e)
        {
            // The warning is on when any open source cannot close; it is recomputed only when an
            // open source raises PropertyChanged.
            WarnOnCloseAllTabs = Documents.Any(d => !d.Source.CanClose);
        }

        partial void OnActiveWorkspaceChanging(Workspace oldValue, Workspace newValue)
        {
            // Runs before the new workspace replaces the old one, so documents are closed while
            // their old workspace is still active; the loop works over a copy.
            foreach (UserDocument document in Documents.ToList())
            {
                document.Close();
            }
        }

        partial void OnActiveItemChanged(ILayoutItem value)
        {
            if (value is null)
            {
                // Something always stays active: clearing the active item selects the workspace
                // tool instead.
                ActiveItem = workspaceTool;
            }
        }

        partial void OnWindowStateChanged(string value)
        {
            // Each placement change is written to the settings at once, and so are the four
            // handlers that follow.
            settings.LastWindowState = value;
        }

        partial void OnWindowLeftChanged(double value)
        {
            settings.LastWindowLeft = value;
        }

        partial void OnWindowTopChanged(double value)
        {
            settings.LastWindowTop = value;
        }

        partial void OnWindowWidthChanged(double value)
        {
            settings.LastWindowWidth = value;
        }

        partial void OnWindowHeightChanged(double value)
        {
            settings.LastWindowHeight = value;
        }
    }
}
