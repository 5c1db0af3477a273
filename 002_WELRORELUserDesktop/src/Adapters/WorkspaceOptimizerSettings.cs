using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Adapter of optimizer settings in the workspace model
/// </summary>
public partial class WorkspaceOptimizerSettings : ObservableIssueProvider, IDocumentSource
{
    // The default custom precision
    private const string DefaultCustomPrecision = "0.1";
    
    // The optimizer state
    private State data;
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="messenger">The messenger</param>
    public WorkspaceOptimizerSettings(IMessenger messenger) : this(messenger, null) { }
    
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="messenger">The messenger</param>
    /// <param name="settings">The optimizer settings</param>
    public WorkspaceOptimizerSettings(IMessenger messenger, DataOptimizerSettings? settings) : base(messenger, null)
    {
        // With no settings, both flags default to true and the precision is left empty, so the
        // default-precision branch below is taken.
        if (settings == null)
        {
            settings = new DataOptimizerSettings(true, true, string.Empty, DataFletchSettings.DefaultValue);
        }
        
        // data must exist before the precision properties below are set, because the
        // CustomPrecision setter compares against it and rebuilds it.
        data = new State(settings.UsePreviousAsSeeds, settings.CalculateCovariance, settings.ProfileLikelihoodPrecision);

        // An empty precision string stands for the default precision, both here and in ToData.
        if (settings.ProfileLikelihoodPrecision == string.Empty)
        {
            UseDefaultPrecision = true;
            // Seeds the custom field with a parseable value for when the user switches to a custom
            // precision. This replaces the empty stored precision through the setter.
            // UseCustomPrecision is still false at this point, so no issue is raised.
            CustomPrecision = DefaultCustomPrecision;
        }
        else
        {
            // The stored precision text is kept, shown as CustomPrecision and used.
            UseDefaultPrecision = false;
            UseCustomPrecision = true;
        }

        // Created with this as parent. ErrorsChanged is forwarded so that Fletch issues show up on
        // this panel.
        FletchSettings = new FletchOptimizerSettings(messenger, this, settings.FletchSettings);
        AddChild(FletchSettings);
        FletchSettings.ErrorsChanged += LiftAlgorithmSettingsErrors;

        // The state built above is the baseline that OnStateChanged compares against.
        OnSaved();
    }

    /// <inheritdoc />
    public string Type => "OptimizerSettings"; // Does not correspond to a tree item type
    
    /// <inheritdoc />
    public string Identifier => string.Empty; // Does not have a valid identifier

    /// <inheritdoc />
    public bool CanClose => true;

    /// <inheritdoc />
    public DocumentFragment CurrentFragment => new(this);

    /// <summary>
    /// The algorithm used by the optimizer to find the optimum and compute the profile likelihood confidence intervals
    /// </summary>
    [ObservableProperty]
    private OptimizerType algorithm;

    /// <summary>
    /// The settings for the Fletch optimizer
    /// </summary>
    [ObservableProperty]
    public partial FletchOptimizerSettings FletchSettings { get; private set; }
    
    /// <summary>
    /// Whether the optimizer should use previous values for abundances and likelihoods as the start point for
    /// optimization
    /// </summary>
    public bool UsePreviousAsSeeds
    {
        get => data.UsePreviousAsSeeds;
        set
        {
            // SetProperty runs the callback only when the value differs. State is immutable, so
            // each change builds a new record with 'with' before OnStateChanged runs.
            SetProperty(data.UsePreviousAsSeeds, value, v =>
            {
                data = data with { UsePreviousAsSeeds = v };
                OnStateChanged();
            });
        }
    }
    
    /// <summary>
    /// Whether the optimizer should calculate a covariance matrix as a by-product of the optimization
    /// </summary>
    public bool CalculateCovariance
    {
        get => data.CalculateCovariance;
        set
        {
            SetProperty(data.CalculateCovariance, value, v =>
            {
                data = data with { CalculateCovariance = v };
                OnStateChanged();
            });
        }
    }
    
    /// <summary>
    /// Whether the precision in which the confidence intervals are calculated via profile likelihood estimation should
    /// default to double epsilon
    /// </summary>
    [ObservableProperty]
    private bool useDefaultPrecision;

    /// <summary>
    /// Whether a custom precision should be used to calculate the confidence intervals via profile likelihood calculation
    /// </summary>
    [ObservableProperty]
    private bool useCustomPrecision;

