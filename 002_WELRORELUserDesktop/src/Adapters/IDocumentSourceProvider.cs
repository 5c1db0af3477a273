namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Something that can be opened as a document through the source it provides.
/// </summary>
public interface IDocumentSourceProvider
{
    object DocumentSource { get; }
}
