/*
 * Holds the application's routed commands as static singletons, so XAML and code-behind share the
 * same instances. For example, the list double-click handler executes OpenDocument.
 * RoutedUICommand entries carry display text for menus, while RoutedCommand entries have only a
 * name. A key gesture attached here fires its command only where a command binding for it is on
 * the route. The gesture's display string is what menus show as the shortcut text. The owner type
 * is always UserCommands.
 */
using System.Windows.Input;

namespace WELROREL.User.Desktop;

public static class UserCommands
{
    /// <summary>
    /// Alt+F4 is attached as this command's gesture, so within a binding it runs Exit rather than
    /// relying on the window's default close.
    /// </summary>
    public static RoutedUICommand Exit { get; } = new ("Exit", "Exit", typeof(UserCommands),
                                                       [new KeyGesture(Key.F4, ModifierKeys.Alt, "Alt+F4")]);

    public static RoutedUICommand ImportWorkspace { get; } =
        new("Import Workspace", "ImportWorkspace", typeof(UserCommands), []);

    public static RoutedUICommand ExportWorkspace { get; } =
        new("Export Workspace", "ExportWorkspace", typeof(UserCommands), []);

    public static RoutedUICommand WorkspaceView { get; } =
        new("Workspace View", "WorkspaceView", typeof(UserCommands), [new KeyGesture(Key.W, ModifierKeys.Control, "Ctrl+W")]);

    public static RoutedUICommand IssuesList { get; } =
        new("Issues List", "IssuesList", typeof(UserCommands), [new KeyGesture(Key.I, ModifierKeys.Control, "Ctrl+I")]);

    public static RoutedUICommand OptimizerSettings { get; } =
        new("Optimizer Settings", "OptimizerSettings", typeof(UserCommands), []);

    public static RoutedUICommand DataSources { get; } =
        new("Data Sources", "DataSources", typeof(UserCommands), []);

    public static RoutedUICommand Parameters { get; } =
        new("Parameters", "Parameters", typeof(UserCommands), []);

    public static RoutedUICommand ConvenienceFunctions { get; } =
        new("Convenience Functions", "ConvenienceFunctions", typeof(UserCommands), []);

    public static RoutedUICommand Likelihoods { get; } =
        new("Likelihoods", "Likelihoods", typeof(UserCommands), []);

    public static RoutedUICommand ImportModel { get; } =
        new("Import Model", "ImportModel", typeof(UserCommands), []);

    public static RoutedUICommand ExportModel { get; } =
        new("Export Model", "ExportModel", typeof(UserCommands), []);

    /// <summary>
    /// F5 is the only unmodified function-key gesture besides F2 for renaming, and it starts
    /// estimation.
    /// </summary>
    public static RoutedUICommand GenerateEstimate { get; } =
        new("Generate Estimate", "GenerateEstimate", typeof(UserCommands), [new KeyGesture(Key.F5, ModifierKeys.None, "F5")]);

    public static RoutedUICommand ResumeEstimation { get; } =
        new("Resume Estimation", "ResumeEstimation", typeof(UserCommands), []);

    public static RoutedUICommand PauseEstimation { get; } =
        new("Pause Estimation", "PauseEstimation", typeof(UserCommands), []);

    /// <summary>
    /// Escape is attached without modifiers, so it cancels estimation wherever a binding for this
    /// command is on the route.
    /// </summary>
    public static RoutedUICommand CancelEstimation { get; } =
        new("Cancel Estimation", "CancelEstimation", typeof(UserCommands), [new KeyGesture(Key.Escape)]);

    public static RoutedUICommand Customize { get; } =
        new("Customize", "Customize", typeof(UserCommands), []);

    /// <summary>
    /// Executed from the list double-click handler with the item's data context as the parameter.
    /// </summary>
    public static RoutedCommand OpenDocument { get; } =
        new("OpenDocument", typeof(UserCommands), []);

    public static RoutedCommand GoToFragment { get; } =
        new("GoToFragment", typeof(UserCommands), []);

    /// <summary>
    /// Rename runs as three commands; only BeginRename has a gesture. AcceptRename and RejectRename
    /// must be raised by the editing control itself.
    /// </summary>
    public static RoutedCommand BeginRename { get; } =
        new("BeginRename", typeof(UserCommands), [new KeyGesture(Key.F2, ModifierKeys.None, "F2")]);

    public static RoutedCommand AcceptRename { get; } =
        new("AcceptRename", typeof(UserCommands), []);

