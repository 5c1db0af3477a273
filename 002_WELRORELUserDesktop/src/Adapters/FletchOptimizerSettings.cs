/*
 * Edits the Fletch optimizer's three settings as text, so invalid input is kept and flagged rather
 * than rejected. Each property reads from an immutable DataFletchSettings value, and a write
 * replaces it with a changed copy. The edited field is then revalidated and a state change is
 * signalled. Issues are keyed by property name and built against the parent
 * WorkspaceOptimizerSettings. ToData and CurrentState both expose the current value.
 */
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.Messaging;

namespace WELROREL.User.Desktop.Adapters;

public class FletchOptimizerSettings : ObservableIssueProvider
{
    private readonly WorkspaceOptimizerSettings optimizerSettings;
    /// <summary>
    /// Replaced, never mutated, on each edit, so a value returned earlier by ToData keeps its old
    /// settings.
    /// </summary>
    private DataFletchSettings data;

    public FletchOptimizerSettings(IMessenger messenger, WorkspaceOptimizerSettings optimizerSettings)
        : this(messenger, optimizerSettings, DataFletchSettings.DefaultValue) { }

    public FletchOptimizerSettings(IMessenger messenger, WorkspaceOptimizerSettings optimizerSettings, DataFletchSettings fletchSettings)
        : base(messenger, fletchSettings)
    {
        this.optimizerSettings = optimizerSettings;
        this.data = fletchSettings;
    }

    public string MaxIterations
    {
        get => data.MaxIterations;
        // SetProperty runs the callback only when the new text differs from the stored text, so
        // assigning the same string neither revalidates nor signals a change.
        set => SetProperty(data.MaxIterations, value, v =>
        {
            data = data with { MaxIterations = v };
            OnMaxIterationsChanged(v);
            OnStateChanged();
        });
    }

    public string Precision
    {
        get => data.Precision;
        set => SetProperty(data.Precision, value, v =>
        {
            data = data with { Precision = v };
            OnPrecisionChanged(v);
            OnStateChanged();
        });
    }

    public string StepSize
    {
        get => data.StepSize;
        set => SetProperty(data.StepSize, value, v =>
        {
            data = data with { StepSize = v };
            OnStepSizeChanged(v);
            OnStateChanged();
        });
    }

    public DataFletchSettings ToData() => data;

    protected override object? CurrentState => data;

    #region Issue Tracking

    /// <summary>
    /// Clears before checking so a corrected value drops its old issue; for example "-1" or "2.5"
    /// fail uint parsing and add one issue.
    /// </summary>
    private void OnMaxIterationsChanged(string value)
    {
        ClearIssues(nameof(MaxIterations));
        if (!uint.TryParse(value, out _))
        {
            AddIssue(nameof(MaxIterations), WorkspaceValidationIssue.InvalidMaximumFletchIterations(optimizerSettings));
        }
    }

    private void OnPrecisionChanged(string value)
    {
        ClearIssues(nameof(Precision));
        if (!double.TryParse(value, out _))
        {
            AddIssue(nameof(Precision), WorkspaceValidationIssue.InvalidFletchPrecision(optimizerSettings));
        }
    }

    private void OnStepSizeChanged(string value)
    {
        ClearIssues(nameof(StepSize));
        if (!double.TryParse(value, out _))
        {
            AddIssue(nameof(StepSize), WorkspaceValidationIssue.InvalidFletchStepSize(optimizerSettings));
        }
    }

    #endregion
}
