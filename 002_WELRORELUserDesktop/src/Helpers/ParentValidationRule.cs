/*
 * Validates a binding group's first item by passing it to the data context of the nearest ancestor
 * ItemsControl, when that context implements IValidateChild.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WELROREL.User.Desktop.Adapters;

namespace WELROREL.User.Desktop.Helpers;

public class ParentValidationRule : ValidationRule
{
  public ValidationErrorMessage? ErrorMessage { get; set; }

  public override ValidationResult Validate(object value, CultureInfo cultureInfo)
  {
    if (value is BindingGroup group &&
        TreeHelper.FindParentOrDefault<ItemsControl>(group.Owner) is {DataContext: IValidateChild validatee})
      try
      {
        validatee.Validate(group.Items[0]);
        return ValidationResult.ValidResult;
      }
      catch (ValidationException ve)
      {
        if (ErrorMessage is not null)
          ErrorMessage.Show(TreeHelper.FindParentOrDefault<Window>(group.Owner), null, ve);
        return new ValidationResult(false, ve);
      }

    // Reached when the value is not a BindingGroup or no ancestor ItemsControl has such a data
    // context; the result is invalid with no error content.
    return new ValidationResult(false, null);
  }
}
