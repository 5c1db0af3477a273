namespace WELROREL.User.Desktop.Services;

public interface ICommandLineProcessor
{
    /// <summary>
    /// Returns true when the arguments were handled.
    /// </summary>
    bool ProcessCommandLine(string[] args);
}
