namespace WELROREL.User.Desktop.Properties;

/// <summary>
/// Message keys of the errors that UserApplication raises; App.xaml holds their text in
/// ValidationErrorMessage under the same names.
/// </summary>
internal static class Strings
{
    public const string UnknownFileFormat = nameof(UnknownFileFormat);

    public const string ParameterNotFound = nameof(ParameterNotFound);

    public const string ConvenienceFunctionNotFound = nameof(ConvenienceFunctionNotFound);

    public const string LikelihoodNotFound = nameof(LikelihoodNotFound);

    public const string UnknownLink = nameof(UnknownLink);
}
