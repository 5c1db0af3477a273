/*
 * Focuses an ExpressionEditor for a navigated fragment and, when the fragment is a two-element
 * tuple of ints, selects that range, read as start and length.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers;

public class ExpressionEditorFragmentTarget : FragmentTargetBase {
	public static readonly DependencyProperty EditorProperty = DependencyProperty.Register(
		nameof(Editor),
		typeof(View.Controls.ExpressionEditor),
		typeof(ExpressionEditorFragmentTarget),
		new PropertyMetadata(default(View.Controls.ExpressionEditor))
		);

	public View.Controls.ExpressionEditor Editor {
		get => (View.Controls.ExpressionEditor)GetValue(EditorProperty);
		set => SetValue(EditorProperty, value);
	}

	public override void SetFocus(object fragment) {
		Editor?.MoveFocus(new(FocusNavigationDirection.First));
		// Other fragment shapes, such as a (string, int) tuple or a three-item tuple, get only the
		// focus move.
		if (fragment is ITuple { Length: 2 } tuple &&
			tuple[0] is int start &&
			tuple[1] is int length) {
			Editor?.Select(start, length);
		}
	}

	protected override Freezable CreateInstanceCore() {
		return new ExpressionEditorFragmentTarget();
	}
}
