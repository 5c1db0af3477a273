/*
 * Holds one category of a likelihood as an immutable record of label, probability text and counts
 * text. Each property setter replaces that record, revalidates the changed field and reports a
 * state change. Probability text is parsed against the workspace model into an expression. Each
 * parse refreshes the validation issues and reconciles the lists of referenced parameters and
 * convenience functions, so those items also hold a reference back to this category. Created or
 * deleted messages and renames of referenced items trigger a re-parse. BeginInit and EndInit
 * suspend that work during bulk setup and then run it once.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace WELROREL.User.Desktop.Adapters;

public partial class LikelihoodCategory : ObservableIssueProvider, IDocumentSourceProvider, ISearchable, ISupportInitialize, IRecipient<ParameterCreatedMessage>, IRecipient<ParameterDeletedMessage>, IRecipient<ConvenienceFunctionCreatedMessage>, IRecipient<ConvenienceFunctionDeletedMessage>
{
    private readonly WorkspaceModel model;

    private readonly ModelLikelihood likelihood;

    /// <summary>
    /// Replaced with a new record on each edit and returned as-is by ToData, so it always reflects
    /// the latest accepted values.
    /// </summary>
    private DataLikelihoodCategory data;

    /// <summary>
    /// While true, OnProbabilityChanged and OnCountsChanged return immediately, so nothing is
    /// parsed, validated or reconciled.
    /// </summary>
    private bool initializing;

    [ObservableProperty] [NotifyPropertyChangedRecipients] public partial UserExpression? ProbabilityExpression { get; private set; }

    [ObservableProperty] public partial ObservableCollection<ModelReference<ModelParameter>> ParameterReferences { get; private set; } = [];
    [ObservableProperty] public partial ObservableCollection<ModelReference<ModelConvenienceFunction>> ConvenienceFunctionReferences { get; private set; } = [];

    /// <summary>
    /// A fresh category starts with an empty probability and counts "0", so only the
    /// empty-probability issue applies, and it is added here directly.
    /// </summary>
    public LikelihoodCategory(WorkspaceModel model, ModelLikelihood likelihood, string label) : base(model.Messenger, GetDefaultWithLabel(label))
    {
        this.model = model;
        this.likelihood = likelihood;
        this.data = GetDefaultWithLabel(label);

        IsActive = true;
        AddIssue("Probability", WorkspaceValidationIssue.EmptyProbabilityInLikelihoodCategory(this.likelihood, this));
    }

    /// <summary>
    /// Unlike the label constructor, this one neither parses nor validates; that happens later
    /// through EndInit, a Probability set or a received message.
    /// </summary>
    public LikelihoodCategory(WorkspaceModel model, ModelLikelihood likelihood, DataLikelihoodCategory category) : base(model.Messenger, category)
    {
        this.model = model;
        this.likelihood = likelihood;
        this.data = category;
    }

    public string Label
    {
        get => data.Label;
        set => SetProperty(data.Label, value, v =>
        {
            data = data with { Label = v };
            OnStateChanged();
        });
    }
    public string Probability
    {
        get => data.Probability;
        set => SetProperty(data.Probability, value, v =>
        {
            // The record must be replaced first, because OnProbabilityChanged ignores its argument
            // and re-reads Probability.
            data = data with { Probability = v };
            OnProbabilityChanged(v);
            OnStateChanged();
        }, true);
    }
    public string Counts
    {
        get => data.Counts;
        set => SetProperty(data.Counts, value, v =>
        {
            data = data with { Counts = v };
            OnCountsChanged(v);
            OnStateChanged();
        });
    }
    /// <summary>
    /// Points a document view at the Probability entry of this category within the likelihood's
    /// "Categories" section.
    /// </summary>
    public object DocumentSource => new DocumentFragment(likelihood, "Categories", ("Probability", this, (object?)null));
    public ModelLikelihood Likelihood => likelihood;
    protected override object CurrentState => data;

    public bool Match(string search)
    {
        // Matching is a case-sensitive substring test on each field; for example, a search of "0"
        // matches every new category through its default counts.
        return Label.Contains(search) || Probability.Contains(search) || Counts.ToString().Contains(search);
    }

    public void BeginInit()
    {
        initializing = true;

        IsActive = false;
    }

    public void EndInit()
    {
        initializing = false;

        IsActive = true;

        // Both checks run only after the flag is cleared, because they return early while
        // initializing.
        OnProbabilityChanged(Probability);
        OnCountsChanged(Counts);

        // The old and new values passed are the same, so listeners get one probability
        // notification even though nothing changed.
        Broadcast(Probability, Probability, nameof(Probability));
    }

    /// <summary>
    /// A dependency reference means this category uses the parameter, so it listens for renames and
    /// records itself on the parameter as a non-dependency at the same level.
    /// </summary>
    public void AddReference(ModelReference<ModelParameter> reference)
    {
        if (reference.IsDependency)
        {
            reference.Reference.PropertyChanged += ParameterPropertyChanged;
            reference.Reference.AddReference(new ModelReference<LikelihoodCategory>(this, false, reference.Level));
        }
        else
        {
            reference.Reference.AddReference(new ModelReference<LikelihoodCategory>(this, true, reference.Level));
        }
        ParameterReferences.Add(reference);
    }

    /// <summary>
    /// Mirrors AddReference, building equal-valued references so the matching entries can be found
    /// and removed.
    /// </summary>
    public void RemoveReference(ModelReference<ModelParameter> reference)
    {
        if (reference.IsDependency)
        {
            reference.Reference.PropertyChanged -= ParameterPropertyChanged;
            reference.Reference.RemoveReference(new ModelReference<LikelihoodCategory>(this, false, reference.Level));
        }
        else
        {
            reference.Reference.RemoveReference(new ModelReference<LikelihoodCategory>(this, true, reference.Level));
        }
        ParameterReferences.Remove(reference);
    }

    public void AddReference(ModelReference<ModelConvenienceFunction> reference)
    {
        if (reference.IsDependency)
        {
            reference.Reference.PropertyChanged += ConvenienceFunctionPropertyChanged;
            reference.Reference.AddReference(new ModelReference<LikelihoodCategory>(this, false, reference.Level));
        }
        else
        {
            // For a non-dependency reference, the category's own direct (level 0) dependencies are
            // passed on to the function one level deeper. For example, parameter p at level 0 is
            // added to the function as a non-dependency at level 1.
            foreach (var parameterReference in ParameterReferences.Where(r => r.IsDependency && r.Level == 0).ToList())
                reference.Reference.AddReference(new ModelReference<ModelParameter>(parameterReference.Reference, false, parameterReference.Level + 1));

            foreach (var CFReference in ConvenienceFunctionReferences.Where(r => r.IsDependency && r.Level == 0).ToList())
                reference.Reference.AddReference(new ModelReference<ModelConvenienceFunction>(CFReference.Reference, false, CFReference.Level + 1));
        }
        ConvenienceFunctionReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<ModelConvenienceFunction> reference)
    {
        if (reference.IsDependency)
        {
            reference.Reference.PropertyChanged -= ConvenienceFunctionPropertyChanged;
            reference.Reference.RemoveReference(new ModelReference<LikelihoodCategory>(this, false, reference.Level));
        }
        else
        {
            foreach (var r in ParameterReferences.Where(r => r.IsDependency && r.Level == 0).ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelParameter>(r.Reference, false, r.Level + 1));

            foreach (var r in ConvenienceFunctionReferences.Where(r => r.IsDependency && r.Level == 0).ToList())
                reference.Reference.RemoveReference(new ModelReference<ModelConvenienceFunction>(r.Reference, false, r.Level + 1));
        }
        ConvenienceFunctionReferences.Remove(reference);
    }

    /// <summary>
    /// A new or deleted name can change what the probability text resolves to, so it is parsed
    /// again.
    /// </summary>
    public void Receive(ParameterCreatedMessage message)
    {
        OnProbabilityChanged(Probability);
    }

    public void Receive(ParameterDeletedMessage message)
    {
        OnProbabilityChanged(Probability);
    }

    public void Receive(ConvenienceFunctionCreatedMessage message)
    {
        OnProbabilityChanged(Probability);
    }

    public void Receive(ConvenienceFunctionDeletedMessage message)
    {
        OnProbabilityChanged(Probability);
    }

    public DataLikelihoodCategory ToData()
    {
        return data;
    }

    private static DataLikelihoodCategory GetDefaultWithLabel(string label)
    {
        return new DataLikelihoodCategory(label, string.Empty, "0");
    }

    /// <summary>
    /// Only a rename matters here, because the regenerated text must then carry the new name.
    /// </summary>
    private void ParameterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ModelParameter.Name))
        {
            // parameter names have changed
            UpdateProbability();
        }
    }

    private void ConvenienceFunctionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ModelConvenienceFunction.Name))
        {
            // convenience function names have changed
            UpdateProbability();
        }
    }

    private void UpdateProbability()
    {
        // Regenerates the text from the parsed expression, whose nodes hold the renamed items, and
        // assigns it through the setter, which parses it again. The rename handlers are attached
        // only for dependency references, and those built here come from a non-null parsed
        // expression.
        Probability = ProbabilityExpression!.ToString();
    }

    private void UpdateParameterReferences()
    {
        var references = ProbabilityExpression?.DescendantsOfType<ParameterExpression<ModelParameter>>().Select(p => new ModelReference<ModelParameter>(p.Parameter, true, 0)) ?? Enumerable.Empty<ModelReference<ModelParameter>>();
        // Only the direct dependency subset is reconciled, with RemoveReference and AddReference
        // as callbacks. Inherited entries at higher levels are left alone.
        ParameterReferences.UpdateSubset(r => r.IsDependency && r.Level == 0, references, RemoveReference, AddReference);
    }

    private void UpdateConvenienceFunctionReferences()
    {
        // Every current direct dependency is first treated as stale. Each function found in the
        // expression then either clears its match from this list or is queued for adding. For
        // example, current {f} with an expression using f and g leaves nothing to remove and g to
        // add.
        var removees = ConvenienceFunctionReferences.Where(r => r.IsDependency && r.Level == 0).ToList();
        var added = new List<ModelReference<ModelConvenienceFunction>>();

        if (ProbabilityExpression is not null)
        {
            foreach (var cfExpr in ProbabilityExpression.DescendantsOfType<ConvenienceFunctionExpression<ModelConvenienceFunction>>())
            {
                if (!removees.Remove(new ModelReference<ModelConvenienceFunction>(cfExpr.ConvenienceFunction, true, 0)))
                {
                    added.Add(new ModelReference<ModelConvenienceFunction>(cfExpr.ConvenienceFunction, true, 0));
                }
            }
        }

        // Stale references are removed before new ones are added.
        foreach (var removee in removees)
        {
            RemoveReference(removee);
        }
        foreach (var add in added)
        {
            AddReference(add);
        }
    }

    private void OnProbabilityChanged(string value)
    {
        if (initializing) return;

        // Issues are cleared before the new parse, so issues from the previous text do not remain.
        ClearIssues(nameof(Probability));

        var oldExpression = ProbabilityExpression;
        ProbabilityExpression = UserExpression.Parse(model, Probability);
        // A failed parse and an expression with no operand are both reported as an empty
        // probability. Only a complete expression is checked node by node.
        if (ProbabilityExpression == null || ProbabilityExpression.Expression is MissingOperandExpression)
        {
            AddIssue(nameof(Probability), WorkspaceValidationIssue.EmptyProbabilityInLikelihoodCategory(likelihood, this));
        }
        else
        {
            ProbabilityExpression.Visit(new IssueGeneratingVisitor(likelihood, likelihood.Name, "Categories", ProbabilityExpression, i => AddIssue(nameof(Probability), i)));
        }

        UpdateParameterReferences();
        UpdateConvenienceFunctionReferences();

        OnPropertyChanged(nameof(ProbabilityExpression));
        // Listeners receive both expressions, so they can compare what the category used before
        // and after.
        Broadcast(oldExpression, ProbabilityExpression, nameof(ProbabilityExpression));
    }

    private void OnCountsChanged(string v)
    {
        if (initializing) return;

        ClearIssues(nameof(Counts));
        // Counts must be a non-negative integer that fits in uint. For example, "12" passes, while
        // "-1", "1.5", an empty string and "4294967296" each add an issue.
        if (!uint.TryParse(Counts, out _))
        {
            AddIssue(nameof(Counts), WorkspaceValidationIssue.InvalidCountsValueForLikelihoodCategory(likelihood, this));
        }
    }
}

/// <summary>
/// Pairs a category with one of its references, so the reference can serve as a document source on
/// its own.
/// </summary>
public record LikelihoodCategoryReference<T>(LikelihoodCategory Category, ModelReference<T> Reference) : IDocumentSourceProvider where T: class
{
    public object DocumentSource => Reference;
}
