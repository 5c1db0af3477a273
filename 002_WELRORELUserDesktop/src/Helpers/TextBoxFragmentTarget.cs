/*
 * A focus target that, when asked to focus any fragment, moves keyboard focus to a text box and
 * selects its whole text.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELROREL.User.Desktop.Helpers;

public class TextBoxFragmentTarget : FragmentTargetBase
{
    public static readonly DependencyProperty TextBoxProperty =
        DependencyProperty.Register(nameof(TextBox), typeof(TextBox), typeof(TextBoxFragmentTarget),
            new PropertyMetadata(null));

    public TextBox? TextBox
    {
        get => (TextBox)GetValue(TextBoxProperty);
        set => SetValue(TextBoxProperty, value);
    }

    /// <summary>
    /// The fragment argument is ignored. If TextBox is null, both calls do nothing.
    /// </summary>
    public override void SetFocus(object fragment)
    {
        TextBox?.Focus();
        TextBox?.SelectAll();
    }

    protected override Freezable CreateInstanceCore()
    {
        return new TextBoxFragmentTarget();
    }
}
