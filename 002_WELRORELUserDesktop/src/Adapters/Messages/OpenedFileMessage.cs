/*
 * Immutable record pairing a path with an optional previous layout string.
 */
namespace WELROREL.User.Desktop.Adapters.Messages;

public record OpenedFileMessage(string Path, string? PreviousLayout);
