// Stand-in for AvalonEdit's AvalonEditCommands: the editor's own routed commands.
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit;

public static class AvalonEditCommands
{
    public static readonly RoutedCommand IndentSelection = new RoutedUICommand(
        "Indent Selection", nameof(IndentSelection), typeof(AvalonEditCommands),
        [new KeyGesture(Key.I, ModifierKeys.Control)]);
}
