using System.Windows.Forms;
using System.Windows.Threading;

namespace WELROREL.User.Desktop.Services;

public class UnhandledExceptionService : IApplicationLifecycleService
{
    public void OnStartup()
    {
        // Catches exceptions from any thread, including ones no other handler saw.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) => LogUnhandledException((Exception)e.ExceptionObject);
        // Handled is left unset, so the exception still ends the app after the dialog.
        App.Current.Dispatcher.UnhandledException += (sender, e) => LogUnhandledException(e.Exception);
    }

    public bool   OnSessionEnding() => true;
    public void   OnExit()          { }

    private void LogUnhandledException(Exception ex)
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
