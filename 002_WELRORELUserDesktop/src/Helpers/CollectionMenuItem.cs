using System.Windows;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Menu entry that stands for a whole bound collection. It puts a CollectionContainer into the
/// composite menu instead of itself.
/// </summary>
public class CollectionMenuItem : CompositeMenuItem
{
	public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
		nameof(ItemsSource),
		typeof(object),
		typeof(CollectionMenuItem),
		new PropertyMetadata(null, ItemsSourcePropertyChanged));

	/// <summary>
	/// One container for the item's lifetime, so a menu built before ItemsSource is bound sees the
	/// bound collection once it arrives.
	/// </summary>
	private readonly CollectionContainer container = new();

	public object ItemsSource
	{
		get => GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}

	public override object ToCompositeCollectionItem() => container;

	protected override Freezable CreateInstanceCore() => new CollectionMenuItem();

	private static void ItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is CollectionMenuItem m)
		{
			BindingOperations.SetBinding(m.container, CollectionContainer.CollectionProperty, new Binding()
			{
				Source = e.NewValue
			});
		}
	}
}
