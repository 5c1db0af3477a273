namespace WELROREL.User.Desktop.Helpers.Undo;

/// <summary>
/// An undo unit that groups the units added while it is open.
/// </summary>
public interface IParentUndoUnit : IUndoUnit
{
    bool Add(IUndoUnit unit);

    bool Close(IParentUndoUnit parent, bool commit);

    void Open(IParentUndoUnit parent);

    void SetUndoManager(UndoManager manager);
}
