/*
 * Pairs a document source with an optional target and fragment payload.
 */
namespace WELROREL.User.Desktop.Adapters
{
    public record DocumentFragment(IDocumentSource Source, string? Target = null, object? Fragment = null);
}
