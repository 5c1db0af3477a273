/*
 * Combines the ShouldWarn values of its ExitWarning items into one binding on a window's
 * ExitCommandBinding.HasWarnings property, which is true when any item warns. Attach builds a
 * MultiBinding with one child binding per current item, and any change to the collection detaches
 * and re-attaches the held window so the binding follows the items.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;
public class ExitWarningCollection : FreezableCollection<ExitWarning> {
	private Window? window;

	public ExitWarningCollection() {
		((INotifyCollectionChanged)this).CollectionChanged += (_, e) => {
			if (window != null) {
				// Kept locally because Detach clears the field before Attach sets it again.
				var attachedWindow = window;
				Detach(attachedWindow);
				Attach(attachedWindow);
			}
		};
	}

	public void Attach(Window window) {
		this.window = window;
		var multiBinding = new MultiBinding {
			Converter = new BooleanOrConverter()
		};
		foreach (var warning in this) {
			multiBinding.Bindings.Add(new Binding(ExitWarning.ShouldWarnProperty.Name) {
				Source = warning
			});
		}
		BindingOperations.SetBinding(this.window, ExitCommandBinding.HasWarningsProperty, multiBinding);
	}

	public void Detach(Window window) {
		if (this.window == window) {
			BindingOperations.ClearBinding(this.window, ExitCommandBinding.HasWarningsProperty);
			this.window = null;
		}
	}

	protected override Freezable CreateInstanceCore() {
		return new ExitWarningCollection();
	}

	class BooleanOrConverter : IMultiValueConverter {
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			// Unset or non-bool values count as false, so an empty collection yields false.
			return values.Any(v => v is bool b && b);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			return null;
		}
	}
}
