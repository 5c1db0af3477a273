/*
 * Wraps a Win32 file dialog of type T as a Freezable so its settings can be declared in XAML. Each
 * dependency property's change callback copies the new value straight onto the wrapped Dialog.
 * Filter entries are the content property and are read only at show time. ShowDialog joins them
 * into the dialog's filter string, appends an all-files entry, and returns the chosen path, or
 * null when the dialog is cancelled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Win32;

namespace WELROREL.User.Desktop.Helpers;
[ContentProperty(nameof(Filter))]
public abstract class FileDialog<T> : Freezable where T : FileDialog, new() {
	/// <summary>
	/// Callbacks fire only on change, so a value left at its default (the dialog's own for
	/// AddExtension, CheckPathExists and DereferenceLinks; false, null, empty Guid) is never written
	/// and the dialog keeps its own setting.
	/// </summary>
	public static readonly DependencyProperty AddExtensionProperty = DependencyProperty.Register(
		nameof(AddExtension),
		typeof(bool),
		typeof(FileDialog<T>),
		new PropertyMetadata(true, (sender, e) => ((FileDialog<T>)sender).Dialog.AddExtension = (bool)e.NewValue)
		);

	public static readonly DependencyProperty CheckFileExistsProperty = DependencyProperty.Register(
		nameof(CheckFileExists),
		typeof(bool),
		typeof(FileDialog<T>),
		new PropertyMetadata((sender, e) => ((FileDialog<T>)sender).Dialog.CheckFileExists = (bool)e.NewValue)
		);

	public static readonly DependencyProperty CheckPathExistsProperty = DependencyProperty.Register(
		nameof(CheckPathExists),
		typeof(bool),
		typeof(FileDialog<T>),
		new PropertyMetadata(true, (sender, e) => ((FileDialog<T>)sender).Dialog.CheckPathExists = (bool)e.NewValue)
		);

	public static readonly DependencyProperty DefaultExtensionProperty = DependencyProperty.Register(
		nameof(DefaultExtension),
		typeof(string),
		typeof(FileDialog<T>),
		new PropertyMetadata((sender, e) => ((FileDialog<T>)sender).Dialog.DefaultExt = (string)e.NewValue)
		);

	public static readonly DependencyProperty DereferenceLinksProperty = DependencyProperty.Register(
		nameof(DereferenceLinks),
		typeof(bool),
		typeof(FileDialog<T>),
		new PropertyMetadata(true, (sender, e) => ((FileDialog<T>)sender).Dialog.DereferenceLinks = (bool)e.NewValue)
		);

	/// <summary>
	/// No change callback: the collection is read only when ShowDialog runs, so edits between calls
	/// take effect on the next show.
	/// </summary>
	public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
		nameof(Filter),
		typeof(FreezableCollection<FilterEntry>),
		typeof(FileDialog<T>),
		new PropertyMetadata()
		);

	public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
		nameof(Title),
		typeof(string),
		typeof(FileDialog<T>),
		new PropertyMetadata((sender, e) => ((FileDialog<T>)sender).Dialog.Title = (string)e.NewValue)
		);

	public static readonly DependencyProperty GuidProperty = DependencyProperty.Register(
		nameof(Guid),
		typeof(Guid),
		typeof(FileDialog<T>),
		new PropertyMetadata((sender, e) => ((FileDialog<T>)sender).Dialog.ClientGuid = (Guid)e.NewValue)
		);

	/// <summary>
	/// Created with the wrapper and never replaced, so property callbacks and ShowDialog act on the
	/// same dialog.
	/// </summary>
	protected T Dialog { get; } = new();

	public FileDialog() {
		// Each instance gets its own collection; a collection given as the metadata default would
		// be one list shared by every wrapper.
		Filter = [];
	}

	public bool AddExtension {
		get => (bool)GetValue(AddExtensionProperty);
		set => SetValue(AddExtensionProperty, value);
	}

	public bool CheckFileExists {
		get => (bool)GetValue(CheckFileExistsProperty);
		set => SetValue(CheckFileExistsProperty, value);
	}

	public bool CheckPathExists {
		get => (bool)GetValue(CheckPathExistsProperty);
		set => SetValue(CheckPathExistsProperty, value);
	}

	public string DefaultExtension {
		get => (string)GetValue(DefaultExtensionProperty);
		set => SetValue(DefaultExtensionProperty, value);
	}

	public bool DereferenceLinks {
		get => (bool)GetValue(DereferenceLinksProperty);
		set => SetValue(DereferenceLinksProperty, value);
	}

	public FreezableCollection<FilterEntry> Filter {
		get => (FreezableCollection<FilterEntry>)GetValue(FilterProperty);
		set => SetValue(FilterProperty, value);
	}

	public string Title {
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public Guid Guid {
		get => (Guid)GetValue(GuidProperty);
		set => SetValue(GuidProperty, value);
	}

	public string? ShowDialog(Window owner) {
		// Example: entries Text Files with *.txt and Logs with *.log give Text
		// Files|*.txt|Logs|*.log|All Files (*.*)|*.*; with no entries only the all-files pair
		// remains.
		Dialog.Filter = string.Join("|", Filter.Select(f => f.ToString()).Append("All Files (*.*)|*.*"));
		// The dialog returns a nullable bool, and both null and false are treated as cancel.
		if (Dialog.ShowDialog(owner) != true) return null;
		return Dialog.FileName;
	}
}
