/*
 * Keeps undo and redo stacks and chooses where each committed unit goes based on the current mode.
 * Work is recorded by opening a parent unit, adding units to it, and closing it with commit;
 * nested opens and closes are forwarded into the open unit. Units replayed during an undo commit
 * their inverses to the redo stack, and units replayed during a redo commit theirs back to the
 * undo stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class UndoManager
{
    public bool CanUndo => this.undoStack.Count > 0;
    public bool CanRedo => this.redoStack.Count > 0;
    public IEnumerable<IUndoUnit> UndoStack => [.. undoStack];
    public IEnumerable<IUndoUnit> RedoStack => [.. redoStack];

    private readonly Stack<IUndoUnit> undoStack = [];
    private readonly Stack<IUndoUnit> redoStack = [];
    private UndoManagerState state;
    private IParentUndoUnit openUnit;
    private IUndoUnit lastUnit;

    /// <summary>
    /// A unit that no open parent accepts clears all history. Clear does nothing while an undo or
    /// redo is running.
    /// </summary>
    public void Add(IUndoUnit unit)
    {
        if (openUnit != null && openUnit.Add(unit))
        {
            return;
        }

        Clear();
    }

    public void Close(IParentUndoUnit parent, bool commit)
    {
        if (openUnit != null)
        {
            if (openUnit != parent && openUnit.Close(parent, commit))
            {
                return;
            }

            openUnit = null;

            if (commit)
            {
                // The previously committed unit is told that another one follows before the new
                // unit takes its place.
                lastUnit?.OnNextAdd();
                lastUnit = parent;

                switch (state)
                {
                    // A commit outside undo or redo empties the redo stack and disposes each unit
                    // on it.
                    case UndoManagerState.Normal:
                        undoStack.Push(parent);
                        while (redoStack.Count > 0)
                        {
                            redoStack.Pop().Dispose();
                        }
                        break;

                    case UndoManagerState.Redo:
                        undoStack.Push(parent);
                        break;

                    case UndoManagerState.Undo:
                        redoStack.Push(parent);
                        break;
                }
            }
        }
    }

    public void Open(IParentUndoUnit parent)
    {
        if (openUnit != null)
        {
            openUnit.Open(parent);
        }
        else
        {
            openUnit = parent;
            parent.SetUndoManager(this);
        }
    }

    /// <summary>
    /// Stacks enumerate from the top, so count 1 picks the newest unit and count 3 the third
    /// newest. An empty stack or a count larger than the stack makes First throw.
    /// </summary>
    public void Undo(int count = 1)
    {
        UndoTo(undoStack.Skip(count - 1).First());
    }

    public void Redo(int count = 1)
    {
        RedoTo(redoStack.Skip(count - 1).First());
    }

    public void UndoTo(IUndoUnit unit)
    {
        if (!undoStack.Contains(unit))
        {
            throw new ArgumentException("Unit is not on the undo stack.", nameof(unit));
        }

        state = UndoManagerState.Undo;
        // The loop also pops the target and then stops, so the target's Do runs after the loop.
        // With A on top of B on top of C, UndoTo(B) runs A then B and leaves C.
        while (undoStack.TryPop(out var poppedUnit) && poppedUnit != unit)
        {
            poppedUnit.Do();
        }

        unit.Do();
        state = UndoManagerState.Normal;
    }

    public void RedoTo(IUndoUnit unit)
    {
        if (!redoStack.Contains(unit))
        {
            throw new ArgumentException("Unit is not on the redo stack.", nameof(unit));
        }

        state = UndoManagerState.Redo;
        while (redoStack.TryPop(out var poppedUnit) && poppedUnit != unit)
        {
            poppedUnit.Do();
        }

        unit.Do();
        state = UndoManagerState.Normal;
    }

    public void Clear()
    {
        if (state == UndoManagerState.Normal)
        {
            while (redoStack.Count > 0)
            {
                redoStack.Pop().Dispose();
            }
            while (undoStack.Count > 0)
            {
                undoStack.Pop().Dispose();
            }
            openUnit?.Dispose();
            openUnit = null;
        }
    }

    private enum UndoManagerState
    {
        Normal,
        Undo,
        Redo
    }
}
