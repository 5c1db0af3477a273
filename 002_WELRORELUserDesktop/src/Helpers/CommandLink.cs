/*
 * Describes a task dialog command link in XAML and turns it into a Windows Forms
 * TaskDialogCommandLinkButton.
 */
using System.Windows;
using System.Windows.Forms;

namespace WELROREL.User.Desktop.Helpers;

public class CommandLink : TaskDialogButtonBase
{
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
		nameof(Text),
		typeof(string),
		typeof(CommandLink));

	public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
		nameof(Description),
		typeof(string),
		typeof(CommandLink),
		new PropertyMetadata(null));

	/// <summary>
	/// Defaults to DialogResult.None, which is the value a link reports when no Result is set.
	/// </summary>
	public static readonly DependencyProperty ResultProperty = DependencyProperty.Register(
		nameof(Result),
		typeof(DialogResult),
		typeof(CommandLink),
		new PropertyMetadata(DialogResult.None));

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public string Description
	{
		get => (string)GetValue(DescriptionProperty);
		set => SetValue(DescriptionProperty, value);
	}

	public DialogResult Result
	{
		get => (DialogResult)GetValue(ResultProperty);
		set => SetValue(ResultProperty, value);
	}

	/// <summary>
	/// Result travels in the button's Tag, so code that reads the clicked button can map it back to
	/// a DialogResult.
	/// </summary>
	public override TaskDialogButton ToButton() => new TaskDialogCommandLinkButton(Text, Description)
	{
		Tag = Result
	};

	protected override Freezable CreateInstanceCore() => new CommandLink();
}
