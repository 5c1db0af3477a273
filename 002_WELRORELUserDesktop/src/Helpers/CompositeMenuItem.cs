/*
 * Base for CompositeMenu submenu entries, whose XAML content is the DataTemplate used to display
 * them.
 */
using System.Windows;
using System.Windows.Markup;

namespace WELROREL.User.Desktop.Helpers;

[ContentProperty(nameof(Template))]
public abstract class CompositeMenuItem : Freezable
{
	public static readonly DependencyProperty TemplateProperty = DependencyProperty.Register(
		nameof(Template),
		typeof(System.Windows.DataTemplate),
		typeof(CompositeMenuItem),
		new PropertyMetadata(null));

	public System.Windows.DataTemplate Template
	{
		get => (System.Windows.DataTemplate)GetValue(TemplateProperty);
		set => SetValue(TemplateProperty, value);
	}

	/// <summary>
	/// By default the item itself goes into the CompositeCollection, so the selector finds its
	/// Template.
	/// </summary>
	public virtual object ToCompositeCollectionItem() => this;
}
