using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AvalonDock;
using AvalonDock.Controls;

namespace WELROREL.User.Desktop.Helpers;
/// <summary>
/// Attached properties for focus handling. The static class handlers see keyboard focus and unload
/// events for every element in the application.
/// </summary>
public static class FocusHelper {
	/// <summary>
	/// Specifies whether the focus should be set on the first focusable element in the Window.
	/// </summary>
	public static readonly DependencyProperty FocusFirstProperty = DependencyProperty.RegisterAttached(
		"FocusFirst",
		typeof(bool),
		typeof(FocusHelper),
		new PropertyMetadata(false, FocusFirstPropertyChanged));

	/// <summary>
	/// Defines a command which is executed when the target focus is lost.
	/// </summary>
	public static readonly DependencyProperty LostFocusCommandProperty = DependencyProperty.RegisterAttached(
		"LostFocusCommand",
		typeof(ICommand),
		typeof(FocusHelper),
		new PropertyMetadata(null, LostFocusCommandPropertyChanged));

	/// <summary>
	/// The parameter which is passed to the command. This can be any object.
	/// </summary>
	public static readonly DependencyProperty LostFocusCommandParameterProperty = DependencyProperty.RegisterAttached(
		"LostFocusCommandParameter",
		typeof(object),
		typeof(FocusHelper),
		new PropertyMetadata(null));

	/// <summary>
	/// Specifies whether the item should automatically select all when focus is on it.
	/// </summary>
	public static readonly DependencyProperty SelectAllOnFocusProperty = DependencyProperty.RegisterAttached(
		"SelectAllOnFocus",
		typeof(bool),
		typeof(FocusHelper),
		new PropertyMetadata(false, SelectAllOnFocusPropertyChanged));

	/// <summary>
	/// Specifies whether keyboard focus should be managed.
	/// </summary>
	public static readonly DependencyProperty RestoreFocusOnUnloadProperty = DependencyProperty.RegisterAttached(
		"RestoreFocusOnUnload",
		typeof(bool),
		typeof(FocusHelper),
		new PropertyMetadata(false, RestoreFocusOnUnloadPropertyChanged));

	/// <summary>
	/// Defines an element which should receive focus whenever the target element loses focus.
	/// </summary>
	public static readonly DependencyProperty RestoreFocusToProperty = DependencyProperty.RegisterAttached(
		"RestoreFocusTo",
		typeof(UIElement),
		typeof(FocusHelper),
		new PropertyMetadata(null, RestoreFocusToPropertyChanged));

	public static readonly DependencyProperty TrackDockableFocusProperty = DependencyProperty.RegisterAttached(
		"TrackDockableFocus",
		typeof(bool),
		typeof(FocusHelper),
		new PropertyMetadata(false, TrackDockableFocusPropertyChanged));

	/// <summary>
	/// Per window, the focusable chain from the last focused element up to the window, nearest
	/// first. Only windows with RestoreFocusOnUnload have an entry.
	/// </summary>
	private static readonly Dictionary<Window, List<FrameworkElement>> WindowFocusStacks = [];

	/// <summary>
	/// Runs once, on first use of the type; from then on every UIElement and FrameworkElement goes
	/// through these handlers.
	/// </summary>
	static FocusHelper() {
		EventManager.RegisterClassHandler(
			typeof(UIElement),
			UIElement.PreviewGotKeyboardFocusEvent,
			new KeyboardFocusChangedEventHandler(UIElementPreviewGotKeyboardFocus));
		EventManager.RegisterClassHandler(
			typeof(FrameworkElement),
			FrameworkElement.UnloadedEvent,
			new RoutedEventHandler(FrameworkElementUnloaded));
	}

	public static bool GetFocusFirst(Window target) => (bool)target.GetValue(FocusFirstProperty);

	public static void SetFocusFirst(Window target, bool value) => target.SetValue(FocusFirstProperty, value);

	public static ICommand? GetLostFocusCommand(UIElement target) => (ICommand?)target.GetValue(LostFocusCommandProperty);

	public static void SetLostFocusCommand(UIElement target, ICommand? value) => target.SetValue(LostFocusCommandProperty, value);

	public static object? GetLostFocusCommandParameter(UIElement target) => target.GetValue(LostFocusCommandParameterProperty);

	public static void SetLostFocusCommandParameter(UIElement target, object? value) =>
		target.SetValue(LostFocusCommandParameterProperty, value);

