/*
 * Wraps an immutable DataParameter record for editing. Each property setter replaces the whole
 * record with a `with` copy, runs any check for that field, then calls OnStateChanged so the base
 * class compares the new record with the saved one to set NeedsSaving. Validation issues are keyed
 * by property name: Seed must parse as a double for Generic and as a uint for Abundance, and
 * FixedValue must parse as a double for Fixed. Changing the type clears the check that no longer
 * applies and re-runs the one that does. ToData hands back the current record.
 */
using System.Collections.ObjectModel;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Model;
using WELROREL.User.Desktop.Model.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Adapter that wraps a <see cref="DataParameter"/> 
/// </summary>
public partial class ModelParameter : ObservableIssueProvider, IDocumentSource, ISearchable
{
    public const string DefaultGenericSeed = "0.5";
    public const string DefaultAbundanceSeed = "100";


    private DataParameter data;

    /// <summary>
    /// A new parameter starts from the default Generic record with seed "0.5", used both as the
    /// saved baseline and as the current data.
    /// </summary>
    public ModelParameter(IMessenger messenger, string name) : base(messenger, GetDefaultWithName(name))
    {
        data = GetDefaultWithName(name);
    }

    public ModelParameter(IMessenger messenger, DataParameter parameter) : base(messenger, parameter)
    {
        data = parameter;
    }

    public string Type => "Parameter";

    public string Identifier => Name;

    public bool CanClose => true;

    public DocumentFragment CurrentFragment => new(this);



    public string Name
    {
        get => data.Name;
        // SetProperty runs the callback and raises PropertyChanged only when the new value differs
        // from the current one.
        set => SetProperty(data.Name, value, v =>
        {
            data = data with { Name = v };
            OnStateChanged();
        });
    }

    public ParameterType ParameterType
    {
        get => data.Type;
        set => SetProperty(data.Type, value, v =>
        {
            data = data with { Type = v };
            // The record is replaced first, so the checks read the new type through ParameterType.
            OnParameterTypeChanged(v);
            OnStateChanged();
        });
    }

    public string Seed
    {
        get => data.Seed;
        set => SetProperty(data.Seed, value, v =>
        {
            data = data with { Seed = v };
            OnSeedChanged(v);
            OnStateChanged(); 
        });
    }
    public string FixedValue
    {
        get => data.Value;
        set => SetProperty(data.Value, value, v =>
        {
            data = data with { Value = v };
            OnFixedValueChanged(v);
            OnStateChanged();
        });
    }

    public bool CalculateConfidence01
    {
        get => data.Confidence.CalculateConfidence01;
        // The flags sit inside the nested Confidence record, so both levels are copied with
        // `with`.
        set => SetProperty(data.Confidence.CalculateConfidence01, value, v => 
        { 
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
    /// Neither reference list is part of CurrentState, so adding or removing references does not
    /// change NeedsSaving.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<ModelReference<ModelConvenienceFunction>> ConvenienceFunctionReferences { get; private set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<ModelReference<LikelihoodCategory>> LikelihoodCategoryReferences { get; private set; } = [];

    public bool IsEstimable => ParameterType != ParameterType.Fixed;

    protected override object? CurrentState => data;

    public void OnClose()
    { 
    }

    /// <summary>
    /// string.Contains is an ordinal, case-sensitive match, and an empty search matches every
    /// parameter.
    /// </summary>
    public bool Match(string search)
    {
        return MatchesName(search) || MatchesDocumentation(search);

        bool MatchesName(string search)
        {
            return Name.Contains(search);
        }

        bool MatchesDocumentation(string search)
        {
            return Documentation.Contains(search);
        }
    }

    /// <summary>
    /// Walks back from the end to the last non-digit and increments the numeric suffix, or appends
    /// 2 if there is none: "Param" becomes "Param2", and "Param09" becomes "Param10". A name that
    /// is empty or all digits is left unchanged, and a suffix too large for int makes int.Parse
    /// throw. No other names are checked.
    /// </summary>
    public void RenameUnique()
    {
        for (int i = Name.Length; i > 0; i--)
        {
            if (!char.IsDigit(Name[i - 1]))
            {
                Name = i == Name.Length ?
                    $"{Name}2" :
                    $"{Name[..i]}{int.Parse(Name[i..]) + 1}";
                return;
            }
        }
    }

    public void AddReference(ModelReference<ModelConvenienceFunction> reference)
    {
        ConvenienceFunctionReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<ModelConvenienceFunction> reference)
    {
        ConvenienceFunctionReferences.Remove(reference);
    }

    public void AddReference(ModelReference<LikelihoodCategory> reference)
    {
        LikelihoodCategoryReferences.Add(reference);
    }

    public void RemoveReference(ModelReference<LikelihoodCategory> reference)
    {
        LikelihoodCategoryReferences.Remove(reference);
    }

    public DataParameter ToData()
    {
        return data;
    }

    /// <summary>
    /// A static function that generates default parameter data
    /// </summary>
    private static DataParameter GetDefaultWithName(string name)
    {
        return new DataParameter(name, ParameterType.Generic, DefaultGenericSeed, string.Empty, DataConfidenceIntervals.DefaultValue, string.Empty);
    }

    /// <summary>
    /// For example, switching from Generic with seed "0.5" to Abundance first adds an Abundance
    /// seed issue at the OnSeedChanged call. Setting Seed to "100" then re-enters the Seed setter,
    /// which clears that issue. Any seed other than the two defaults is kept as it is.
    /// </summary>
    private void OnParameterTypeChanged(ParameterType value)
    {
        // Clear Issues
        if (value == ParameterType.Fixed)
        {
            ClearIssues(nameof(Seed));
            OnFixedValueChanged(FixedValue);
        }
        else
        {
            ClearIssues(nameof(FixedValue));
            OnSeedChanged(Seed);
        }

        if (value == ParameterType.Abundance && Seed == DefaultGenericSeed)
        {
            Seed = DefaultAbundanceSeed;
        }
        else
        {
            if (value == ParameterType.Generic && Seed == DefaultAbundanceSeed)
            {
                Seed = DefaultGenericSeed;
            }
        }
    }

    private void OnSeedChanged(string value)
    {
        ClearIssues(nameof(Seed));

        // Generic accepts any double text, such as "0.5" or "1e3". Abundance needs an unsigned
        // whole number, so "0.5" and "-1" both fail. Fixed parameters get no seed issue.
        if (ParameterType == ParameterType.Generic && !double.TryParse(value, out double _))
        {
            AddIssue(nameof(Seed), WorkspaceValidationIssue.InvalidGenericParameterSeed(this));
        }
        else
        {
            if (ParameterType == ParameterType.Abundance && !uint.TryParse(value, out uint _))
            {
                AddIssue(nameof(Seed), WorkspaceValidationIssue.InvalidAbundanceParameterSeed(this));
            }
        }
    }

    /// <summary>
    /// For types other than Fixed this only clears the issue.
    /// </summary>
    private void OnFixedValueChanged(string value)
    {
        ClearIssues(nameof(FixedValue));

        if (ParameterType == ParameterType.Fixed && !double.TryParse(value, out double _))
        {
            AddIssue(nameof(FixedValue), WorkspaceValidationIssue.InvalidFixedParameterValue(this));
        }
    }
}
