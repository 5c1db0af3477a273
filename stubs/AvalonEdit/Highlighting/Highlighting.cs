// Stand-in for AvalonEdit's highlighting definitions and XSHD loader; definitions are kept by name, not used for colouring.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition? GetDefinition(string name);
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>Reads an XSHD document and returns a definition carrying its name (the root's name attribute).</summary>
        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver? resolver)
        {
            ArgumentNullException.ThrowIfNull(reader);
            reader.MoveToContent();
            if (reader.LocalName != "SyntaxDefinition")
                throw new XmlException($"Expected a SyntaxDefinition element, found '{reader.LocalName}'.");
            string name = reader.GetAttribute("name") ?? string.Empty;
            reader.Skip();
            return new XshdDefinition(name);
        }

        private sealed record XshdDefinition(string Name) : IHighlightingDefinition;
    }
}
