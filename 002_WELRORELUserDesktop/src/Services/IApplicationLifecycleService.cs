namespace WELROREL.User.Desktop.Services;

public interface IApplicationLifecycleService
{
    void OnStartup();

    /// <summary>
    /// Returns false to cancel the session end.
    /// </summary>
    bool OnSessionEnding();

    void OnExit();
}
