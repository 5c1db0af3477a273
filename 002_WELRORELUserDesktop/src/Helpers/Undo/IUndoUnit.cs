namespace WELROREL.User.Desktop.Helpers.Undo;

/// <summary>
/// One step on the undo or redo stack. Do reverts it and adds its opposite to the manager.
/// </summary>
public interface IUndoUnit : IDisposable
{
    void Do();

    void OnNextAdd();
}
