/*
 * A menu entry whose template is a lone Separator styled with the application's menu separator
 * style, sealed once built.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

public class SeparatorItem : CompositeMenuItem
{
	public SeparatorItem()
	{
		FrameworkElementFactory element = new(typeof(Separator));
		element.SetValue(FrameworkElement.StyleProperty, Application.Current.TryFindResource(MenuItem.SeparatorStyleKey));
		Template = new DataTemplate()
		{
			VisualTree = element
		};
		Template.Seal();
	}

	protected override Freezable CreateInstanceCore()
	{
		return new SeparatorItem();
	}
}
