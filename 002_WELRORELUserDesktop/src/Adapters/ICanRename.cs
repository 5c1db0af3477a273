/*
 * Declares a Name, an optional NewName, and calls that begin or cancel a rename.
 */
namespace WELROREL.User.Desktop.Adapters;

public interface ICanRename
{
    string Name { get; }

    string? NewName { get; set; }

    void BeginRename();

    void CancelRename();
}