    /// <summary>
    /// The precision in which the confidence intervals are calculated via profile likelihood estimation if the default
    /// or custom precision are to be used
    /// </summary>
    public string CustomPrecision
    {
        get => data.ProfileLikelihoodPrecision;
        set
        {
            SetProperty(data.ProfileLikelihoodPrecision, value, v =>
            {
                data = data with { ProfileLikelihoodPrecision = v };
                // Validation uses the new value directly and runs before OnStateChanged, so the
                // issues match the text that caused the change.
                OnCustomPrecisionChanged(v);
                OnStateChanged();
            });
        }
    }
    
    /// <summary>
    /// The precision in which the confidence intervals are calculated via profile likelihood estimation if a custom
    /// value is used, null if the default precision should be used
    /// </summary>
    public double? CustomPrecisionValue => UseCustomPrecision ? double.Parse(CustomPrecision) : null;

    /// <summary>
    /// The state compared against the one last saved, with the choice of a custom precision, which
    /// decides whether the precision is saved
    /// </summary>
    protected override object? CurrentState => (data, UseCustomPrecision);

    /// <inheritdoc />
    public void OnClose()
    {
        // Nothing to do
    }

    /// <summary>
    /// The command called to reset the Fletch settings
    /// </summary>
    [RelayCommand]
    public void ResetFletchSettings()
    {
        // The old child is removed before the replacement is added, so only one Fletch child is
        // registered at a time. Its lifted issues go with it, and the new child's are lifted from
        // now on.
        FletchSettings.ErrorsChanged -= LiftAlgorithmSettingsErrors;
        RemoveChild(FletchSettings);
        FletchSettings = new FletchOptimizerSettings(Messenger, this);
        AddChild(FletchSettings);
        FletchSettings.ErrorsChanged += LiftAlgorithmSettingsErrors;
        ClearIssues(nameof(FletchSettings));
        // The new child starts with its defaults as baseline, so the reset itself is the change.
        HasChanged();
    }
    
    /// <summary>
    /// Obtains the data for this optimizer settings
    /// </summary>
    /// <returns>The data for these optimizer settings</returns>
    public DataOptimizerSettings ToData() =>
        new(UsePreviousAsSeeds, CalculateCovariance, UseCustomPrecision ? CustomPrecision : string.Empty, FletchSettings.ToData());
    
    /// <summary>
    /// Lifts the errors from the algorithm settings into the panel if appropriate
    /// </summary>
    private void LiftAlgorithmSettingsErrors(object? sender, DataErrorsChangedEventArgs e)
    {
        // Fletch issues are lifted only while Fletch is the selected algorithm. The lifted set is
        // cleared and rebuilt from FletchSettings.Issues each time, so it mirrors the child
        // without duplicates.
        if (Algorithm == OptimizerType.Fletch)
        {
            ClearIssues(nameof(FletchSettings));
            foreach (var issue in FletchSettings.Issues)
            {
                AddIssue(nameof(FletchSettings), issue);
            }
        }
    }

    private void OnCustomPrecisionChanged(string value)
    {
        // Precision text is checked only while custom precision is on. CustomPrecisionValue parses
        // the same text with double.Parse, so text reported here would make it throw.
        if (UseCustomPrecision)
        {
            ClearIssues(nameof(CustomPrecision));

            // Empty or whitespace-only text also fails here.
            if (!double.TryParse(value, out _))
            {
                AddIssue(nameof(CustomPrecision), WorkspaceValidationIssue.InvalidCustomProfileLikelihoodEstimationPrecision(this));
            }
        }
    }

    [SuppressMessage("ReSharper", "PartialMethodParameterNameMismatch")]
    partial void OnAlgorithmChanged(OptimizerType value)
    {
        // We need to remove possible errors from the other algorithm
        ClearIssues(nameof(FletchSettings));

        if (value == OptimizerType.Fletch)
        {
            // A null property name stands for all properties, since the whole issue set of the
            // child is copied.
            LiftAlgorithmSettingsErrors(FletchSettings, new DataErrorsChangedEventArgs(null));
        }
    }
    
    partial void OnUseCustomPrecisionChanged(bool value)
    {
        // Switching on re-validates the current text, which may have been edited while custom
        // precision was off.
        if (value)
        {
            OnCustomPrecisionChanged(CustomPrecision);
        }
        else
        {
            ClearIssues(nameof(CustomPrecision));
        }
        OnStateChanged();
    }
    
    /// <summary>
    /// The state of the workspace optimizer settings
    /// </summary>
    private record State(bool UsePreviousAsSeeds, bool CalculateCovariance, string ProfileLikelihoodPrecision);
}
