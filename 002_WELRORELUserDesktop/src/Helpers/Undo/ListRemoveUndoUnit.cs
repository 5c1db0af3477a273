/*
 * Undoes a removal by inserting the saved object back at its old index, which must lie between 0
 * and the list's current Count.
 */
#nullable disable

using System.Collections;

namespace WELROREL.User.Desktop.Helpers.Undo;

public class ListRemoveUndoUnit(IList collection, int index, object target) : IUndoUnit
{
    private readonly IList collection = collection;
    private readonly int index = index;
    private readonly object target = target;

    public void Dispose()
    {
    }

    public void Do()
    {
        collection.Insert(index, target);
    }

    public void OnNextAdd()
    {
    }
}
