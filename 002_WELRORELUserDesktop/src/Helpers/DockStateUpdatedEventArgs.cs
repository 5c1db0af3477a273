/*
 * Event data holding serialized dock layout strings: one settable, one fixed at construction.
 */
namespace WELROREL.User.Desktop.Helpers;

public class DockStateRequestedEventArgs : EventArgs
{
  public string SerializedDockState { get; set; }
}

public class DockStateUpdatedEventArgs(string dockLayout) : EventArgs
{
  public string DockLayout { get; } = dockLayout;
}
