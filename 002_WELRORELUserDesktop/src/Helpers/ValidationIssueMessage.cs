/*
 * A code and message pair declared in XAML as an entry of ValidationIssueMessageTable, which
 * formats an issue's text from the entry whose code matches. Both properties default to an empty
 * string.
 */
using System.Windows;

namespace WELROREL.User.Desktop.Helpers;

public class ValidationIssueMessage : Freezable
{
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register("Code", typeof(string), typeof(ValidationIssueMessage),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register("Message", typeof(string), typeof(ValidationIssueMessage),
            new PropertyMetadata(string.Empty));

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Freezable needs this factory to clone instances.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new ValidationIssueMessage();
    }
}
