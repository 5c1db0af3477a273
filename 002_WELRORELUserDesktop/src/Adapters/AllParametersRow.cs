/*
 * Editable row that mirrors one ModelParameter: seven observable properties hold its fields, and
 * the RowBase overrides copy them into a new item, into an existing item, or back from one. Each
 * generated property setter calls its OnXChanging hook before storing the value, and each hook
 * hands UpdateItemProperty a setter that writes the incoming value to the item. CurrentState
 * captures all seven values in a private State record and restores them by assigning that record
 * back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace WELROREL.User.Desktop.Adapters;

public partial class AllParametersRow : RowBase<ModelParameter>
{
    /// <summary>
    /// Kept only so that CreateItem can pass it to the ModelParameter constructor.
    /// </summary>
    private readonly IMessenger messenger;

    /// <summary>
    /// Starts with empty Name and Documentation and the default generic seed; ParameterType and the
    /// three confidence flags keep their type defaults.
    /// </summary>
    public AllParametersRow(IMessenger messenger) : base()
    {
        this.messenger = messenger;
        Name = string.Empty;
        Seed = ModelParameter.DefaultGenericSeed;
        Documentation = string.Empty;
    }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial ParameterType ParameterType { get; set; }

    [ObservableProperty]
    public partial string Seed { get; set; }

    [ObservableProperty]
    public partial bool CalculateConfidence01 { get; set; }

    [ObservableProperty]
    public partial bool CalculateConfidence05 { get; set; }

    [ObservableProperty]
    public partial bool CalculateConfidence10 { get; set; }

    [ObservableProperty]
    public partial string Documentation { get; set; }

    /// <summary>
    /// The getter builds a new snapshot on each call; the setter deconstructs a State positionally,
    /// so any other object throws InvalidCastException, and each assignment runs through the
    /// generated setters and their Changing hooks.
    /// </summary>
    public override object CurrentState
    {
        get => new State(
            Name,
            ParameterType,
            Seed,
            CalculateConfidence01,
            CalculateConfidence05,
            CalculateConfidence10,
            Documentation);
        set => (Name, ParameterType, Seed, CalculateConfidence01, CalculateConfidence05, CalculateConfidence10, Documentation) = (State)value;
    }

    /// <summary>
    /// Name goes through the constructor and the remaining fields through the object initializer.
    /// </summary>
    protected override ModelParameter CreateItem() => new(messenger, Name)
    {
        ParameterType = ParameterType,
        Seed = Seed,
        CalculateConfidence01 = CalculateConfidence01,
        CalculateConfidence05 = CalculateConfidence05,
        CalculateConfidence10 = CalculateConfidence10,
        Documentation = Documentation
    };

    /// <summary>
    /// These assignments also run the Changing hooks, so each one passes its value on through
    /// UpdateItemProperty.
    /// </summary>
    protected override void ResetFromItem(ModelParameter item)
    {
        Name = item.Name;
        ParameterType = item.ParameterType;
        Seed = item.Seed;
        CalculateConfidence01 = item.CalculateConfidence01;
        CalculateConfidence05 = item.CalculateConfidence05;
        CalculateConfidence10 = item.CalculateConfidence10;
        Documentation = item.Documentation;
    }

    protected override void UpdateItem(ModelParameter item)
    {
        item.Name = Name;
        item.ParameterType = ParameterType;
        item.Seed = Seed;
        item.CalculateConfidence01 = CalculateConfidence01;
        item.CalculateConfidence05 = CalculateConfidence05;
        item.CalculateConfidence10 = CalculateConfidence10;
        item.Documentation = Documentation;
    }

    /// <summary>
    /// Refreshes one property by name; a name outside these seven is ignored.
    /// </summary>
    protected override void UpdatePropertyFromItem(string propertyName, ModelParameter item)
    {
        switch (propertyName)
        {
            case nameof(Name): Name = item.Name; break;
            case nameof(ParameterType): ParameterType = item.ParameterType; break;
            case nameof(Seed): Seed = item.Seed; break;
            case nameof(CalculateConfidence01): CalculateConfidence01 = item.CalculateConfidence01; break;
            case nameof(CalculateConfidence05): CalculateConfidence05 = item.CalculateConfidence05; break;
            case nameof(CalculateConfidence10): CalculateConfidence10 = item.CalculateConfidence10; break;
            case nameof(Documentation): Documentation = item.Documentation; break;
        }
    }

    /// <summary>
    /// Generated setters call these only when the new value differs from the current one, and
    /// before it is stored, so the item receives the incoming value.
    /// </summary>
    partial void OnNameChanging(string value) => UpdateItemProperty(item => item.Name = value);
    partial void OnParameterTypeChanging(ParameterType value) => UpdateItemProperty(item => item.ParameterType = value);
    partial void OnSeedChanging(string value) => UpdateItemProperty(item => item.Seed = value);
    partial void OnCalculateConfidence01Changing(bool value) => UpdateItemProperty(item => item.CalculateConfidence01 = value);
    partial void OnCalculateConfidence05Changing(bool value) => UpdateItemProperty(item => item.CalculateConfidence05 = value);
    partial void OnCalculateConfidence10Changing(bool value) => UpdateItemProperty(item => item.CalculateConfidence10 = value);
    partial void OnDocumentationChanging(string value) => UpdateItemProperty(item => item.Documentation = value);

    /// <summary>
    /// Its positional order must match the tuple in the CurrentState setter.
    /// </summary>
    private record State(
        string Name,
        ParameterType ParameterType,
        string Seed,
        bool CalculateConfidence01,
        bool CalculateConfidence05,
        bool CalculateConfidence10,
        string Documentation);
}
