/*
 * Draws a hint string over an empty text box through an adorner. Setting the attached Text
 * property hooks the box's load, text and keyboard-focus events. Each event finds or creates one
 * adorner in the box's adorner layer, and shows it only while the box is empty and has no keyboard
 * focus. The adorner reads the hint back from the attached property on each render, so changing
 * the hint needs only a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Linq;
using System;
using System.Globalization;

namespace WELROREL.User.Desktop.Helpers;

public static partial class Placeholder
{
	/// <summary>
	/// A null value means no hint: the adorner renders nothing and the event hooks are removed.
	/// </summary>
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Placeholder), new PropertyMetadata(null, TextPropertyChanged));

	public static string GetText(TextBox target)
	{
		return (string)target.GetValue(TextProperty);
	}

	public static void SetText(TextBox target, string value)
	{
		target.SetValue(TextProperty, value);
	}

		private static void TextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not TextBox textBox)
		{
			return;
		}

		// Handlers are hooked only on the null to non-null change and unhooked only on the
		// reverse, so switching from one hint to another keeps a single set of handlers in place.
		if (e.OldValue != null && e.NewValue == null)
		{
			textBox.Loaded -= InitializeAdornerOnLoad;
			textBox.TextChanged -= UpdateAdornerOnChange;
			textBox.GotKeyboardFocus -= UpdateAdornerOnChange;
			textBox.LostKeyboardFocus -= UpdateAdornerOnChange;
		}
		else if (e.OldValue == null && e.NewValue != null)
		{
			textBox.Loaded += InitializeAdornerOnLoad;
			textBox.TextChanged += UpdateAdornerOnChange;
			textBox.GotKeyboardFocus += UpdateAdornerOnChange;
			textBox.LostKeyboardFocus += UpdateAdornerOnChange;
		}

		// Redraw at once so a changed or cleared hint shows without waiting for the next text or
		// focus event.
		if (GetOrCreateAdorner(textBox, out PlaceholderAdorner adorner))
		{
			adorner.InvalidateVisual();
		}
	}

	private static void InitializeAdornerOnLoad(object sender, RoutedEventArgs e)
	{
		// Creates the adorner and sets its visibility, as a box may already hold text or focus.
		if (sender is TextBox textBox)
		{
			UpdateAdornerOnChange(textBox, e);
		}
	}

	private static void UpdateAdornerOnChange(object sender, EventArgs e)
	{
		if (sender is TextBox textBox && GetOrCreateAdorner(textBox, out PlaceholderAdorner adorner))
		{
			if (textBox.Text.Length > 0 || textBox.IsKeyboardFocusWithin)
			{
				adorner.Visibility = Visibility.Hidden;
			}
			else
			{
				adorner.Visibility = Visibility.Visible;
			}
		}
	}

	private static bool GetOrCreateAdorner(TextBox textBox, out PlaceholderAdorner adorner)
	{
		// A box not yet under an adorner layer gets no adorner here, and the Loaded handler tries
		// again later.
		if (AdornerLayer.GetAdornerLayer(textBox) is not { } layer)
		{
			adorner = null;
			return false;
		}

		adorner = layer.GetAdorners(textBox)?.OfType<PlaceholderAdorner>().FirstOrDefault();

		if (adorner is null)
		{
			adorner = new(textBox);
			layer.Add(adorner);
		}

		return true;
	}

	private partial class PlaceholderAdorner(TextBox textBox) : Adorner(textBox)
	{
		private TextBox _TextBox = textBox;

		protected override void OnRender(DrawingContext drawingContext)
		{
			string text = GetText(_TextBox);

			if (text is null)
			{
				return;
			}

			// The hint is drawn italic in the box's own font and size. Both limits stay at least
			// 10 pixels: a box 200 wide with padding 2 on each side allows 196.
			FormattedText formattedText = new(
				text,
				CultureInfo.CurrentUICulture,
				_TextBox.FlowDirection,
				new Typeface(_TextBox.FontFamily, FontStyles.Italic, _TextBox.FontWeight, _TextBox.FontStretch),
				_TextBox.FontSize,
				SystemColors.InactiveCaptionBrush,
				VisualTreeHelper.GetDpi(_TextBox).PixelsPerDip)
			{
				MaxTextWidth = Math.Max(_TextBox.ActualWidth - _TextBox.Padding.Left - _TextBox.Padding.Right, 10),
				MaxTextHeight = Math.Max(_TextBox.ActualHeight, 10)
			};
			Point point = new(_TextBox.Padding.Left + 4, _TextBox.Padding.Top);

			// With a content host, the start point moves by the host's offset inside the box, and
			// the width is cut to what remains of the host. Example: a host at (1,1) with padding
			// 2 starts the text at (7,3), and a host 190 wide leaves 183.
			if (_TextBox.Template.FindName("PART_ContentHost", _TextBox) is FrameworkElement presenter)
			{
				Point relativeTopLeft = presenter.TransformToAncestor(_TextBox)
					.Transform(new Point(0, 0));

				point.X += relativeTopLeft.X;
				point.Y += relativeTopLeft.Y;

				formattedText.MaxTextWidth = Math.Max(presenter.ActualWidth - point.X, 10);
				formattedText.MaxTextHeight = Math.Max(presenter.ActualHeight, 10);
			}

			drawingContext.DrawText(formattedText, point);
		}
	}
}
