/*
 * Attached property that hosts a CommandBindingCollection on a UIElement. GetBindings creates and
 * stores an empty collection on first read, so XAML can add bindings to it. Each replacement
 * detaches the old collection from the element and attaches the new one.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public static class Command
{
	public static readonly DependencyProperty BindingsProperty = DependencyProperty.RegisterAttached(
		"Bindings",
		typeof(CommandBindingCollection),
		typeof(Command),
		new PropertyMetadata(null, BindingsPropertyChanged));

	public static CommandBindingCollection GetBindings(UIElement element)
	{
		var bindings = (CommandBindingCollection)element.GetValue(BindingsProperty);

		if (bindings == null)
		{
			bindings = [];
			SetBindings(element, bindings);
		}

		return bindings;
	}

	public static void SetBindings(UIElement element, CommandBindingCollection value)
	{
		element.SetValue(BindingsProperty, value);
	}

	private static void BindingsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var element = (UIElement)d;

		if (e.OldValue is CommandBindingCollection oldBindings)
		{
			oldBindings.Detach(element);
		}

		if (e.NewValue is CommandBindingCollection newBindings)
		{
			newBindings.Attach(element);
		}
	}
}
