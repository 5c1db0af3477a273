using CommunityToolkit.Mvvm.Messaging;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Services;
using Xunit;

namespace Desktop.Tests;

public class DesktopTests
{
    static DesktopTests()
    {
        // StorageService keeps its settings under the application data folder; on Linux that is here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("desktop-tests").FullName);
    }

    static UserApplication NewApplication()
    {
        var messenger = new WeakReferenceMessenger();
        return new UserApplication(new SettingsService(new StorageService(), messenger), new VersionInformationService(), messenger);
    }

    [Fact]
    public void NewWorkspaceIsEmpty()
    {
        var app = NewApplication();
        app.NewWorkspace();
        Assert.Empty(app.ActiveWorkspace.Model.Parameters);
    }
}
