/*
 * Immutable piece of an item name's text, flagged by whether that piece is a match.
 */
namespace WELROREL.User.Desktop.Adapters;

public class ItemNameSpan
{
    public ItemNameSpan(string text, bool isMatch)
    {
        this.Text = text;
        this.IsMatch = isMatch;
    }

    public string Text { get; }
    public bool IsMatch { get; }
}
