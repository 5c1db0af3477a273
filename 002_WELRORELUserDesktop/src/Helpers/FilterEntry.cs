/*
 * Holds one description and extension-pattern pair of a file dialog filter, declared in XAML.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;
public class FilterEntry : Freezable {
	public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
		nameof(Description),
		typeof(string),
		typeof(FilterEntry),
		new PropertyMetadata()
		);

	public static readonly DependencyProperty ExtensionProperty = DependencyProperty.Register(
		nameof(Extension),
		typeof(string),
		typeof(FilterEntry),
		new PropertyMetadata()
		);

	public string Description {
		get => (string)GetValue(DescriptionProperty);
		set => SetValue(DescriptionProperty, value);
	}

	public string Extension {
		get => (string)GetValue(ExtensionProperty);
		set => SetValue(ExtensionProperty, value);
	}

	/// <summary>
	/// Gives the pair as one filter-string segment, e.g. Images and *.png;*.jpg give
	/// Images|*.png;*.jpg; a null part becomes empty text, leaving just the bar.
	/// </summary>
	public override string ToString() {
		return $"{Description}|{Extension}";
	}

	protected override Freezable CreateInstanceCore() {
		return new FilterEntry();
	}
}
