/*
 * Holds one category's observed count, expected value and Anscombe residual as a bindable row; the
 * setters are private, so the values are set only by the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class EstimateResidual : ObservableObject
{
    [ObservableProperty] public partial string Category { get; private set; }
    /// <summary>
    /// It is a uint, so a negative count cannot be stored.
    /// </summary>
    [ObservableProperty] public partial uint Observed { get; private set; }
    [ObservableProperty] public partial double Expected { get; private set; }
    [ObservableProperty] public partial double AnscombeResidual { get; private set; }

    public EstimateResidual(string category, uint observed, double expected, double anscombeResidual)
    {
        this.Category = category;
        this.Observed = observed;
        this.Expected = expected;
        this.AnscombeResidual = anscombeResidual;
    }
}
