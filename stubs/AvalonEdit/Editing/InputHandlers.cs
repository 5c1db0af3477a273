// Stand-in for AvalonEdit's text area input handlers: command and input bindings that decide which keys the editor takes.
using System.Windows.Documents;
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.Editing;

public interface ITextAreaInputHandler
{
    TextArea TextArea { get; }

    void Attach();

    void Detach();
}

/// <summary>A set of bindings; while attached its command bindings are on the text area.</summary>
public class TextAreaInputHandler(TextArea textArea) : ITextAreaInputHandler
{
    public TextArea TextArea { get; } = textArea ?? throw new ArgumentNullException(nameof(textArea));

    public ICollection<CommandBinding> CommandBindings { get; } = new List<CommandBinding>();

    public ICollection<InputBinding> InputBindings { get; } = new List<InputBinding>();

    public virtual void Attach()
    {
        foreach (var binding in CommandBindings) TextArea.CommandBindings.Add(binding);
    }

    public virtual void Detach()
    {
        foreach (var binding in CommandBindings) TextArea.CommandBindings.Remove(binding);
    }

    internal bool Handles(ICommand command) =>
        CommandBindings.Any(b => b.Command == command) || InputBindings.Any(b => b.Command == command);
}

/// <summary>
/// The default handler. Its Editing bindings say which keys the editor takes: without the Enter
/// bindings the editor stays on one line, without the Tab bindings Tab moves the focus on.
/// </summary>
public class TextAreaDefaultInputHandler : TextAreaInputHandler
{
    public TextAreaDefaultInputHandler(TextArea textArea) : base(textArea)
    {
        Editing = new TextAreaInputHandler(textArea);
        AddEditing(AvalonEditCommands.IndentSelection, null, () => textArea.ReplaceSelection("\t"));
        AddEditing(EditingCommands.TabForward, new KeyGesture(Key.Tab), () => textArea.ReplaceSelection("\t"));
        AddEditing(EditingCommands.TabBackward, new KeyGesture(Key.Tab, ModifierKeys.Shift), () => { });
        AddEditing(EditingCommands.EnterParagraphBreak, new KeyGesture(Key.Enter), () => textArea.ReplaceSelection(Environment.NewLine));
        AddEditing(EditingCommands.EnterLineBreak, new KeyGesture(Key.Enter, ModifierKeys.Shift), () => textArea.ReplaceSelection(Environment.NewLine));
    }

    public TextAreaInputHandler Editing { get; }

    public override void Attach()
    {
        base.Attach();
        Editing.Attach();
    }

    public override void Detach()
    {
        Editing.Detach();
        base.Detach();
    }

    private void AddEditing(RoutedCommand command, KeyGesture? gesture, Action execute)
    {
        Editing.CommandBindings.Add(new CommandBinding(command,
            (_, e) => { if (!TextArea.IsReadOnly) execute(); e.Handled = true; },
            (_, e) => { e.CanExecute = !TextArea.IsReadOnly; e.Handled = true; }));
        if (gesture is not null) Editing.InputBindings.Add(new KeyBinding(command, gesture));
    }
}
