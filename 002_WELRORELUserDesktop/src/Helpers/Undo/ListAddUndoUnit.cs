/*
 * Undoes a list insertion by removing whatever element sits at the recorded index when Do runs; it
 * records no redo unit.
 */
#nullable disable

using System.Collections;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class ListAddUndoUnit(IList collection, int index) : IUndoUnit
{
    private readonly IList collection = collection;
    private readonly int index = index;

    public void Dispose()
    {
    }

    public void Do()
    {
        collection.RemoveAt(index);
    }

    public void OnNextAdd()
    {
    }
}
