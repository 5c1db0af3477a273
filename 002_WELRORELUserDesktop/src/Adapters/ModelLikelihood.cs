/*
 * Holds an editable likelihood: the scalar fields live in an immutable State record that is
 * swapped on each edit, and a collection of categories is owned and watched. Each wired category's
 * parameter and convenience-function references are merged into two flat collections, and its
 * issues are merged into this object's issues. ValidateCategories either checks that the category
 * probabilities add up to one or, when abundance is on, computes the leftover probability. The
 * data constructor leaves categories unwired until EndInit, which finishes and wires them and then
 * re-checks the abundance parameter. A parameter-deleted message clears a matching abundance
 * parameter.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;

namespace WELROREL.User.Desktop.Adapters;

#nullable enable
public partial class ModelLikelihood : ObservableIssueProvider, IDocumentSource, INotifyPropertyChanged, ISearchable, ISupportInitialize, IRecipient<ParameterDeletedMessage>
{
    #region Fields

    private readonly WorkspaceModel model;
    /// <summary>
    /// Never changed in place: each setter builds a copy with `with` and then calls OnStateChanged,
    /// and CurrentState returns the current copy.
    /// </summary>
    private State data;
    /// <summary>
    /// True from the data constructor or BeginInit until EndInit; while set, category add and
    /// remove handlers return at once.
    /// </summary>
    private bool initializing;
    [ObservableProperty] 
    private bool hasAbundance;
    [ObservableProperty] 
    private ModelParameter? abundanceParameter;

    /// <summary>
    /// Keyed by category, so the same transformed collection can be taken out of the composite on
    /// removal; the key check stops a category being added twice.
    /// </summary>
    private readonly Dictionary<LikelihoodCategory, ObservableCollection<LikelihoodCategoryReference<ModelParameter>>>
        categoryParameterSources = new();

    private readonly
        Dictionary<LikelihoodCategory, ObservableCollection<LikelihoodCategoryReference<ModelConvenienceFunction>>>
        categoryFunctionSources = new();

    /// <summary>
    /// Merges every wired category's transformed collection into ParameterReferences; the function
    /// source below does the same for ConvenienceFunctionReferences.
    /// </summary>
    private readonly CompositeObservableCollectionSource<LikelihoodCategoryReference<ModelParameter>>
        parameterReferencesSource = new();

    private readonly CompositeObservableCollectionSource<LikelihoodCategoryReference<ModelConvenienceFunction>>
        functionReferencesSource = new();

    #endregion

    #region Constructor

    /// <summary>
    /// A new likelihood has no abundance and no categories; initializing stays false, so categories
    /// added later are wired at once.
    /// </summary>
    public ModelLikelihood(WorkspaceModel model, string name) : base(model.Messenger, GetDefaultWithName(name))
    {
        this.model = model;
        this.data = GetDefaultWithName(name);
        // Stays empty until ValidateCategories computes a value.
        AbundanceProbability = string.Empty;
        
        Categories = new ObservableCollection<LikelihoodCategory>();
        CategoriesList = new WrapperBindingList<LikelihoodCategory, LikelihoodCategoryRow>(Categories, () => new LikelihoodCategoryRow(model, this));
        Categories.HandleCollectionChanges(OnCategoryAdded, OnCategoryRemoved, OnCategoriesReset);
        RegisterChildCollection(Categories);
        IsActive = true;
    }

    /// <summary>
    /// First throws if no workspace parameter has the saved abundance name.
    /// </summary>
    public ModelLikelihood(WorkspaceModel model, WELROREL.User.Desktop.Model.Data.DataLikelihood likelihood) : base(model.Messenger, State.FromData(likelihood))
    {
        this.model = model;
        this.data = State.FromData(likelihood);
        AbundanceProbability = string.Empty;
        if (likelihood.HasAbundance)
        {
            // Runs OnHasAbundanceChanged while AbundanceParameter is still null, which adds a
            // missing-parameter issue; the next line clears it. Categories is null at this point,
            // which is why that handler checks it before validating.
            HasAbundance = true;
            AbundanceParameter = this.model.Parameters.First(p => p.Name == likelihood.AbundanceParameterName);
        }

        Categories = new ObservableCollection<LikelihoodCategory>(
            likelihood.Categories.Select(c => new LikelihoodCategory(model, this, c)));
        CategoriesList = new WrapperBindingList<LikelihoodCategory, LikelihoodCategoryRow>(Categories, () => new LikelihoodCategoryRow(model, this));
        Categories.HandleCollectionChanges(OnCategoryAdded, OnCategoryRemoved, OnCategoriesReset);
        RegisterChildCollection(Categories);
        // Set last, so EndInit must follow to wire the categories and set IsActive.
        initializing = true;
    }

    #endregion

    #region Document protocol
    
    public string Type => "Likelihood";
    public string Identifier => Name;
    public bool CanClose => true;
    public DocumentFragment CurrentFragment => new(this, null, null);
    public string Name
    {
        get => data.Name;
        // The callback runs only when the value differs, and replaces the record rather than
        // mutating it.
        set => SetProperty(data.Name, value,
            v =>
            {
                data = data with {Name = v};
                OnStateChanged();
            });
    }

    [ObservableProperty]
    public partial WrapperBindingList<LikelihoodCategory, LikelihoodCategoryRow> CategoriesList { get; private set; }

    [ObservableProperty]
    public partial string AbundanceProbability { get; private set; }

    public string Documentation
    {
        get => data.Documentation;
        set => SetProperty(data.Documentation, value,
            v =>
            {
                data = data with {Documentation = v};
                OnStateChanged();
            });
    }

    public ObservableCollection<LikelihoodCategory> Categories { get; private set; }
    
    public ObservableCollection<ModelParameter> ModelParameters => model.Parameters;
    
    /// <summary>
    /// Restricts the abundance picker to Abundance or Generic parameters.
    /// </summary>
    public Predicate<object> AbundanceParameterPredicate => p 
        => p is ModelParameter {ParameterType: ParameterType.Abundance or ParameterType.Generic};

    public ObservableCollection<LikelihoodCategoryReference<ModelParameter>> ParameterReferences =>
        parameterReferencesSource.Collection;

    public ObservableCollection<LikelihoodCategoryReference<ModelConvenienceFunction>> ConvenienceFunctionReferences =>
        functionReferencesSource.Collection;

    protected override object CurrentState => data;

    public void OnClose()
    {
    }

    public bool Match(string search)
    {
        // string.Contains here is ordinal and case-sensitive.
        return Name.Contains(search) 
               || Categories.Any(c => c.Match(search));
    }

    #endregion
    
    #region ISupportInitialize

    public void BeginInit()
    {
        initializing = true;
        IsActive = false;
    }

    /// <summary>
    /// Order matters: categories finish their own setup first, then they are wired (each wiring
    /// revalidates), and finally the abundance check is redone before IsActive is set.
    /// </summary>
    public void EndInit()
    {
        initializing = false;
        foreach (var cat in Categories)
        {
            cat.EndInit();
        }

        foreach (var cat in Categories)
        {
            OnCategoryAdded(cat);
        }

        OnAbundanceParameterChanged(AbundanceParameter);
        IsActive = true;
    }

    #endregion

    public void Receive(ParameterDeletedMessage message)
    {
        // Compared by reference, not by name. Clearing the parameter while abundance is on raises
        // the missing-parameter issue.
        if (ReferenceEquals(AbundanceParameter, message.DeletedParameter))
        {
            AbundanceParameter = null;
        }
    }

    public void RenameUnique()
    {
        // Repeated calls stack the prefix, for example "Copy of Copy of A".
        Name = "Copy of " + Name;
    }

    public Model.Data.DataLikelihood ToData()
    {
        return new Model.Data.DataLikelihood(
            Name,
            Categories.Select(c => c.ToData()).ToList().AsReadOnly(),
            AbundanceParameter?.Name ?? string.Empty,
            Documentation);
    }
    
    private static State GetDefaultWithName(string name)
    {
        return new State(name, string.Empty, string.Empty);
    }

    /// <summary>
    /// Skipped while initializing; EndInit calls it for every category.
    /// </summary>
    private void OnCategoryAdded(LikelihoodCategory category)
    {
        if (initializing)
        {
            return;
        }
        
        category.PropertyChanged += OnCategoryPropertyChanged;
        if (!categoryParameterSources.ContainsKey(category))
        {
            // Transform wraps each reference together with its owning category.
            var categoryParameterReferences = category.ParameterReferences
                .Transform(r => new LikelihoodCategoryReference<ModelParameter>(category, r));
            parameterReferencesSource.Add(categoryParameterReferences);
            categoryParameterSources.Add(category, categoryParameterReferences);
        }
        if (!categoryFunctionSources.ContainsKey(category))
        {
            var categoryFunctionReferences = category.ConvenienceFunctionReferences
                .Transform(r => new LikelihoodCategoryReference<ModelConvenienceFunction>(category, r));
            functionReferencesSource.Add(categoryFunctionReferences);
            categoryFunctionSources.Add(category, categoryFunctionReferences);
        }
        // The category's issues then appear among this likelihood's issues.
        AddIssuesSource(category.Issues);
        ValidateCategories();
    }

    /// <summary>
    /// Undoes OnCategoryAdded, finding the exact collections through the dictionaries.
    /// </summary>
    private void OnCategoryRemoved(LikelihoodCategory category)
    {
        if (initializing)
        {
            return;
        }
        
        category.PropertyChanged -= OnCategoryPropertyChanged;
        if (categoryParameterSources.TryGetValue(category, out var references))
        {
            parameterReferencesSource.Remove(references);
            categoryParameterSources.Remove(category);
        }
        if (categoryFunctionSources.TryGetValue(category, out var functions))
        {
            functionReferencesSource.Remove(functions);
            categoryFunctionSources.Remove(category);
        }
        RemoveIssuesSource(category.Issues);
        ValidateCategories();
    }

    private void OnCategoriesReset()
    {
        if (!initializing)
        {
            ValidateCategories();
        }
    }

    private void OnCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only probability changes can alter the sum, so other property changes are ignored.
        if (e.PropertyName is nameof(LikelihoodCategory.Probability) or nameof(LikelihoodCategory.ProbabilityExpression))
        {
            ValidateCategories();
        }
    }

    /// <summary>
    /// Resets the leftover probability, then gives up with no result if any category has an error,
    /// has no probability expression, or calls a convenience function whose definition is missing
    /// or has errors. An early return keeps any earlier Categories issue.
    /// </summary>
    private void ValidateCategories()
    {
        AbundanceProbability = string.Empty;
        foreach (var category in Categories)
        {
            if (category.Issues.Any(i => i.Severity == ValidationIssueSeverity.Error))
            {
                return;
            }
            if (category.ProbabilityExpression?.DescendantsOfType<ConvenienceFunctionExpression<ModelConvenienceFunction>>()
                    .Any(e => e.ConvenienceFunction.DefinitionExpression?.HasErrors ?? true) ?? true)
            {
                return;
            }
        }
        ClearIssues(nameof(Categories));
        // For categories p and 0.3 with abundance on, the result is the simplified form of 1 − (p
        // + 0.3). Without abundance, a sum that is not exactly one adds an issue. A
        // NotSupportedException during conversion yields neither a result nor an issue.
        try
        {
            var probabilitySum = MathNet.Symbolics.SymbolicExpression.Sum(Categories.Select(c => c.ProbabilityExpression.ToSymbolicExpression()));
            if (HasAbundance)
            {
                AbundanceProbability = MathNet.Symbolics.SymbolicExpression.One.Subtract(probabilitySum).ExpandAndSimplify().ToString();
            }
            else if (!probabilitySum.IsOne())
            {
                AddIssue(nameof(Categories), WorkspaceValidationIssue.LikelihoodProbabilitiesDoNotSumToOne(this, probabilitySum.ToString()));
            }
        }
        catch (NotSupportedException)
        {
        }
    }
    
    /// <summary>
    /// Turning abundance off also clears the parameter, so the saved likelihood (which has
    /// abundance exactly when it names a parameter) agrees with the flag. Either way the
    /// missing-parameter check and the leftover probability are redone.
    /// </summary>
    partial void OnHasAbundanceChanged(bool value)
    {
        // When abundance is turned off, the parameter is cleared as well, so the saved likelihood
        // keeps no stale parameter name.
        if (!value)
        {
            AbundanceParameter = null;
        }
        OnAbundanceParameterChanged(AbundanceParameter);
        // Categories is still null during the data constructor's HasAbundance assignment.
        if (!initializing && Categories != null)
        {
            ValidateCategories();
        }
    }

    partial void OnAbundanceParameterChanged(ModelParameter? value)
    {
        // The issue is rebuilt from scratch on every change, so at most one missing-parameter
        // issue exists.
        ClearIssues(nameof(AbundanceParameter));
        if (value == null && HasAbundance)
        {
            AddIssue(nameof(AbundanceParameter), WorkspaceValidationIssue.AbundanceParameterMissingInLikelihood(this));
        }
        // Keeps the stored parameter name in sync, so a state change is reported.
        data = data with{AbundanceParameterName = value?.Name ?? string.Empty};
        OnStateChanged();
    }
    
    /// <summary>
    /// Holds the data the base compares as CurrentState; categories are not part of it.
    /// </summary>
    private record State(string Name, string AbundanceParameterName, string Documentation)
    {
        public static State FromData(Model.Data.DataLikelihood likelihood)
        {
            return new State(likelihood.Name, likelihood.AbundanceParameterName, likelihood.Documentation);
        }
    }
}
