/*
 * Base for Freezable items that produce a value from a parameter.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;
public abstract class FormatItemBase : Freezable {
	public abstract object GetFormatValue(object parameter);
}
