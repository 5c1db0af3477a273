/*
 * Groups undo units into one compound step that can hold nested open groups. Open and Add are
 * forwarded to the innermost open child, and closing that child with commit adds it as an ordinary
 * child. Do replays the children in reverse order of addition inside a new group opened on the
 * manager, so the inverse units they record form one step.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class ParentUndoUnit : IParentUndoUnit
{
    private readonly Stack<IUndoUnit> _units = [];
    private IParentUndoUnit _openUnit;
    private UndoManager undoManager;

    public bool Add(IUndoUnit unit)
    {
        if (_openUnit != null)
        {
            return _openUnit.Add(unit);
        }

        if (_units.TryPeek(out var lastUnit))
        {
            lastUnit.OnNextAdd();
        }

        _units.Push(unit);
        return true;
    }

    public bool Close(IParentUndoUnit parent, bool commit)
    {
        if (_openUnit != null)
        {
            // Returns true only when a deeper open unit handled the close; a close aimed at the
            // open child itself clears the slot at this level.
            if (_openUnit != parent && _openUnit.Close(parent, commit) == true)
            {
                return true;
            }

            _openUnit = null;
            if (commit)
            {
                _ = Add(parent);
            }
        }

        return false;
    }

    public virtual void Do()
    {
        var current = new ParentUndoUnit();
        undoManager.Open(current);
        // Popping empties this unit, so a second Do replays nothing.
        while (_units.TryPop(out var unit))
        {
            unit.Do();
        }
        undoManager.Close(current, true);
    }

    public virtual void OnNextAdd()
    {
    }

    public void Dispose()
    {
    }

    public void Open(IParentUndoUnit parent)
    {
        if (_openUnit != null)
        {
            _openUnit.Open(parent);
        }
        else
        {
            _openUnit = parent;
            parent.SetUndoManager(undoManager);
        }
    }

    public void SetUndoManager(UndoManager manager)
    {
        undoManager = manager;
    }
}
