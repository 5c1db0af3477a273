/*
 * Pairs a named estimate with a standard error that can be filled in later through its public
 * setter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class EstimateValue : ObservableObject
{
    [ObservableProperty] public partial string Name { get; private set; }
    [ObservableProperty] public partial double Estimate { get; private set; }
    [ObservableProperty] public partial double StandardError { get; set; }

    public EstimateValue(string name, double estimate)
    {
        this.Name = name;
        this.Estimate = estimate;
        // NaN marks the error as not yet known.
        this.StandardError = double.NaN;
    }
}
