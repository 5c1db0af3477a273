/*
 * Holds one parameter's profile-likelihood result for display: the estimate, its lower and upper
 * bounds at level Alpha, and the precision used. The observable setters are private, so every
 * value is fixed once the constructor has run.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

public partial class EstimateProfileLikelihood : ObservableObject
{
    [ObservableProperty] public partial string Name { get; private set; }
    [ObservableProperty] public partial double Alpha { get; private set; }
    [ObservableProperty] public partial double Estimate { get; private set; }
    [ObservableProperty] public partial double LowerBound { get; private set; }
    [ObservableProperty] public partial double UpperBound { get; private set; }

    public EstimateProfileLikelihood(string name, double alpha, double estimate, double lowerBound, double upperBound, double precision)
    {
        this.Name = name;
        this.Alpha = alpha;
        this.Estimate = estimate;
        this.LowerBound = lowerBound;
        this.UpperBound = upperBound;
        this.Precision = precision;
    }

    /// <summary>
    /// This is a plain get-only property, so unlike the other values it raises no change
    /// notification.
    /// </summary>
    public double Precision { get; }
}
