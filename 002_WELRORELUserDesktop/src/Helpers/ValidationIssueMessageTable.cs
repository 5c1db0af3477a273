using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// XAML-friendly list of code and message pairs.
/// </summary>
public class ValidationIssueMessageTable : FreezableCollection<ValidationIssueMessage>
{
    /// <summary>
    /// Same reason as the item type: clones must keep this collection type.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new ValidationIssueMessageTable();
}
