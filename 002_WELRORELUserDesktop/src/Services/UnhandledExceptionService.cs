using System.Windows.Forms;
using System.Windows.Threading;

namespace WELROREL.User.Desktop.Services;

public class UnhandledExceptionService : IApplicationLifecycleService
{
    private Exception dispatcherException;

    public void OnStartup()
    {
        // Catches exceptions from any thread, including ones no other handler saw. The one the
        // dispatcher has shown already reaches it as it ends the app, and is not shown again.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            if (e.ExceptionObject != dispatcherException)
                ShowUnhandledException((Exception)e.ExceptionObject);
        };
        // Handled is left unset, so the exception still ends the app after the dialog.
        App.Current.Dispatcher.UnhandledException += (sender, e) => ShowUnhandledException(dispatcherException = e.Exception);
    }

    public bool   OnSessionEnding() => true;
    public void   OnExit()          { }

    private void ShowUnhandledException(Exception ex)
    {
        // Modal; blocks until the user presses OK.
        TaskDialog.ShowDialog(new TaskDialogPage
        {
            Caption = "Fatal USER Exception",
            Text    = ex.ToString(),
            Buttons = new TaskDialogButtonCollection
            {
                TaskDialogButton.OK
            }
        }, TaskDialogStartupLocation.CenterOwner);
    }
}
