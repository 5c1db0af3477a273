/*
 * Format item that supplies its Source value, usually bound, and ignores the command parameter.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public class DataFormatItem : FormatItemBase
{
	public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
		nameof(Source),
		typeof(object),
		typeof(DataFormatItem),
		new PropertyMetadata(null));

	public object Source
	{
		get => GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	/// <summary>
	/// The value is whatever Source holds when the confirmation dialog asks for it.
	/// </summary>
	public override object GetFormatValue(object parameter) => Source;

	protected override Freezable CreateInstanceCore() => new DataFormatItem();
}
