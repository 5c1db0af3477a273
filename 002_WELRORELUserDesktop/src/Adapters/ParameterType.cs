/*
 * Lists the parameter kinds: Generic, Fixed and Abundance.
 */
namespace WELROREL.User.Desktop.Adapters;

public enum ParameterType
{
    Generic,
    Fixed,
    Abundance
}