    public static RoutedCommand RejectRename { get; } =
        new("RejectRename", typeof(UserCommands), []);

    public static RoutedCommand AcceptDialog { get; } =
        new("AcceptDialog", typeof(UserCommands), []);

    /// <summary>
    /// The commands from here to CheckForUpdates are plain RoutedCommands without display text, so
    /// any menu item using them needs its own header.
    /// </summary>
    public static RoutedCommand ClearWorkspaceData { get; } =
        new("ClearWorkspaceData", typeof(UserCommands), []);

    public static RoutedCommand AddDataSource { get; } =
        new("AddDataSource", typeof(UserCommands), []);

    public static RoutedCommand RemoveDataSource { get; } =
        new("RemoveDataSource", typeof(UserCommands), []);

    public static RoutedCommand EditDataSource { get; } =
        new("EditDataSource", typeof(UserCommands), []);

    public static RoutedCommand ImportDataSource { get; } =
        new("ImportDataSource", typeof(UserCommands), []);

    public static RoutedCommand LoadDataSource { get; } =
        new("LoadDataSource", typeof(UserCommands), []);

    public static RoutedCommand ExportEstimatedValues { get; } =
        new("ExportEstimatedValues", typeof(UserCommands), []);

    public static RoutedCommand ExportProfileLikelihoods { get; } =
        new("ExportProfileLikelihoods", typeof(UserCommands), []);

    public static RoutedCommand ExportCovariance { get; } =
        new("ExportCovariance", typeof(UserCommands), []);

    public static RoutedCommand ExportCorrelation { get; } =
        new("ExportCorrelation", typeof(UserCommands), []);

    public static RoutedCommand ExportResiduals { get; } =
        new("ExportResiduals", typeof(UserCommands), []);

    public static RoutedCommand ExportEstimationLog { get; } =
        new("ExportEstimationLog", typeof(UserCommands), []);

    public static RoutedCommand ExportModelSnapshot { get; } =
        new("ExportModelSnapshot", typeof(UserCommands), []);

    public static RoutedCommand ExportEstimateReport { get; } =
        new("ExportEstimateReport", typeof(UserCommands), []);

    public static RoutedCommand ExportEstimateFile { get; } =
        new("ExportEstimateFile", typeof(UserCommands), []);

    public static RoutedCommand ExportEstimatePackage { get; } =
        new("ExportEstimatePackage", typeof(UserCommands), []);

    public static RoutedCommand CheckForUpdates { get; } =
        new("CheckForUpdates", typeof(UserCommands), []);

    public static RoutedUICommand CloseAllTabs { get; } =
        new("Close All Tabs", "CloseAllTabs", typeof(UserCommands), []);

    public static RoutedUICommand AllWindows { get; } =
        new("Windows", "AllWindows", typeof(UserCommands), []);

    public static RoutedUICommand Options { get; } =
        new("Options", "Options", typeof(UserCommands), []);

    public static RoutedUICommand HelpContents { get; } =
        new("Contents", "HelpContents", typeof(UserCommands), []);

    public static RoutedUICommand HelpIndex { get; } =
        new("Index", "HelpIndex", typeof(UserCommands), []);

    public static RoutedUICommand SearchHelp { get; } =
        new("Search", "SearchHelp", typeof(UserCommands), []);

    /// <summary>
    /// The display text here differs from the command name.
    /// </summary>
    public static RoutedUICommand About { get; } =
        new("About USER", "About", typeof(UserCommands), []);

    /// <summary>
    /// Ctrl+P, Ctrl+F and Ctrl+L are used for adding items, so these shortcuts are not free for
    /// printing, finding or other conventional uses.
    /// </summary>
    public static RoutedUICommand AddParameter { get; } =
        new("Add Parameter", "AddParameter", typeof(UserCommands), [new KeyGesture(Key.P, ModifierKeys.Control, "Ctrl+P")]);

    public static RoutedUICommand AddConvenienceFunction { get; } = new("Add Convenience Function",
                                                                        "AddConvenienceFunction",
                                                                        typeof(UserCommands),
                                                                        [new KeyGesture(Key.F, ModifierKeys.Control, "Ctrl+F")]);

    public static RoutedUICommand AddLikelihood { get; } =
        new("Add Likelihood", "AddLikelihood", typeof(UserCommands), [new KeyGesture(Key.L, ModifierKeys.Control, "Ctrl+L")]);
}
