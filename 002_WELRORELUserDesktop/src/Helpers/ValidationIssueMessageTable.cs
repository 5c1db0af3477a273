using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using WELROREL.User.Desktop.Adapters;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// XAML-friendly list of code and message pairs. As a converter it turns an issue into its
/// message, with the issue's Data as the format values.
/// </summary>
public class ValidationIssueMessageTable : FreezableCollection<ValidationIssueMessage>, IValueConverter
{
    /// <summary>
    /// Throws if no entry matches the issue's code, like ValidationErrorMessage does for its keys.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var issue = (WorkspaceValidationIssue)value;
        return string.Format(this.First(m => m.Code == issue.Code).Message, issue.Data);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Same reason as the item type: clones must keep this collection type.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new ValidationIssueMessageTable();
}
