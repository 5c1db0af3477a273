/*
 * Handles a navigate command by sending a DocumentFragment to a matching declared target. The
 * first target in collection order whose TargetName equals the fragment's Target receives the
 * inner fragment to focus. With no match, focus moves to the first focusable element inside
 * AttachedElement.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Linq;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Helpers;

namespace WELROREL.User.Desktop.Helpers;

[ContentProperty(nameof(FragmentTargets))]
public class FragmentNavigateCommandBinding : CommandBindingBase {
	public static readonly DependencyProperty FragmentTargetsProperty = DependencyProperty.Register(
		nameof(FragmentTargets),
		typeof(FreezableCollection<FragmentTargetBase>),
		typeof(FragmentNavigateCommandBinding),
		new PropertyMetadata()
		);

	public FragmentNavigateCommandBinding() {
		FragmentTargets = [];

		// Always enabled, whatever the parameter.
		CommandBinding.CanExecute += (_, e) => {
			e.CanExecute = true;
		};

		CommandBinding.Executed += (_, e) => {
			// Parameters of any other type do nothing.
			if (e.Parameter is DocumentFragment fragment) {
				var target = FragmentTargets
					?.FirstOrDefault(t => t.TargetName == fragment.Target);
				if (target is not null) {
					target.SetFocus(fragment.Fragment);
				} else {
					// If AttachedElement is null, nothing happens.
					AttachedElement?.MoveFocus(new(FocusNavigationDirection.First));
				}
			}
		};
	}

	public FreezableCollection<FragmentTargetBase> FragmentTargets {
		get => (FreezableCollection<FragmentTargetBase>)GetValue(FragmentTargetsProperty);
		set => SetValue(FragmentTargetsProperty, value);
	}

	protected override Freezable CreateInstanceCore() {
		return new FragmentNavigateCommandBinding();
	}
}
