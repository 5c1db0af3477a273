// Stands in for WPF's BindingOperations in the tests, where no WPF view reads the collections.
using System.Collections;

namespace System.Windows.Data;

public static class BindingOperations
{
    /// <summary>Does nothing: WPF registers the lock for its views, and there are none here.</summary>
    public static void EnableCollectionSynchronization(IEnumerable collection, object lockObject)
    {
    }
}
