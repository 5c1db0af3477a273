/*
 * Grades a validation issue as None, Warning or Error, with underlying values 0 to 2.
 */
namespace WELROREL.User.Desktop.Adapters;

public enum ValidationIssueSeverity
{
    None,
    Warning,
    Error
}
