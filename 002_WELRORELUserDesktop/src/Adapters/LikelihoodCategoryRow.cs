/*
 * Adapts a LikelihoodCategory to an editable grid row whose label, probability text and counts are
 * observable strings. Edits travel to the item through the Changing hooks and UpdateItemProperty.
 * ResetFromItem and UpdatePropertyFromItem copy the item's values back into the row. CurrentState
 * packs and unpacks the three editable strings through a private record; the parsed expression is
 * not part of it.
 */
using WELROREL.User.Desktop.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class LikelihoodCategoryRow(WorkspaceModel model, ModelLikelihood likelihood)
    : RowBase<LikelihoodCategory>
{
    [ObservableProperty]
    public partial string Label { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Probability { get; set; } = string.Empty;

    [ObservableProperty]
    public partial UserExpression ProbabilityExpression { get; private set; }

    [ObservableProperty]
    public partial string Counts { get; set; } = "0";

    public override object? CurrentState
    {
        get => new State(Label, Probability, Counts);
        // The value must be a State; any other object fails the cast.
        set => (Label, Probability, Counts) = (State)value!;
    }

    /// <summary>
    /// Label goes to the constructor, while probability and counts are set afterwards. The category
    /// is bound to the model and likelihood the row was built with.
    /// </summary>
    protected override LikelihoodCategory CreateItem()
        => new(model, likelihood, Label)
        {
            Probability = Probability,
            Counts = Counts
        };

    protected override void ResetFromItem(LikelihoodCategory item)
    {
        Label = item.Label;
        Probability = item.Probability;
        Counts = item.Counts;
        // The row never writes the expression back; it only mirrors the item's parsed result.
        ProbabilityExpression = item.ProbabilityExpression!;
    }

    protected override void UpdateItem(LikelihoodCategory item)
    {
        item.Label = Label;
        item.Probability = Probability;
        item.Counts = Counts;
    }

    /// <summary>
    /// Unknown property names are ignored. The parsed expression follows the item's, so the grid can
    /// underline its errors.
    /// </summary>
    protected override void UpdatePropertyFromItem(string propertyName, LikelihoodCategory item)
    {
        switch (propertyName)
        {
            case nameof(Label): Label = item.Label; break;
            case nameof(Probability): Probability = item.Probability; break;
            case nameof(Counts): Counts = item.Counts; break;
            case nameof(ProbabilityExpression): ProbabilityExpression = item.ProbabilityExpression!; break;
        }
    }

    /// <summary>
    /// Each hook runs before the new value is stored and pushes it into the item.
    /// ProbabilityExpression has no hook because the row never edits it.
    /// </summary>
    partial void OnLabelChanging(string value) => UpdateItemProperty(item => item.Label = value);

    partial void OnProbabilityChanging(string value) => UpdateItemProperty(item => item.Probability = value);

    partial void OnCountsChanging(string value) => UpdateItemProperty(item => item.Counts = value);

    private record State(string Label, string Probability, string Counts);
}
