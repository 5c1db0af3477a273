namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// Marks what the dock shows: documents and tools.
/// </summary>
public interface ILayoutItem
{
}
