using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// A row whose edits can be undone: CurrentState is read before an edit and written back to undo it.
/// </summary>
public interface IUndoEdits : INotifyPropertyChanged
{
    object CurrentState { get; set; }

    event EventHandler StartedEditing;

    event EventHandler EndedEditing;

    event EventHandler CancelledEditing;
}
