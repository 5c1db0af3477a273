/*
 * Mirrors the active workspace's parameters, convenience functions, likelihoods and estimates as
 * four observable lists of wrapper items, each kept in ordinal name order. The constructor and the
 * workspace and model change messages rebuild lists wholesale through InitializeCollection, while
 * created and deleted messages patch them with InsertSorted and RemoveSorted, which binary-search
 * the current names and so depend on that order holding. Renames, whether accepted through
 * AcceptRename or raised as Name changes on an item, move the item with ResortCollection. A static
 * weak table shares one PropertyChanged handler per list, so items are hooked and unhooked through
 * it. The search term is pushed into every item and also drives the visibility flags and the
 * filter predicate.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Data;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WELROREL.User.Desktop.Adapters {
    /// <summary>
    /// Represents the workspace tool.
    /// </summary>
    // A tool is a panel that appears in IDE to the left or right of the MDI area or at the bottom edge of it.
    public partial class UserWorkspaceTool : UserToolBase, IRecipient<PropertyChangedMessage<Workspace>>,
        IRecipient<PropertyChangedMessage<WorkspaceModel>>, IRecipient<ParameterCreatedMessage>,
        IRecipient<ParameterDeletedMessage>, IRecipient<ConvenienceFunctionCreatedMessage>,
        IRecipient<ConvenienceFunctionDeletedMessage>, IRecipient<LikelihoodCreatedMessage>,
        IRecipient<LikelihoodDeletedMessage>, IRecipient<EstimateCreatedMessage>, IRecipient<EstimateDeletedMessage>
    {
        /// <summary>
        /// Kept so that estimate wrappers built after construction are bound to the application's
        /// active workspace at the moment they are created.
        /// </summary>
        private readonly UserApplication application;
        /// <summary>
        /// The setter is private and the whole list is replaced on a model change, so views must
        /// follow the property change notification, not only collection change events on the old
        /// list.
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<WorkspaceParameter> Parameters { get; private set; }
        /// <summary>
        /// The four expanded flags start true and are the only state ToData saves and RestoreFrom
        /// brings back.
        /// </summary>
        [ObservableProperty]
        private bool parametersExpanded = true;
        [ObservableProperty]
        public partial ObservableCollection<WorkspaceConvenienceFunction> ConvenienceFunctions { get; private set; }
        [ObservableProperty]
        private bool convenienceFunctionsExpanded = true;
        [ObservableProperty]
        public partial ObservableCollection<WorkspaceLikelihood> Likelihoods { get; private set; }
        [ObservableProperty]
        private bool likelihoodsExpanded = true;
        [ObservableProperty]
        public partial ObservableCollection<WorkspaceEstimate> Estimates { get; private set; }
        [ObservableProperty]
        private bool estimatesExpanded = true;
        /// <summary>
        /// Replaced by the workspace change message; the model lists always read Workspace.Model,
        /// so it must be set before they are rebuilt.
        /// </summary>
        [ObservableProperty]
        public partial Workspace Workspace { get; private set; }
        /// <summary>
        /// Besides its own notification, a change raises notifications for the two visibility flags
        /// and the predicate, then runs OnSearchTermChanged.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingSearch)), NotifyPropertyChangedFor(nameof(IsShowingWorkspace)),
         NotifyPropertyChangedFor(nameof(SearchPredicate))]
        private string searchTerm = string.Empty;

        /// <summary>
        /// Constructs an instance of the <see cref="UserWorkspaceTool"/> type.
        /// </summary>
        /// <param name="application">Provides access to the active workspace and document.</param>
        public UserWorkspaceTool(UserApplication application) : base(application, isVisible: true)
        {
            this.application = application;
            // Assigned before the lists because every InitializeCollection call below reads
            // Workspace or Workspace.Model.
            Workspace = application.ActiveWorkspace;
            Parameters = InitializeCollection<ModelParameter, WorkspaceParameter>(Workspace.Model.Parameters, p => p.Name,
                p => new WorkspaceParameter(p, application.ActiveWorkspace.Model));
            ConvenienceFunctions = InitializeCollection<ModelConvenienceFunction, WorkspaceConvenienceFunction>(Workspace.Model.ConvenienceFunctions,
                f => f.Name, f => new WorkspaceConvenienceFunction(f, application.ActiveWorkspace.Model));
            Likelihoods = InitializeCollection<ModelLikelihood, WorkspaceLikelihood>(Workspace.Model.Likelihoods, l => l.Name,
                l => new WorkspaceLikelihood(l, application.ActiveWorkspace.Model));
            Estimates = InitializeCollection<ModelEstimate, WorkspaceEstimate>(Workspace.Estimates, e => e.Name,
                e => new WorkspaceEstimate(e, application.ActiveWorkspace));
        }

        /// <summary>
        /// A term of only whitespace, such as "  ", counts as empty, so the workspace tree shows
        /// and the search view hides; the next property is its exact complement.
        /// </summary>
        public bool IsShowingWorkspace => string.IsNullOrWhiteSpace(SearchTerm);
        public bool IsShowingSearch => !string.IsNullOrWhiteSpace(SearchTerm);
        /// <summary>
        /// The returned predicate reads SearchTerm when it runs, not when it was created; with a
        /// blank term, or an item that is not ISearchable, it returns false.
        /// </summary>
        public Predicate<object> SearchPredicate => item => !string.IsNullOrWhiteSpace(SearchTerm) && (item as ISearchable)?.Match(SearchTerm) == true;

        [RelayCommand]
        public void SyncWithActiveDocument() {
            // Null when there is no active document; each list is then searched for an item whose
            // DocumentSource compares equal to null.
            IDocumentSource? activeSource = Application.ActiveDocument?.Source;
            // The four lists are searched independently, so a match in each is selected, and
            // within a list only the first match is.
            WorkspaceParameter? parameter = Parameters.FirstOrDefault(p => p.DocumentSource == activeSource);

            if (parameter != null) {
                parameter.IsSelected = true;
            }

            WorkspaceConvenienceFunction? function = ConvenienceFunctions.FirstOrDefault(f => f.DocumentSource == activeSource);

            if (function != null) {
                function.IsSelected = true;
            }

            WorkspaceLikelihood? likelihood = Likelihoods.FirstOrDefault(l => l.DocumentSource == activeSource);

            if (likelihood != null) {
                likelihood.IsSelected = true;
            }

            WorkspaceEstimate? estimate = Estimates.FirstOrDefault(e => e.DocumentSource == activeSource);

            if (estimate != null) {
                estimate.IsSelected = true;
            }
        }

        [RelayCommand]
        public void CollapseAll() => ParametersExpanded = ConvenienceFunctionsExpanded = LikelihoodsExpanded = EstimatesExpanded = false;

        [RelayCommand]
        public void ClearSearch() => SearchTerm = string.Empty;

        /// <summary>
        /// CanRename gates all three rename commands: the target must implement ICanRename.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRename))]
        public void BeginRename(object? target) {
            if (target is ICanRename renamable) {
                renamable.BeginRename();
            }
        }

        [RelayCommand(CanExecute = nameof(CanRename))]
        public void AcceptRename(object target) {
            // The cast relies on CanRename having admitted the target; if the command is executed
            // with any other object it throws InvalidCastException.
            ICanRename renamable = (ICanRename)target;

            // An unchanged name just cancels the edit, so no validation, rename, resort or
            // selection happens.
            if (renamable.Name == renamable.NewName) {
                renamable.CancelRename();
                return;
            }

            try {
                // Each branch validates before renaming, so a ValidationException leaves the name
                // untouched; the item is then moved to its sorted place and reselected so the
                // selection follows it.
                if (target is WorkspaceParameter parameter) {
                    Workspace.Model.EnsureNewParameterNameValid(parameter.Name, parameter.NewName);
                    parameter.Rename();
                    ResortCollection(Parameters, parameter);
                    parameter.IsSelected = true;
                }
                else if (target is WorkspaceConvenienceFunction function) {
                    Workspace.Model.EnsureNewConvenienceFunctionNameValid(function.Name, function.NewName);
                    function.Rename();
                    ResortCollection(ConvenienceFunctions, function);
                    function.IsSelected = true;
                }
                else if (target is WorkspaceLikelihood likelihood) {
                    Workspace.Model.EnsureNewLikelihoodNameValid(likelihood.Name, likelihood.NewName);
                    likelihood.Rename();
                    ResortCollection(Likelihoods, likelihood);
                    likelihood.IsSelected = true;
                }
                else if (target is WorkspaceEstimate estimate) {
                    Workspace.EnsureNewEstimateNameValid(estimate.Name, estimate.NewName);
                    estimate.Rename();
                    ResortCollection(Estimates, estimate);
                    estimate.IsSelected = true;
                }
            } 
            catch (ValidationException) {
                // Only a ValidationException resets the pending name to the current one; it is
                // then rethrown so the caller sees the failure, while any other exception passes
                // without the reset.
                renamable.NewName = renamable.Name;
                throw;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRename))]
        public void RejectRename(object? target) {
            // Null or non-renamable targets are ignored without error.
            ICanRename? renamable = target as ICanRename;
            renamable?.CancelRename();
        }

        /// <summary>
        /// Search term and selection are not part of the saved state.
        /// </summary>
        public DataWorkspaceToolState ToData() => new DataWorkspaceToolState(ParametersExpanded, ConvenienceFunctionsExpanded, LikelihoodsExpanded, EstimatesExpanded);

        public void RestoreFrom(DataWorkspaceToolState state) {
            ParametersExpanded = state.ParametersExpanded;
            ConvenienceFunctionsExpanded = state.ConvenienceFunctionsExpanded;
            LikelihoodsExpanded = state.LikelihoodsExpanded;
            EstimatesExpanded = state.EstimatesExpanded;
        }

        /// <summary>
        /// The old model is read before Workspace is replaced, because the forwarded message
        /// carries it as the old value.
        /// </summary>
        public void Receive(PropertyChangedMessage<Workspace> message) {
            WorkspaceModel oldModel = Workspace.Model;
            Workspace = message.NewValue;
            // Estimates belong to the workspace rather than its model, so they are rebuilt here
            // and not in the model handler.
            Estimates = InitializeCollection<ModelEstimate, WorkspaceEstimate>(Workspace.Estimates, e => e.Name,
                e => new WorkspaceEstimate(e, application.ActiveWorkspace));
            // Forwarded so that the three model lists are rebuilt through the same path as a plain
            // model change.
            Receive(new PropertyChangedMessage<WorkspaceModel>(Workspace, nameof(Workspace.Model), oldModel, Workspace.Model));
        }

        /// <summary>
        /// The message payload is not read; the lists are rebuilt from the current Workspace.Model
        /// and the old lists are dropped.
        /// </summary>
        public void Receive(PropertyChangedMessage<WorkspaceModel> message) {
            Parameters = InitializeCollection<ModelParameter, WorkspaceParameter>(Workspace.Model.Parameters, p => p.Name,
                p => new WorkspaceParameter(p, Workspace.Model));
            ConvenienceFunctions = InitializeCollection<ModelConvenienceFunction, WorkspaceConvenienceFunction>(Workspace.Model.ConvenienceFunctions,
                f => f.Name, f => new WorkspaceConvenienceFunction(f, Workspace.Model));
            Likelihoods = InitializeCollection<ModelLikelihood, WorkspaceLikelihood>(Workspace.Model.Likelihoods, l => l.Name,
                l => new WorkspaceLikelihood(l, Workspace.Model));
        }

        /// <summary>
        /// Each created or deleted message patches one list in place, keeping its order and its
        /// shared rename handler.
        /// </summary>
        public void Receive(ParameterCreatedMessage message) {
            InsertSorted<ModelParameter, WorkspaceParameter>(message.CreatedParameter, Parameters, p => p.Name, p => new WorkspaceParameter(p, Workspace.Model));
        }

        public void Receive(ParameterDeletedMessage message) {
            RemoveSorted<ModelParameter, WorkspaceParameter>(message.DeletedParameter, Parameters, p => p.Name);
        }

        public void Receive(ConvenienceFunctionCreatedMessage message) {
            InsertSorted<ModelConvenienceFunction, WorkspaceConvenienceFunction>(message.CreatedConvenienceFunction, ConvenienceFunctions, f => f.Name,
               f => new WorkspaceConvenienceFunction(f, Workspace.Model));
        }

        public void Receive(ConvenienceFunctionDeletedMessage message) {
            RemoveSorted<ModelConvenienceFunction, WorkspaceConvenienceFunction>(message.DeletedConvenienceFunction, ConvenienceFunctions, f => f.Name);
        }

        public void Receive(LikelihoodCreatedMessage message) {
            InsertSorted<ModelLikelihood, WorkspaceLikelihood>(message.CreatedLikelihood, Likelihoods, l => l.Name, l => new WorkspaceLikelihood(l, Workspace.Model));
        }

        public void Receive(LikelihoodDeletedMessage message) {
            RemoveSorted<ModelLikelihood, WorkspaceLikelihood>(message.DeletedLikelihood, Likelihoods, l => l.Name);
        }

        public void Receive(EstimateCreatedMessage message) {
            // Like the constructor, the new estimate wrapper is bound to
            // application.ActiveWorkspace.
            InsertSorted<ModelEstimate, WorkspaceEstimate>(message.CreatedEstimate, Estimates, e => e.Name, e => new WorkspaceEstimate(e, application.ActiveWorkspace));
        }

        public void Receive(EstimateDeletedMessage message) {
            RemoveSorted<ModelEstimate, WorkspaceEstimate>(message.DeletedEstimate, Estimates, e => e.Name);
        }

        /// <summary>
        /// Inserts the map representation of the given item into the given collection, such that the collection remains sorted
        /// in lexicographic order on names.
        /// </summary>
        private static void InsertSorted<TItem, TWorkspaceItem>(TItem item, ObservableCollection<TWorkspaceItem> workspaceCollection,
            Func<TItem, string> getItemName, Func<TItem, TWorkspaceItem> newWorkspaceItem) where TWorkspaceItem: ICanRename, INotifyPropertyChanged {
            // Names are copied to a list to binary-search them with the same ordinal comparer the
            // lists are sorted by.
            List<string> workspaceNames = workspaceCollection.Select(w => w.Name).ToList();
            // A missing name gives the complement of its insertion point: for names ["a","c"], "b"
            // yields ~1, whose complement is 1. A name already present gives a non-negative result
            // whose complement is negative, and Insert throws ArgumentOutOfRangeException.
            workspaceCollection.Insert(~workspaceNames.BinarySearch(getItemName(item), StringComparer.Ordinal), ResortOnRename(workspaceCollection, newWorkspaceItem(item)));
        }

        private static void RemoveSorted<TItem, TWorkspaceItem>(TItem item, ObservableCollection<TWorkspaceItem> workspaceCollection,
            Func<TItem, string> getItemName) where TWorkspaceItem: ICanRename, INotifyPropertyChanged {
            List<string> workspaceNames = workspaceCollection.Select(w => w.Name).ToList();
            // The item is found by its name; if the name is absent the result is negative and the
            // indexer below throws ArgumentOutOfRangeException before anything is removed.
            var index = workspaceNames.BinarySearch(getItemName(item), StringComparer.Ordinal);
            var removedWorkspaceItem = workspaceCollection[index];
            workspaceCollection.RemoveAt(index);

            // We need to remove the property handler we have bound such that our map object does not leak
            if (CollectionPropertyChangedHandlers.TryGetValue(workspaceCollection, out PropertyChangedEventHandler? handler)) {
                // The handler found is the one ResortOnRename attached to every item in this list.
                removedWorkspaceItem.PropertyChanged -= handler;
            }
        }

        /// <summary>
        /// Generates the map tree representation of a given collection of domain objects, such that the resulting collection is sorted in a lexicographic order on names.
        /// </summary>
        private static ObservableCollection<TWorkspaceItem> InitializeCollection<TItem, TWorkspaceItem>(ObservableCollection<TItem> itemCollection,
            Func<TItem, string> getItemName, Func<TItem, TWorkspaceItem> newWorkspaceItem) where TWorkspaceItem: ICanRename, INotifyPropertyChanged {
            var workspaceCollection = new ObservableCollection<TWorkspaceItem>();

            // Each list starts sorted in ordinal order, as InsertSorted, RemoveSorted and
            // ResortCollection expect, from the first message. Each item is wired for resorting on rename as it is added.
            foreach (TItem item in itemCollection.OrderBy(getItemName, StringComparer.Ordinal)) {
                // ResortOnRename hooks the item and returns it, so it can be added in one step.
                workspaceCollection.Add(ResortOnRename(workspaceCollection, newWorkspaceItem(item)));
            }

            return workspaceCollection;
        }

        /// <summary>
        /// Automatically resorts the collection when the item is renamed via GUI.
        /// </summary>
        private static T ResortOnRename<T>(ObservableCollection<T> collection, T workspaceItem) where T: ICanRename, INotifyPropertyChanged {
            // Only one handler is created per collection and kept in the static table. Every item
            // in that collection shares it, and RemoveSorted can unhook it by lookup.
            if (!CollectionPropertyChangedHandlers.TryGetValue(collection, out PropertyChangedEventHandler? handler)) {
                // The handler captures the list, not the item: nameof is resolved at compile time,
                // and the item that changed is taken from sender.
                handler = (sender, e) => {
                    // Only Name changes trigger a resort; every other property change is ignored.
                    if (e.PropertyName == nameof(workspaceItem.Name)) {
                        ResortCollection(collection, (T)sender!);
                    }
                };
                CollectionPropertyChangedHandlers.Add(collection, handler);
            }

            workspaceItem.PropertyChanged += handler;

            return workspaceItem;
        }

        /// <summary>
        /// Moves the given item to the position determined by its new name. Should be applied whenever a workspace item's name changes to maintain lexicographic order.
        /// </summary>
        private static void ResortCollection<T>(ObservableCollection<T> collection, T renamedItem) where T: ICanRename {
            // The item's own slot is skipped, and the loop looks for the first other item whose
            // name is not below the new name.
            int oldIndex = collection.IndexOf(renamedItem);
            for (int i = 0; i < collection.Count; i++) {
                if (i == oldIndex) {
                    continue;
                }

                // Ordinal comparison matches the BinarySearch and OrderBy comparers; on an equal
                // name the renamed item is placed before the existing one.
                if (collection[i].Name.AsSpan().CompareTo(renamedItem.Name, StringComparison.Ordinal) >= 0) {
                    if (oldIndex < i) {
                        // Move removes before it inserts, so when the item sits earlier every
                        // later index shifts down by one. Example: ["a","b","c","d"] with "a"
                        // renamed to "c2" stops at i = 3 ("d"), becomes 2, and Move(0, 2) gives
                        // ["b","c","c2","d"].
                        i--;
                    }

                    // When the item already sits in its slot no move is made.
                    if (oldIndex != i) {
                        collection.Move(oldIndex, i);
                    }

                    return;
                }
            }

            // No other name is greater or equal, so the item goes last: ["b","c","d"] with "b"
            // renamed to "e" ends as ["c","d","e"].
            collection.Move(oldIndex, collection.Count - 1);
        }

        /// <summary>
        /// NotNullWhen(true) tells the compiler the target is non-null when this returns true.
        /// </summary>
        private static bool CanRename([NotNullWhen(true)] object? target) => target is ICanRename;

        partial void OnSearchTermChanged(string value) {
            // The trimmed term is pushed into every wrapper, so "  mu " reaches them as "mu",
            // while the visibility flags and SearchPredicate use the untrimmed value.
            string term = value.Trim();

            foreach (WorkspaceParameter parameter in Parameters) {
                parameter.NameMatchTerm = term;
            }

            foreach (WorkspaceConvenienceFunction function in ConvenienceFunctions) {
                function.NameMatchTerm = term;
            }

            foreach (WorkspaceLikelihood likelihood in Likelihoods) {
                likelihood.NameMatchTerm = term;
            }

            foreach (WorkspaceEstimate estimate in Estimates) {
                estimate.NameMatchTerm = term;
            }
        }

        /// <summary>
        /// Needed to resort workspace items on rename. The table holds a collection no longer than
        /// the tree does, so the lists a workspace or model change replaces are let go.
        /// </summary>
        private static readonly ConditionalWeakTable<object, PropertyChangedEventHandler> CollectionPropertyChangedHandlers = new ConditionalWeakTable<object, PropertyChangedEventHandler>();
    }
}
