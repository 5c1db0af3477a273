/*
 * Attached help settings that inherit down the element tree: an element without its own Url or
 * Keyword reads the value of the nearest ancestor that set one.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public static class ContextualHelp
{
	public static readonly DependencyProperty UrlProperty = DependencyProperty.RegisterAttached(
		"Url",
		typeof(string),
		typeof(ContextualHelp),
		new FrameworkPropertyMetadata(
			string.Empty,
			FrameworkPropertyMetadataOptions.Inherits));
	/// <summary>
	/// Unlike Url, which falls back to an empty string, Keyword falls back to null.
	/// </summary>
	public static readonly DependencyProperty KeywordProperty = DependencyProperty.RegisterAttached(
		"Keyword",
		typeof(string),
		typeof(ContextualHelp),
		new FrameworkPropertyMetadata(
			null,
			FrameworkPropertyMetadataOptions.Inherits));

	public static string GetUrl(DependencyObject target) =>
		(string)target.GetValue(UrlProperty);

	public static void SetUrl(DependencyObject target, string value) =>
		target.SetValue(UrlProperty, value);

	public static string GetKeyword(DependencyObject target) =>
		(string)target.GetValue(KeywordProperty);

	public static void SetKeyword(DependencyObject target, string value) =>
		target.SetValue(KeywordProperty, value);
}
