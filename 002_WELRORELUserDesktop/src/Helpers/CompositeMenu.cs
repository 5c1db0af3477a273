/*
 * Lets a MenuItem's submenu mix fixed entries with a bound collection. Each CompositeMenuItem in
 * the attached Items collection becomes one CompositeCollection entry. That collection becomes the
 * menu's ItemsSource, together with a template selector. The menu is rebuilt on every change to
 * the collection, and setting Items to null clears these submenu settings again.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

public static class CompositeMenu
{
	public static readonly DependencyProperty ItemsProperty = DependencyProperty.RegisterAttached(
		"ItemsInternal",
		typeof(FreezableCollection<CompositeMenuItem>),
		typeof(CompositeMenu),
		new PropertyMetadata(null, ItemsPropertyChanged));

	/// <summary>
	/// Reading creates and stores an empty collection, so XAML can fill it.
	/// </summary>
	public static FreezableCollection<CompositeMenuItem> GetItems(MenuItem target)
	{
		var items = (FreezableCollection<CompositeMenuItem>)target.GetValue(ItemsProperty);

		if (items == null)
		{
			items = [];
			SetItems(target, items);
		}

		return items;
	}

	public static void SetItems(MenuItem target, FreezableCollection<CompositeMenuItem> value)
	{
		target.SetValue(ItemsProperty, value);
	}

	private static void ItemsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is MenuItem subMenu)
		{
			if (e.NewValue == null)
			{
				subMenu.ItemsSource = null;
				subMenu.UsesItemContainerTemplate = false;
				subMenu.ItemContainerTemplateSelector = null;
			}
			else if (e.NewValue is FreezableCollection<CompositeMenuItem> items)
			{
				// XAML adds the items after GetItems has stored the empty collection, so the menu
				// is built again whenever the collection changes.
				((INotifyCollectionChanged)items).CollectionChanged += (_, _) => BuildMenu(subMenu, items);
				BuildMenu(subMenu, items);
			}
		}
	}

	private static void BuildMenu(MenuItem subMenu, FreezableCollection<CompositeMenuItem> items)
	{
		var newCollection = new CompositeCollection();
		foreach (var item in items.Select(i => i.ToCompositeCollectionItem()))
			newCollection.Add(item);

		// The template of the single CollectionMenuItem displays the items of its bound
		// collection. More than one CollectionMenuItem makes SingleOrDefault throw, and none
		// leaves the default null.
		var defaultTemplate = items.SingleOrDefault(i => i is CollectionMenuItem)?.Template;

		subMenu.ItemsSource = newCollection;
		subMenu.UsesItemContainerTemplate = true;
		subMenu.ItemContainerTemplateSelector = new CompositeTemplateSelector(defaultTemplate);
	}

	private class CompositeTemplateSelector : ItemContainerTemplateSelector
	{
		private DataTemplate defaultTemplate;

		public CompositeTemplateSelector(DataTemplate defaultTemplate)
		{
			this.defaultTemplate = defaultTemplate;
		}

		public override DataTemplate SelectTemplate(object item, ItemsControl parentItemsControl)
		{
			// Fixed entries carry their own Template; anything else came from a bound collection
			// and gets the default.
			if (item is CompositeMenuItem i) return i.Template;

			return defaultTemplate;
		}
	}
}
