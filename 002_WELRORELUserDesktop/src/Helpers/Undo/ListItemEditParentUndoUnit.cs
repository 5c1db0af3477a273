/*
 * Restores a list row's earlier state and records the reverse step as a new unit of the same kind.
 * SetUndoManager must run before Do, which UndoManager.Open does. It refuses child units and never
 * handles a close itself.
 */
using WELROREL.User.Desktop.Adapters;
using System.Collections;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class ListItemEditParentUndoUnit(IList list, int index, object oldValue) : IParentUndoUnit
{
    private readonly IList list = list;
    private readonly int index = index;
    private readonly object oldValue = oldValue;
    private UndoManager undoManager;

    public void Dispose()
    {
    }

    public bool Add(IUndoUnit unit)
    {
        return false;
    }

    public bool Close(IParentUndoUnit parent, bool commit)
    {
        return false;
    }

    public void Do()
    {
        // The row at index must implement IUndoEdits. Its current state is captured and committed
        // as the inverse unit, so the manager files the restore on the opposite stack.
        var changedRow = (IUndoEdits)list[index];
        var current = new ListItemEditParentUndoUnit(list, index, changedRow.CurrentState);
        undoManager.Open(current);
        changedRow.CurrentState = oldValue;
        undoManager.Close(current, true);
    }

    public void OnNextAdd()
    {
    }

    public void Open(IParentUndoUnit parent)
    {
    }

    public void SetUndoManager(UndoManager manager)
    {
        undoManager = manager;
    }
}
