namespace WELROREL.User.Desktop.Properties;

/// <summary>
/// Message keys of the errors that UserApplication raises; App.xaml holds their text in
/// ValidationErrorMessage under the same names.
/// </summary>
internal static class Strings
{
    public const string UnknownFileFormat = "The file's format is not known.";

    public const string ParameterNotFound = "There is no parameter named {0}.";

    public const string ConvenienceFunctionNotFound = "There is no convenience function named {0}.";

    public const string LikelihoodNotFound = "There is no likelihood named {0}.";

    public const string UnknownLink = "The link {0} leads nowhere.";
}