	public static bool GetSelectAllOnFocus(TextBox target) => (bool)target.GetValue(SelectAllOnFocusProperty);

	public static void SetSelectAllOnFocus(TextBox target, bool value) =>
		target.SetValue(SelectAllOnFocusProperty, value);

	public static bool GetRestoreFocusOnUnload(Window target) => (bool)target.GetValue(RestoreFocusOnUnloadProperty);

	public static void SetRestoreFocusOnUnload(Window target, bool value) =>
		target.SetValue(RestoreFocusOnUnloadProperty, value);

	public static UIElement? GetRestoreFocusTo(UIElement target) => (UIElement?)target.GetValue(RestoreFocusToProperty);

	public static void SetRestoreFocusTo(UIElement target, UIElement? value) =>
		target.SetValue(RestoreFocusToProperty, value);

	public static bool GetTrackDockableFocus(DockingManager target) => (bool)target.GetValue(TrackDockableFocusProperty);

	public static void SetTrackDockableFocus(DockingManager target, bool value) =>
		target.SetValue(TrackDockableFocusProperty, value);

	private static void FocusFirstPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is Window window) {
			if (e.NewValue is true)
				window.Loaded += (_, _) => {
					window.MoveFocus(new(FocusNavigationDirection.First));
				};
		}
	}

	private static void LostFocusCommandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is UIElement element) {
			// The handler is shared and static, so replacing one command with another keeps
			// exactly one subscription.
			if (e.OldValue is not null)
				element.LostFocus -= ElementLostFocus;

			if (e.NewValue is not null)
				element.LostFocus += ElementLostFocus;
		}
	}

	private static void ElementLostFocus(object sender, RoutedEventArgs e) {
		// LostFocus bubbles, so an ancestor with a command of its own sees it too; only the element
		// that actually lost focus (e.Source) runs its command, once.
		if (e.Source == sender && e.Source is UIElement element) GetLostFocusCommand(element)?.Execute(GetLostFocusCommandParameter(element));
	}

	private static void SelectAllOnFocusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is TextBox textBox) {
			if (e.NewValue is true) {
				textBox.GotKeyboardFocus += SelectAllText;
				// An already focused box won't raise GotKeyboardFocus again, so select now, or
				// once initialisation finishes.
				if (textBox.IsKeyboardFocused) {
					if (textBox.IsInitialized) {
						SelectAllText(textBox, new());
					} else {
						textBox.Initialized += (_, _) => { SelectAllText(textBox, new()); };
					}
				}
			} else {
				textBox.GotKeyboardFocus -= SelectAllText;
			}
		}
	}

	private static void SelectAllText(object sender, RoutedEventArgs e) {
		if (sender is TextBox textBox) textBox.SelectAll();
	}

	private static void RestoreFocusOnUnloadPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is Window window) {
			if (e.NewValue is true) {
				// Guard against throwing on a duplicate key when an entry already exists.
				if (!WindowFocusStacks.ContainsKey(window)) WindowFocusStacks.Add(window, []);
				// A closed window's entry is dropped, so the static dictionary does not keep it alive.
				window.Closed += (_, _) => WindowFocusStacks.Remove(window);
			} else {
				WindowFocusStacks.Remove(window);
			}
		}
	}

	/// <summary>
	/// The preview event fires before focus moves, so the stack is rebuilt for the incoming element
	/// and replaces the previous one.
	/// </summary>
	private static void UIElementPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
		var frameworkElementStack = new List<FrameworkElement>();
		var current = e.Source as DependencyObject;
		// The focused element comes first if it is focusable, then its focusable ancestors. If the
		// walk ends without reaching a Window, nothing is recorded.
		while (current is not null and not Window) {
			if (current is FrameworkElement element && element.Focusable) frameworkElementStack.Add(element);

			current = TreeHelper.GetVisualOrLogicalParent(current);
		}

		//	Manage the focus stack only for marked windows
		if (current is Window window && GetRestoreFocusOnUnload(window)) WindowFocusStacks[window] = frameworkElementStack;
	}

	private static void FrameworkElementUnloaded(object sender, RoutedEventArgs e) {
		// Acts only when the element being unloaded is the one that holds keyboard focus.
		if (Keyboard.FocusedElement == sender) {
			var frameworkElementStack = FindElementInFocusStack(sender as FrameworkElement);
			if (frameworkElementStack is not null)
				foreach (var frameworkElement in frameworkElementStack) {
					// Entries that are no longer loaded are skipped, so focus lands on the nearest
					// one still in the tree.
					if (frameworkElement.IsLoaded) {
						Keyboard.Focus(frameworkElement);

						return;
					}
				}
		}
	}

	private static List<FrameworkElement>? FindElementInFocusStack(FrameworkElement? frameworkElement) {
		if (frameworkElement is null) return null;

		// The first window stack that contains the element wins.
		foreach (var frameworkElementStack in WindowFocusStacks.Values)
			if (frameworkElementStack.Contains(frameworkElement))
				return frameworkElementStack;

		return null;
	}

	private static void RestoreFocusToPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is UIElement element) {
			// Subscribe only on null/non-null transitions; switching targets keeps the single
			// subscription, and RestoreFocus reads the current value.
			if (e.OldValue is not null && e.NewValue is null) element.LostFocus -= RestoreFocus;

			if (e.OldValue is null && e.NewValue is not null) element.LostFocus += RestoreFocus;
		}
	}

	private static void RestoreFocus(object sender, RoutedEventArgs e) {
		// Uses sender, so a descendant losing focus also sends focus to the target.
		if (sender is UIElement element) GetRestoreFocusTo(element)?.Focus();
	}

	private static void TrackDockableFocusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
		if (d is DockingManager dockingManager) {
			if (e.NewValue is true) {
				// Layout changes re-run the check as well, so focus follows the active content
				// after docking rearrangements.
				dockingManager.ActiveContentChanged += ScheduleSetFocusForActiveContent;
				dockingManager.LayoutChanged += ScheduleSetFocusForActiveContent;
			} else {
				dockingManager.ActiveContentChanged -= ScheduleSetFocusForActiveContent;
				dockingManager.LayoutChanged -= ScheduleSetFocusForActiveContent;
			}
		}
	}

	private static void ScheduleSetFocusForActiveContent(object? sender, EventArgs e) {
		if (sender is DockingManager dockingManager) {
			// The content already has a layout item: focus now if its view is loaded, otherwise on
			// that view's next Loaded.
			if (dockingManager.Layout.ActiveContent is not null && dockingManager.GetLayoutItemFromModel(dockingManager.Layout.ActiveContent) is not null) {
				//	Set the focus right away if there's a content there
				var layoutItem = dockingManager.GetLayoutItemFromModel(dockingManager.Layout.ActiveContent);
				if (layoutItem.View.IsLoaded) {
					SetFocusForActiveContent(dockingManager);
				} else {
					SetFocusOnLayoutItemLoaded(dockingManager, layoutItem);
				}
			} else {
				//	Some docking content takes a while to initialise so we'll let it run at a low priority and then set the focus
				dockingManager.Dispatcher.BeginInvoke(() => {
					// Checked again after the wait; if there is still no layout item, nothing
					// happens. Its view may have loaded meanwhile, and then takes focus now.
					if (dockingManager.Layout.ActiveContent is not null && dockingManager.GetLayoutItemFromModel(dockingManager.Layout.ActiveContent) is not null) {
						var layoutItem = dockingManager.GetLayoutItemFromModel(dockingManager.Layout.ActiveContent);
						if (layoutItem.View.IsLoaded) {
							SetFocusForActiveContent(dockingManager);
						} else {
							SetFocusOnLayoutItemLoaded(dockingManager, layoutItem);
						}
					}
				}, DispatcherPriority.Background);
			}
		}
	}

	private static void SetFocusOnLayoutItemLoaded(DockingManager dockingManager, LayoutItem layoutItem) {
		RoutedEventHandler? loadedHandler = null;
		// The handler removes itself, so focus is set once and not on every later reload.
		loadedHandler = (_, _) => {
			layoutItem.View.Loaded -= loadedHandler;
			SetFocusForActiveContent(dockingManager);
		};

		layoutItem.View.Loaded += loadedHandler;
	}

	private static void SetFocusForActiveContent(DockingManager dockingManager) {
		// ActiveContent is read again at focus time and may differ from the item that was waited
		// on, or be gone by then.
		var layoutItem = dockingManager.GetLayoutItemFromModel(dockingManager.Layout.ActiveContent);
		//	Only change focus if there's content and focus is not already there
		if (layoutItem is null || TreeHelper.IsDescendantOf(Keyboard.FocusedElement as DependencyObject, layoutItem.View)) return;

		// Moves focus to the first focusable element inside the view.
		layoutItem?.View?.MoveFocus(new(FocusNavigationDirection.First));
	}
}
