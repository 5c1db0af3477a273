/*
 * Declares events for dock-state requests and updates, an optional initial dock layout, and
 * content lookup by id.
 */
namespace WELROREL.User.Desktop.Helpers;

public interface ILayoutSynchronizer
{
    event EventHandler<DockStateRequestedEventArgs>? DockStateRequested;

    event EventHandler<DockStateUpdatedEventArgs>? DockStateUpdated;

    string? InitialDockLayout { get; }

    object? ResolveContentId(string contentId);
}
