/*
 * Wraps a SaveFileDialog as a freezable resource. Its two prompt options are dependency properties
 * copied into the dialog, and a ShowDialog overload pre-fills the file name.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WELROREL.User.Desktop.Helpers;

public class SaveDialog : FileDialog<SaveFileDialog>
{
	public static readonly DependencyProperty CreatePromptProperty = DependencyProperty.Register(
		nameof(CreatePrompt),
		typeof(bool),
		typeof(SaveDialog),
		new PropertyMetadata((sender, e) => ((SaveDialog)sender).Dialog.CreatePrompt = (bool)e.NewValue));
	/// <summary>
	/// The callbacks fire only on change, so these defaults, false and true, must match the
	/// dialog's own defaults for the two to agree before any set.
	/// </summary>
	public static readonly DependencyProperty OverwritePromptProperty = DependencyProperty.Register(
		nameof(OverwritePrompt),
		typeof(bool),
		typeof(SaveDialog),
		new PropertyMetadata(true, (sender, e) => ((SaveDialog)sender).Dialog.OverwritePrompt = (bool)e.NewValue));

	public bool CreatePrompt
	{
		get => (bool)GetValue(CreatePromptProperty);
		set => SetValue(CreatePromptProperty, value);
	}

	public bool OverwritePrompt
	{
		get => (bool)GetValue(OverwritePromptProperty);
		set => SetValue(OverwritePromptProperty, value);
	}

	public string ShowDialog(Window owner, string defaultFileName)
	{
		Dialog.FileName = defaultFileName;
		return ShowDialog(owner);
	}

	protected override Freezable CreateInstanceCore()
	{
		return new SaveDialog();
	}
}
