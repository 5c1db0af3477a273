/*
 * Blocks the thread until the token is cancelled or continueHandle is signalled, then throws if
 * cancellation has been requested.
 */
using System.Threading;

namespace WELROREL.User.Desktop.Extensions;

public static class CancellationTokenExtensions
{
    public static void SuspendOrCancelIfNeeded(this CancellationToken self, WaitHandle continueHandle)
    {
        _ = WaitHandle.WaitAny([self.WaitHandle, continueHandle]);
        self.ThrowIfCancellationRequested();
    }
}
