/*
 * Bridges a text box's built-in undo into the undo manager. Do runs the box's Undo or Redo and
 * focuses the box, then adds a unit with the opposite direction to the box's manager, so an undone
 * edit can be redone and the reverse. Dispose clears the box's redo history through UndoService.
 */
#nullable disable

using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class TextBoxUndoUnit(TextBoxBase owner, bool isUndo) : IUndoUnit
{
    public TextBoxBase Owner { get; } = owner;
    private readonly bool isUndo = isUndo;

    public void Dispose()
    {
        UndoService.ClearRedoStack(Owner);
    }

    public void Do()
    {
        if (isUndo)
        {
            Owner.Undo();

            if (!Owner.IsKeyboardFocusWithin)
            {
                _ = Keyboard.Focus(Owner);
            }
        }
        else
        {
            Owner.Redo();

            if (!Owner.IsKeyboardFocusWithin)
            {
                _ = Keyboard.Focus(Owner);
            }
        }

        var undoManager = UndoService.GetUndoManager(Owner);
        undoManager.Add(new TextBoxUndoUnit(Owner, !isUndo));
    }

    public void OnNextAdd()
    {
    }
}
