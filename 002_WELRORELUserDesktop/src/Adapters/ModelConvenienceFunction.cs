/*
 * Keeps one convenience function of the workspace: an immutable DataConvenienceFunction record,
 * which every property setter replaces with a `with` copy before it calls OnStateChanged, plus the
 * parsed form of its definition text. Each definition change outside BeginInit/EndInit reparses
 * the text against the workspace model, rebuilds the Definition issues and reconciles three
 * reference lists (parameters, other convenience functions, likelihood categories). Adding a
 * dependency registers a reverse entry on the other object and listens for its Name changes so the
 * definition can be regenerated. Adding a dependent passes this function's direct dependencies on
 * to it one level deeper. Messenger notices about created or deleted parameters and functions
 * trigger the same reparse, and an object built from stored data neither parses nor receives
 * messages until EndInit.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;

namespace WELROREL.User.Desktop.Adapters;

public partial class ModelConvenienceFunction : ObservableIssueProvider,
    IDocumentSource,
    ISearchable,
    ISupportInitialize,
    IRecipient<ParameterCreatedMessage>,
    IRecipient<ParameterDeletedMessage>,
    IRecipient<ConvenienceFunctionCreatedMessage>,
    IRecipient<ConvenienceFunctionDeletedMessage>
{
    /// <summary>
    /// Workspace that the definition text is parsed against.
    /// </summary>
    private readonly WorkspaceModel model;
    /// <summary>
    /// Mutual-reference issues raised against this function, keyed by the other function, so they
    /// can be withdrawn when that link goes away and re-added after each reparse clears the
    /// Definition issues.
    /// </summary>
    private readonly Dictionary<ModelConvenienceFunction, WorkspaceValidationIssue> circularReferenceIssues = [];

    /// <summary>
    /// Current state; edits replace the whole record with a `with` copy instead of changing it, and
    /// CurrentState and ToData hand out this instance.
    /// </summary>
    private DataConvenienceFunction data;
    /// <summary>
    /// While true, OnDefinitionChanged does nothing, so no parsing, issue or reference work happens
    /// until EndInit clears it.
    /// </summary>
    private bool initializing;

    /// <summary>
    /// Parsed form of Definition, null until the first parse or when parsing yields nothing; the
    /// recipients attribute makes the generated setter broadcast a property-changed message over
    /// the messenger.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedRecipients]
    private UserExpression definitionExpression;

    /// <summary>
    /// Each list mixes entries this function depends on (IsDependency true) with entries that
    /// depend on it, using Level 0 for direct links and higher levels for links passed on through
    /// another function.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ModelReference<ModelParameter>> parameterReferences = [];

    [ObservableProperty]
    private ObservableCollection<ModelReference<ModelConvenienceFunction>> convenienceFunctionReferences = [];

    [ObservableProperty]
    private ObservableCollection<ModelReference<LikelihoodCategory>> likelihoodCategoryReferences = [];

    /// <summary>
    /// Builds an empty function: because the text is empty, the empty-definition issue is raised
    /// here directly instead of by a parse, and all reference lists stay empty.
    /// </summary>
    public ModelConvenienceFunction(WorkspaceModel model, string name) : base(model.Messenger,
        GetDefaultWithName(name))
    {
        this.model = model;
        data = GetDefaultWithName(name);
        DefinitionExpression = null!;

        AddIssue(nameof(Definition), WorkspaceValidationIssue.EmptyDefinitionInConvenienceFunction(this));

        IsActive = true; // Manually activate, as initialization is skipped
    }

    /// <summary>
    /// Loads a stored function with initializing set and IsActive left unset, so its definition is
    /// neither parsed nor its messages received until EndInit; the base receives the same record as
    /// its initial state.
    /// </summary>
    public ModelConvenienceFunction(WorkspaceModel model, DataConvenienceFunction function) : base(model.Messenger,
        function)
    {
        this.model = model;
        data = function;

        initializing = true;
    }

    public string Type => "ConvenienceFunction";
    /// <summary>
    /// Follows Name, so the identifier changes when the function is renamed.
    /// </summary>
    public string Identifier => Name;
    public bool CanClose => true;
    public DocumentFragment CurrentFragment => new(this);

    public string Name
    {
        get => data.Name;
        // SetProperty skips the callback for an equal value; otherwise data is replaced before
        // PropertyChanged is raised, so rename handlers in other functions already read the new
        // name.
        set => SetProperty(data.Name, value, v =>
        {
            data = data with { Name = v };
            OnStateChanged();
        });
    }

    public string Definition
    {
        get => data.Definition;
        // The record is updated first, then the text is reparsed and references reconciled, and
        // only then is the state change signalled, with the new record in place.
        set => SetProperty(data.Definition, value, v =>
        {
            data = data with { Definition = v };
            OnDefinitionChanged(v);
            OnStateChanged();
        });
    }

    public bool CalculateConfidence01
    {
        get => data.Confidence.CalculateConfidence01;
        set => SetProperty(data.Confidence.CalculateConfidence01, value, v =>
        {
            // The nested `with` copies the confidence record with one flag changed and leaves the
            // other two flags as they were.
            data = data with { Confidence = data.Confidence with { CalculateConfidence01 = v } };
            OnStateChanged();
        });
    }

    public bool CalculateConfidence05
    {
        get => data.Confidence.CalculateConfidence05;
        set => SetProperty(data.Confidence.CalculateConfidence05, value, v =>
        {
            data = data with { Confidence = data.Confidence with { CalculateConfidence05 = v } };
            OnStateChanged();
        });
    }

    public bool CalculateConfidence10
    {
        get => data.Confidence.CalculateConfidence10;
        set => SetProperty(data.Confidence.CalculateConfidence10, value, v =>
        {
            data = data with { Confidence = data.Confidence with { CalculateConfidence10 = v } };
            OnStateChanged();
        });
    }

    public string Documentation
    {
        get => data.Documentation;
        set => SetProperty(data.Documentation, value, v =>
        {
            data = data with { Documentation = v };
            OnStateChanged();
        });
    }

    /// <summary>
    /// Hands the base class the current record; each setter calls OnStateChanged only after
    /// replacing it.
    /// </summary>
    protected override object? CurrentState => data;

    public void OnClose()
    {
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test over name, definition and documentation; an empty
    /// search matches every function.
    /// </summary>
    public bool Match(string search)
    {
        return Name.Contains(search) || Definition.Contains(search) || Documentation.Contains(search);
    }

    /// <summary>
    /// Pairs with EndInit: deactivating stops message handling until the stored data is complete.
    /// </summary>
    public void BeginInit()
    {
        initializing = true;
        IsActive = false; // First activation should happen on EndInit
    }

    public void EndInit()
    {
        // Cleared before the parse below, because OnDefinitionChanged returns without work while
        // the flag is set.
        initializing = false;
        IsActive = true;

        OnDefinitionChanged(Definition); // Manually process definition, as initialization is skipped
    }

    /// <summary>
    /// Scans from the end for the last non-digit character and bumps the trailing number: "Risk"
    /// becomes "Risk2", "Risk7" becomes "Risk8" and "Risk09" becomes "Risk10" because int.Parse
    /// drops the leading zero. An empty or all-digit name is left unchanged, and trailing digits
    /// beyond the int range make int.Parse throw.
    /// </summary>
    public void RenameUnique()
    {
        for (var i = Name.Length; i > 0; i--)
            if (!char.IsDigit(Name[i - 1]))
            {
                if (i == Name.Length) Name += "2";
                else Name = Name[..i] + (int.Parse(Name[i..]) + 1);
                return;
            }
    }

    public void AddReference(ModelReference<ModelParameter> reference)
    { // Called when this is dependent on the other
        if (reference.IsDependency)
        {
            // Listening for the parameter's Name change lets the definition text be regenerated
            // after a rename; the reverse entry on the parameter is flagged as not a dependency
            // and keeps this reference's level.
            reference.Reference.PropertyChanged += ParameterPropertyChanged;
            reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }

        ParameterReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<ModelParameter> reference)
    { // Called when this is dependent on the other
        if (reference.IsDependency)
        {
            reference.Reference.PropertyChanged -= ParameterPropertyChanged;
            // A new reference is built for removal, so it finds the stored entry only through
            // ModelReference equality, which is why it must carry the same flag and level as the
            // one added.
            reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }

        ParameterReferences.Remove(reference);
    }

    public void AddReference(ModelReference<ModelConvenienceFunction> reference)
    {
        // Self-references are ignored here; a function naming itself is reported by
        // ConvenienceFunctionIssueVisitor instead.
        if (reference.Reference == this)
            return;

        if (reference.IsDependency)
        {
            // A dependency: listen for its rename and register this function on it as a dependent
            // at the same level, which runs the else branch on the other function.
            reference.Reference.PropertyChanged += ConvenienceFunctionPropertyChanged;
            reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }
        else
        {
            // A dependent: pass on this function's direct parameter dependencies one level deeper;
            // if B uses this function and this function uses parameter P, B receives P at Level 1
            // with the flag false.
            foreach (var parameterReference in ParameterReferences
                .Where(r => r.IsDependency && r.Level == 0)
                .ToList())
                reference.Reference.AddReference(new ModelReference<ModelParameter>(parameterReference.Reference,
                    false, parameterReference.Level + 1));

            foreach (var otherReference in ConvenienceFunctionReferences
                     .Where(r => r.IsDependency && r.Level == 0)
                     .ToList())
            {
                // A direct dependency that is also the arriving dependent means the two functions
                // use each other. Example: A uses B; when B starts using A, A sees B arrive as
                // dependent while B is among its Level 0 dependencies, so A records the issue
                // keyed by B instead of passing B back to B.
                if (otherReference.Reference == reference.Reference &&
                    !circularReferenceIssues.ContainsKey(reference.Reference))
                {
                    var issue = WorkspaceValidationIssue.CircularReferenceInConvenienceFunction(this, reference.Reference);
                    circularReferenceIssues.Add(otherReference.Reference, issue);
                    AddIssue(nameof(Definition), issue);
                }
                else
                {
                    // Every other direct dependency reaches the dependent one level deeper.
                    reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(otherReference.Reference,
                        false, otherReference.Level + 1));
                }
            }
        }

        ConvenienceFunctionReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<ModelConvenienceFunction> reference)
    {
        // Returns early for this function itself or for an entry not in the list, so an unknown
        // reference neither unsubscribes nor touches the other side.
        if (reference.Reference == this || !ConvenienceFunctionReferences.Contains(reference))
            return;

        // The dependency or the dependent is leaving, so any mutual-reference issue recorded for it
        // no longer applies.
        if (circularReferenceIssues.ContainsKey(reference.Reference))
        {
            RemoveIssue(nameof(Definition), circularReferenceIssues[reference.Reference]);
            circularReferenceIssues.Remove(reference.Reference);
        }

        if (reference.IsDependency)
        {
            // Undoes the dependency branch of AddReference: stops listening and drops the reverse
            // entry registered on the other function.
            reference.Reference.PropertyChanged -= ConvenienceFunctionPropertyChanged;
            reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }
        else
        {
            // Withdraws the entries AddReference passed to the departing dependent, rebuilt with
            // the same flag and level so they compare equal.
            foreach (var parameterReference in ParameterReferences
                .Where(r => r.IsDependency && r.Level == 0)
                .ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelParameter>(parameterReference.Reference,
                    false, parameterReference.Level + 1));

            foreach (var otherReference in ConvenienceFunctionReferences
                     .Where(r => r.IsDependency && r.Level == 0)
                     .ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(otherReference.Reference,
                    false, otherReference.Level + 1));
        }

        ConvenienceFunctionReferences.Remove(reference);
    }

    public void AddReference(ModelReference<LikelihoodCategory> reference)
    { // Called when this is dependent on the other
        if (reference.IsDependency)
        {
            // The rename handler only compares the property name with "Name", so the same handler
            // serves a category.
            reference.Reference.PropertyChanged += ConvenienceFunctionPropertyChanged;
            reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }
        else
        {
            // A dependent category receives this function's direct dependencies one level deeper,
            // as a dependent function does, but without the mutual-reference check.
            foreach (var parameterReference in ParameterReferences
                .Where(r => r.IsDependency && r.Level == 0)
                .ToList())
                reference.Reference.AddReference(new ModelReference<ModelParameter>(parameterReference.Reference,
                    false, parameterReference.Level + 1));

            foreach (var otherReference in ConvenienceFunctionReferences
                     .Where(r => r.IsDependency && r.Level == 0)
                     .ToList())
                reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(otherReference.Reference,
                    false, otherReference.Level + 1));
        }

        LikelihoodCategoryReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<LikelihoodCategory> reference)
    { // Called when this is dependent on the other
        if (reference.IsDependency)
        {
            // Mirrors AddReference for categories, using the same flags and levels so the removals
            // match.
            reference.Reference.PropertyChanged -= ConvenienceFunctionPropertyChanged;
            reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(this, false,
                reference.Level));
        }
        else
        {
            foreach (var parameterReference in ParameterReferences
                .Where(r => r.IsDependency && r.Level == 0)
                .ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelParameter>(parameterReference.Reference,
                    false, parameterReference.Level + 1));

            foreach (var otherReference in ConvenienceFunctionReferences
                     .Where(r => r.IsDependency && r.Level == 0)
                     .ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(otherReference.Reference,
                    false, otherReference.Level + 1));
        }

        LikelihoodCategoryReferences.Remove(reference);
    }

    /// <summary>
    /// Parse receives the model, so a created or deleted item can change what the same text refers
    /// to; each such message therefore reparses the current text.
    /// </summary>
    public void Receive(ParameterCreatedMessage message)
    {
        OnDefinitionChanged(Definition);
    }

    public void Receive(ParameterDeletedMessage message)
    {
        OnDefinitionChanged(Definition);
    }

    public void Receive(ConvenienceFunctionCreatedMessage message)
    {
        OnDefinitionChanged(Definition);
    }

    public void Receive(ConvenienceFunctionDeletedMessage message)
    {
        OnDefinitionChanged(Definition);
    }

    public DataConvenienceFunction ToData()
    {
        // Later edits assign a new record to data and leave the returned one as it was.
        return data;
    }

    private static DataConvenienceFunction GetDefaultWithName(string name)
    {
        // Empty definition and documentation with the default confidence intervals.
        return new DataConvenienceFunction(name, string.Empty, DataConfidenceIntervals.DefaultValue, string.Empty);
    }

    private void UpdateParameterReferences()
    {
        // Hands UpdateSubset the direct dependencies (flag set, Level 0) as the subset to compare,
        // the parameters found in the parsed tree (none when it is null), and RemoveReference and
        // AddReference as callbacks.
        ParameterReferences.UpdateSubset(
            r => r is { IsDependency: true, Level: 0 },
            DefinitionExpression?.DescendantsOfType<ParameterExpression<ModelParameter>>()
                .Select(p => new ModelReference<ModelParameter>(p.Parameter)) ?? Enumerable.Empty<ModelReference<ModelParameter>>(),
            RemoveReference, AddReference);
    }

    private void UpdateConvenienceFunctionReferences()
    {
        // Diffs by hand: a function found in the tree is struck from removable, so what remains is
        // no longer used and what could not be struck is new. Example: direct dependencies B and C
        // with text using B and D leave C to remove and D to add.
        var removable = ConvenienceFunctionReferences
            .Where(r => r is { IsDependency: true, Level: 0 }).ToList();
        var addable = new List<ModelReference<ModelConvenienceFunction>>();

        if (DefinitionExpression != null)
            foreach (var convenienceFunctionExpression in DefinitionExpression
                .DescendantsOfType<ConvenienceFunctionExpression<ModelConvenienceFunction>>())
                if (!removable.Remove(new ModelReference<ModelConvenienceFunction>(convenienceFunctionExpression.ConvenienceFunction)))
                    addable.Add(new ModelReference<ModelConvenienceFunction>(convenienceFunctionExpression.ConvenienceFunction));


        // Each removal goes through RemoveReference, so reverse entries, passed-on entries and any
        // mutual-reference issue are withdrawn too.
        foreach (var reference
                 in removable) RemoveReference(reference);

        foreach (var reference
                 in addable) AddReference(reference);
    }

    private void ParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Subscribed only for parameter dependencies; a rename of the parameter rewrites this
        // definition.
        if (e.PropertyName == nameof(ModelParameter.Name)) UpdateDefinition();
    }

    private void ConvenienceFunctionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ModelConvenienceFunction.Name)) UpdateDefinition();
    }

    private void UpdateDefinition()
    {
        // Assigning through the Definition setter reparses the regenerated text, refreshes issues
        // and references and signals a state change; nothing happens if the text is unchanged.
        Definition = DefinitionExpression.ToString();
    }

    private void OnDefinitionChanged(string value)
    {
        if (!initializing)
        {
            // Clears stale issues before they are produced again from the new text. A mutual
            // reference is not found in the text, so its issue is raised again while recorded.
            ClearIssues(nameof(Definition));
            foreach (var issue in circularReferenceIssues.Values)
                AddIssue(nameof(Definition), issue);

            // The result replaces DefinitionExpression, whose generated setter broadcasts the
            // change.
            DefinitionExpression = UserExpression.Parse<ModelParameter, ModelConvenienceFunction>(model, value);
            // A null result and a tree whose root is a missing operand both count as an empty
            // definition, and the visitors are skipped for them.
            if (DefinitionExpression == null || DefinitionExpression.Expression is MissingOperandExpression)
            {
                AddIssue(nameof(Definition), WorkspaceValidationIssue.EmptyDefinitionInConvenienceFunction(this));
            }
            else
            {
                DefinitionExpression.Visit(new IssueGeneratingVisitor(this, Name, nameof(Definition), DefinitionExpression,
                    i => AddIssue(nameof(Definition), i)));
                DefinitionExpression.Visit(new ConvenienceFunctionIssueVisitor(this,
                    DefinitionExpression, i => AddIssue(nameof(Definition), i)));
            }

            // Runs after the issues are rebuilt: removing a reference also withdraws its
            // mutual-reference issue, which the loop above has just put back.
            UpdateParameterReferences();
            UpdateConvenienceFunctionReferences();
        }
    }

    /// <summary>
    /// Reports each place in the definition that names this same function object, with its text
    /// span, as a self-reference issue; object identity decides, not the name.
    /// </summary>
    private class ConvenienceFunctionIssueVisitor(
        ModelConvenienceFunction function,
        UserExpression definitionExpression,
        Action<WorkspaceValidationIssue> addIssue)
        : ExpressionVisitor
    {
        public override void Visit<T>(ConvenienceFunctionExpression<T> expression)
        {
            if (ReferenceEquals(function, expression.ConvenienceFunction))
            {
                definitionExpression.TryGetSpan(expression, out var start, out var length);
                addIssue(WorkspaceValidationIssue.SelfReferenceInConvenienceFunction(function, start, length));
            }
        }
    }
}
