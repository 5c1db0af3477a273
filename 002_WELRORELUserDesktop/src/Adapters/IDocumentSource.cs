using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// What a document tab shows. Type and Identifier make up its content id.
/// </summary>
public interface IDocumentSource : INotifyPropertyChanged
{
    string Type { get; }

    string Identifier { get; }

    bool CanClose { get; }

    DocumentFragment? CurrentFragment { get; }

    void OnClose();
}
