using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Converts the stored window state text ("normal", "minimized", "maximized", as
/// Data/DataWindowState writes it) to a WindowState and back.
/// </summary>
public class WindowStateConverter : IValueConverter
{
	/// <summary>
	/// The text is read ignoring case; anything else gives Normal.
	/// </summary>
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
		Enum.TryParse(value as string, true, out WindowState state) ? state : WindowState.Normal;

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
		value.ToString()!.ToLowerInvariant();
}
