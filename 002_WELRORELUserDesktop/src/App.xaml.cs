/*
 * Builds the dependency injection container in the constructor, then uses it to drive startup,
 * session ending and exit through every registered IApplicationLifecycleService. At startup each
 * lifecycle service is notified first. The command-line arguments are then offered to each
 * ICommandLineProcessor in registration order until one claims them. If none claims them and
 * arguments were given, an error dialog lists them and the application shuts down without a main
 * window. Otherwise a main window is created with the UserApplication singleton as its data
 * context.
 */
using System.Windows;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Extensions;
using WELROREL.User.Desktop.Helpers;
using WELROREL.User.Desktop.Services;
using WELROREL.User.Desktop.View;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

namespace WELROREL.User.Desktop;

/// <summary>
///     Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        // The container is built here, before OnStartup runs, so Services is ready for the startup
        // loops and for any code that reaches it through App.Current.
        Services = ConfigureServices();
    }

    /// <summary>
    /// Hides Application.Current with a typed version; the direct cast throws if the running
    /// application object is not this class.
    /// </summary>
    public static new App Current => (App) Application.Current;

    public IServiceProvider Services { get; }

    protected override void OnStartup(StartupEventArgs e)
    {
        System.Windows.Forms.Application.EnableVisualStyles();

        // GetServices returns registrations in the order they were added in ConfigureServices, so
        // that order is the order in which lifecycle hooks run.
        foreach (var service in Services.GetServices<IApplicationLifecycleService>())
            service.OnStartup();

        var commandLineHandled = false;

        // Processors run even when there are no arguments. The first one to return true stops the
        // loop, so RecoveryService gets the arguments before OpenFileCommandLineProcessor.
        foreach (var processor in Services.GetServices<ICommandLineProcessor>())
            if (processor.ProcessCommandLine(e.Args))
            {
                commandLineHandled = true;

                break;
            }

        // With no arguments and no claiming processor, startup simply continues to the main
        // window.
        if (!commandLineHandled && e.Args.Length > 0)
        {
            ((TaskDialog) FindResource("UnknownCommandLineArgumentsDialog")).ShowFormat(null, [string.Join(' ', e.Args),
                                                                                         e.Args.Length]);
            // Returning right after Shutdown skips creating the main window and base.OnStartup.
            Shutdown();

            return;
        }

        MainWindow = new MainWindow { DataContext = Services.GetRequiredService<UserApplication>() };
        MainWindow.Show();

        base.OnStartup(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // There is no break, so every service sees the session ending; a single false from any of
        // them cancels it.
        foreach (var service in Services.GetServices<IApplicationLifecycleService>())
            if (!service.OnSessionEnding())
                e.Cancel = true;

        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        foreach (var service in Services.GetServices<IApplicationLifecycleService>())
            service.OnExit();

        base.OnExit(e);
    }

    private IServiceProvider ConfigureServices()
    {
        var serviceCollection = new ServiceCollection();

        // Adapters
        serviceCollection.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        serviceCollection.AddSingleton<UserApplication>();

        // Services
        serviceCollection.AddSingleton<StorageService>();
        serviceCollection.AddSingleton<VersionInformationService>();
        // SettingsService is registered under two interfaces below, and RecoveryService under both
        // IApplicationLifecycleService and ICommandLineProcessor.
        serviceCollection.AddForwardedSingleton<IApplicationSettings, SettingsService>();
        serviceCollection.AddForwardedSingleton<IApplicationLifecycleService, UnhandledExceptionService>();
        serviceCollection.AddForwardedSingleton<IApplicationLifecycleService, RecoveryService>();
        serviceCollection.AddForwardedSingleton<IApplicationLifecycleService, SettingsService>();
        serviceCollection.AddForwardedSingleton<IApplicationLifecycleService, CancelSessionEndingService>();
        serviceCollection.AddForwardedSingleton<ICommandLineProcessor, RecoveryService>();
        serviceCollection.AddForwardedSingleton<ICommandLineProcessor, OpenFileCommandLineProcessor>();

        return serviceCollection.BuildServiceProvider();
    }

    /// <summary>
    /// Opens the document of a double-clicked item of a list styled with OpenDocumentOnDoubleClick.
    /// </summary>
    private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The sender must be a ListViewItem. Its DataContext is the command parameter, and the
        // item is the target, so the command routes up from the clicked item.
        var listViewItem = (ListViewItem)sender;
        UserCommands.OpenDocument.Execute(listViewItem.DataContext, listViewItem);
    }
}
