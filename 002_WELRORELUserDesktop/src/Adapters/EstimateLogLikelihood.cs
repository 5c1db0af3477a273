/*
 * Holds a named log-likelihood value whose properties are set once in the constructor and can only
 * be read from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace WELROREL.User.Desktop.Adapters
{
    public partial class EstimateLogLikelihood : ObservableObject
    {
        [ObservableProperty]
        public partial string Name { get; private set; }
        [ObservableProperty]
        public partial double LogLikelihood { get; private set; }

        public EstimateLogLikelihood(string name, double logLikelihood)
        {
            Name = name;
            LogLikelihood = logLikelihood;
        }
    }
}
