// Stand-in for AvalonEdit's TextView: keeps the line transformers and element generators; nothing is drawn with them.
using System.Collections.ObjectModel;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView
{
    public ObservableCollection<IVisualLineTransformer> LineTransformers { get; } = [];

    public ObservableCollection<VisualLineElementGenerator> ElementGenerators { get; } = [];

    /// <summary>Raised by Redraw; the stand-in has no rendering of its own to invalidate.</summary>
    public event EventHandler? RedrawRequested;

    public void Redraw() => RedrawRequested?.Invoke(this, EventArgs.Empty);
}
