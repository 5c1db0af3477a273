using System.Windows;
using WELROREL.User.Desktop.Helpers;

namespace WELROREL.User.Desktop.Services
{
    /// <summary>
    /// Service that will cancel an ongoing session-end event if the MainWindow is
    /// asking for confirmation to discard unsaved data. Since MainWindow is usually
    /// an event blocker, it ensures that the app will not receive a WM_QUERYENDSESSION
    /// message in the middle of a WM_ENDSESSION and potentially crash.
    /// </summary>
    public class CancelSessionEndingService : IApplicationLifecycleService
    {
        public void OnExit()
        {
        }

        public bool OnSessionEnding()
        {
            // The close is queued rather than run inline, so it happens after this handler
            // returns. False (cancel) only while the main window reports warnings.
            App.Current.Dispatcher.BeginInvoke(() => App.Current.MainWindow.Close());
            return !ExitCommandBinding.GetHasWarnings(App.Current.MainWindow);
        }

        public void OnStartup()
        {
        }
    }
}
