using System.ComponentModel;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Starts a new change set for a dialog; the dialog accepts or rejects it.
/// </summary>
public interface IOperation
{
    bool CanExecute { get; }

    event EventHandler? CanExecuteChanged;

    IRevertibleChangeTracking StartNew();
}
