/*
 * Holds the live, editable model of a workspace: parameters, convenience functions and
 * likelihoods, each in an observable collection. Adding or removing an item merges or drops its
 * issues in this provider's issue list. Outside BeginInit/EndInit, it also sends a created or
 * deleted message and recomputes MinimumSufficientStatistic, which is recomputed as well whenever
 * a UserExpression property-change message arrives. ToData, Export and the clipboard copy turn the
 * live items back into data records, and PastePartialModel renames clashing items before adding
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using WELROREL.User.Desktop.Adapters.Messages;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using YamlDotNet.RepresentationModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class WorkspaceModel : ObservableIssueProvider, IModelInformation<ModelParameter, ModelConvenienceFunction>, IRecipient<PropertyChangedMessage<UserExpression>>, ISupportInitialize
{
    /// <summary>
    /// Builds an empty workspace; the collection hooks are attached before anything is added, so
    /// every later item passes through the added handlers.
    /// </summary>
    public WorkspaceModel(IMessenger messenger)
        : base(messenger, null)
    {
        Parameters = new ObservableCollection<ModelParameter>();
        AllParameters = new AllParameters(this);
        ConvenienceFunctions = new ObservableCollection<ModelConvenienceFunction>();
        AllConvenienceFunctions = new AllConvenienceFunctions(this);
        Likelihoods = new ObservableCollection<ModelLikelihood>();

        RegisterChildCollection(Parameters);
        RegisterChildCollection(ConvenienceFunctions);
        RegisterChildCollection(Likelihoods);

        Parameters.HandleCollectionChanges(OnParameterAdded, OnParameterRemoved);
        ConvenienceFunctions.HandleCollectionChanges(OnConvenienceFunctionAdded, OnConvenienceFunctionRemoved);
        Likelihoods.HandleCollectionChanges(OnLikelihoodAdded, OnLikelihoodRemoved);

        IsActive = true;
    }

    public WorkspaceModel(IMessenger messenger, DataModel model)
        : base(messenger, null)
    {
        // Loaded items are created before the collection hooks are attached, so the added handlers
        // never run for them; their issue sources are attached by hand below and no created
        // messages are sent.
        Parameters = new ObservableCollection<ModelParameter>(model.Parameters.Select(p => new ModelParameter(messenger, p)));
        AllParameters = new AllParameters(this);
        ConvenienceFunctions = new ObservableCollection<ModelConvenienceFunction>(model.ConvenienceFunctions.Select(f => new ModelConvenienceFunction(this, f)));
        AllConvenienceFunctions = new AllConvenienceFunctions(this);
        Likelihoods = new ObservableCollection<ModelLikelihood>(model.Likelihoods.Select(l => new ModelLikelihood(this, l)));

        foreach (var issues in Parameters.Select(p => p.Issues).Concat(ConvenienceFunctions.Select(f => f.Issues)).Concat(Likelihoods.Select(l => l.Issues)))
        {
            AddIssuesSource(issues);
        }

        // EndInit runs only after all three collections are filled, so each function and
        // likelihood finishes initialization with the whole loaded model in place.
        foreach (var function in ConvenienceFunctions)
        {
            function.EndInit();
        }

        foreach (var likelihood in Likelihoods)
        {
            likelihood.EndInit();
        }

        RegisterChildCollection(Parameters);
        RegisterChildCollection(ConvenienceFunctions);
        RegisterChildCollection(Likelihoods);

        Parameters.HandleCollectionChanges(OnParameterAdded, OnParameterRemoved);
        ConvenienceFunctions.HandleCollectionChanges(OnConvenienceFunctionAdded, OnConvenienceFunctionRemoved);
        Likelihoods.HandleCollectionChanges(OnLikelihoodAdded, OnLikelihoodRemoved);

        // Needed once here because no added handler ran for the loaded items.
        RecalculateMinimumSufficientStatistic();

        IsActive = true;
    }

    [ObservableProperty]
    public partial ObservableCollection<ModelParameter> Parameters { get; private set; }

    [ObservableProperty]
    public partial AllParameters AllParameters { get; private set; }

    [ObservableProperty]
    public partial ObservableCollection<ModelConvenienceFunction> ConvenienceFunctions { get; private set; }

    [ObservableProperty]
    public partial AllConvenienceFunctions AllConvenienceFunctions { get; private set; }

    [ObservableProperty]
    public partial ObservableCollection<ModelLikelihood> Likelihoods { get; private set; }

    /// <summary>
    /// Besides PropertyChanged, a change is also broadcast through the messenger as a
    /// property-changed message.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedRecipients]
    public partial int MinimumSufficientStatistic { get; private set; }

    [RelayCommand]
    public void Export(string filename)
    {
        // Creates or overwrites the file; anchors are not assigned, so repeated nodes are written
        // out in full, unlike the clipboard copy.
        using (var writer = new StreamWriter(filename))
        {
            var yaml = new YamlStream(new YamlDocument(ToData().ToYaml()));
            yaml.Save(writer, assignAnchors: false);
        }
    }

    [RelayCommand]
    public void CutAllLikelihoods(DataObject data)
    {
        CopyAllLikelihoods(data);
        // Likelihoods are removed one at a time so that each removal goes through
        // OnLikelihoodRemoved and drops its issues.
        while (Likelihoods.Count > 0)
        {
            Likelihoods.RemoveAt(0);
        }
    }

    [RelayCommand]
    public void CopyAllLikelihoods(DataObject data)
    {
        // The clipboard model carries only likelihoods; the parameter and function lists are
        // empty.
        var model = new DataModel(ReadOnlyCollection.CreateCollection<DataParameter>(Array.Empty<DataParameter>()), ReadOnlyCollection.CreateCollection<DataConvenienceFunction>(Array.Empty<DataConvenienceFunction>()), ReadOnlyCollection.CreateCollection<DataLikelihood>(Likelihoods.Select(l => l.ToData()).ToArray()));
        var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the writer is disposed and flushed; the
        // stream is then rewound so readers start at its beginning.
        using (var writer = new StreamWriter(memory, leaveOpen: true))
        {
            new YamlStream(new YamlDocument(model.ToYaml())).Save(writer, assignAnchors: true);
        }
        memory.Position = 0;
        data.SetData(UserApplication.PartialModelClipboardFormat, memory);
    }

    /// <summary>
    /// While set, the add and remove handlers still track issues but send no messages and skip the
    /// recomputation; EndInit does not recompute afterwards.
    /// </summary>
    bool initializing = false;

    public void BeginInit()
    {
        initializing = true;
    }

    public void EndInit()
    {
        initializing = false;
    }

    public WorkspaceDataSourceSnapshot SnapshotWorkspaceData()
    {
        var data = new Dictionary<string, uint>();

        // Counts is parsed as uint, so a non-numeric or negative value throws; categories whose
        // count is zero are left out, e.g. counts "0" and "3" yield one entry with 3.
        foreach (var category in Likelihoods.SelectMany(l => l.Categories).Where(c => uint.Parse(c.Counts) != 0))
        {
            // Add throws if two categories, even in different likelihoods, share a label.
            data.Add(category.Label, uint.Parse(category.Counts));
        }

        return new WorkspaceDataSourceSnapshot(false, string.Empty, new ReadOnlyDictionary<string, uint>(data));
    }

    public DataModel ToData()
    {
        return new DataModel(
            new ReadOnlyCollection<DataParameter>(Parameters.Select(p => p.ToData()).ToList()),
            new ReadOnlyCollection<DataConvenienceFunction>(ConvenienceFunctions.Select(f => f.ToData()).ToList()),
            new ReadOnlyCollection<DataLikelihood>(Likelihoods.Select(l => l.ToData()).ToList()));
    }

    public void EnsureNewParameterNameValid(string oldName, string newName)
    {
        // Parameter names must be non-empty identifiers and may clash with neither another
        // parameter nor a convenience function; each check has one message key for a new name and
        // one for a rename.
        Validate.NameNotEmpty(newName, "ParameterNameEmpty");
        Validate.NameIsIdentifier(newName, "ParameterNameNotIdentifier");
        Validate.NoneWithName(Parameters, p => p.Name == newName, oldName, newName, "NewParameterNameInUse", "RenameParameterNameInUse");
        Validate.NoneWithName(ConvenienceFunctions, f => f.Name == newName, oldName, newName, "NewParameterNameIsFunction", "RenameParameterNameIsFunction");
    }

    public void EnsureNewConvenienceFunctionNameValid(string oldName, string newName)
    {
        // Mirrors the parameter rules, since parameters and convenience functions share one
        // namespace.
        Validate.NameNotEmpty(newName, "ConvenienceFunctionNameEmpty");
        Validate.NameIsIdentifier(newName, "ConvenienceFunctionNameNotIdentifier");
        Validate.NoneWithName(ConvenienceFunctions, f => f.Name == newName, oldName, newName, "NewConvenienceFunctionNameInUse", "RenameConvenienceFunctionNameInUse");
        Validate.NoneWithName(Parameters, p => p.Name == newName, oldName, newName, "NewConvenienceFunctionNameIsParameter", "RenameConvenienceFunctionNameIsParameter");
    }

    public void EnsureNewLikelihoodNameValid(string oldName, string newName)
    {
        // Likelihood names need not be identifiers; they only have to be non-empty and unique
        // among likelihoods.
        Validate.NameNotEmpty(newName, "LikelihoodNameEmpty");
        Validate.NoneWithName(Likelihoods, l => l.Name == newName, oldName, newName, "NewLikelihoodNameInUse", "RenameLikelihoodNameInUse");
    }

    public void PastePartialModel(DataModel partialModel)
    {
        foreach (var parameter in partialModel.Parameters)
        {
            var pastedParameter = new ModelParameter(Messenger, parameter);
            
            // Checked against the live collections, so parameters added earlier in the same paste
            // count as clashes too; RenameUnique repeats until no parameter or function has the
            // name.
            while (Parameters.Any(p => p.Name == pastedParameter.Name) || ConvenienceFunctions.Any(f => f.Name == pastedParameter.Name))
            {
                pastedParameter.RenameUnique();
            }

            Parameters.Add(pastedParameter);
        }

        foreach (var function in partialModel.ConvenienceFunctions)
        {
            var pastedFunction = new ModelConvenienceFunction(this, function);

            while (Parameters.Any(p => p.Name == pastedFunction.Name) || ConvenienceFunctions.Any(f => f.Name == pastedFunction.Name))
            {
                pastedFunction.RenameUnique();
            }

            // Initialization is finished before the add, so the added handler receives a complete
            // function.
            pastedFunction.EndInit();

            ConvenienceFunctions.Add(pastedFunction);
        }

        foreach (var likelihood in partialModel.Likelihoods)
        {
            var pastedLikelihood = new ModelLikelihood(this, likelihood);

            // Likelihoods only clash with other likelihoods, not with parameter or function names.
            while (Likelihoods.Any(l => l.Name == pastedLikelihood.Name))
            {
                pastedLikelihood.RenameUnique();
            }

            pastedLikelihood.EndInit();

            Likelihoods.Add(pastedLikelihood);
        }
    }

    public ModelParameter? GetParameter(string name)
    {
        // Returns the first match or null when no parameter has that name.
        return Parameters.FirstOrDefault(p => p.Name == name);
    }

    public ModelConvenienceFunction? GetConvenienceFunction(string name)
    {
        return ConvenienceFunctions.FirstOrDefault(f => f.Name == name);
    }

    public string GetName(ModelParameter parameter)
    {
        return parameter.Name;
    }

    public string GetName(ModelConvenienceFunction convenienceFunction)
    {
        return convenienceFunction.Name;
    }

    public string GenerateNewLikelihoodName()
    {
        // Tries numbers from 1 upward and returns the first free one, so gaps are reused: with
        // only "Likelihood 2" present it returns "Likelihood 1"; with 1 and 2 present it returns
        // "Likelihood 3".
        var nameFormat = "Likelihood {0}";
        var number = 1;
        while (Likelihoods.Any(l => l.Name == string.Format(nameFormat, number)))
        {
            number++;
        }
        return string.Format(nameFormat, number);
    }

    public void Receive(PropertyChangedMessage<UserExpression> message)
    {
        // Any UserExpression change recomputes the statistic, whichever expression sent it.
        RecalculateMinimumSufficientStatistic();
    }

    private void OnParameterAdded(ModelParameter parameter)
    {
        AddIssuesSource(parameter.Issues);

        // Issues are tracked even during initialization; only the message and the recomputation
        // wait.
        if (!initializing)
        {
            Messenger.Send(new ParameterCreatedMessage(parameter));
            RecalculateMinimumSufficientStatistic();
        }
    }

    private void OnParameterRemoved(ModelParameter parameter)
    {
        RemoveIssuesSource(parameter.Issues);

        if (!initializing)
        {
            Messenger.Send(new ParameterDeletedMessage(parameter));
            RecalculateMinimumSufficientStatistic();
        }
    }

    private void OnConvenienceFunctionAdded(ModelConvenienceFunction function)
    {
        AddIssuesSource(function.Issues);

        if (!initializing)
        {
            Messenger.Send(new ConvenienceFunctionCreatedMessage(function));
            RecalculateMinimumSufficientStatistic();
        }
    }

    private void OnConvenienceFunctionRemoved(ModelConvenienceFunction function)
    {
        RemoveIssuesSource(function.Issues);

        if (!initializing)
        {
            Messenger.Send(new ConvenienceFunctionDeletedMessage(function));
            RecalculateMinimumSufficientStatistic();
        }
    }

    private void OnLikelihoodAdded(ModelLikelihood likelihood)
    {
        AddIssuesSource(likelihood.Issues);

        if (!initializing)
        {
            Messenger.Send(new LikelihoodCreatedMessage(likelihood));
            RecalculateMinimumSufficientStatistic();
        }
    }

    private void OnLikelihoodRemoved(ModelLikelihood likelihood)
    {
        RemoveIssuesSource(likelihood.Issues);

        if (!initializing)
        {
            Messenger.Send(new LikelihoodDeletedMessage(likelihood));
            RecalculateMinimumSufficientStatistic();
        }
    }

    /// <summary>
    /// Gathers the probability expression of every category across all likelihoods; a single
    /// missing or erroneous expression makes the result 0 at once.
    /// </summary>
    private void RecalculateMinimumSufficientStatistic()
    {
        var probabilities = new List<UserExpression>();
        foreach (var probability in Likelihoods.SelectMany(l => l.Categories.Select(c => c.ProbabilityExpression)))
        {
            if (probability == null || probability.HasErrors)
            {
                MinimumSufficientStatistic = 0;
                return;
            }
            probabilities.Add(probability);
        }

        // At least two expressions are needed; e.g. one likelihood with a single category gives 0
        // without calling Calculate.
        if (probabilities.Count > 1)
        {
            try
            {
                // Calculate receives the number of likelihoods together with all the gathered
                // expressions.
                MinimumSufficientStatistic = WELROREL.User.Desktop.Model.MinimumSufficientStatistic.Calculate(Likelihoods.Count, probabilities);
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from Calculate is reported as 0 rather than
                // propagating to the caller.
                MinimumSufficientStatistic = 0;
            }
        }
        else
        {
            MinimumSufficientStatistic = 0;
        }
    }
}
