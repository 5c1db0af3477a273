/*
 * Declares the last window state, position and size, the last and default dock layout strings, an
 * observable recent-files list and a MaxRecentFiles setting.
 */
using System.Collections.ObjectModel;

namespace WELROREL.User.Desktop.Services;

public interface IApplicationSettings
{
    string LastWindowState { get; set; }

    double LastWindowLeft { get; set; }

    double LastWindowTop { get; set; }

    double LastWindowWidth { get; set; }

    double LastWindowHeight { get; set; }

    string LastDockLayout { get; set; }

    string DefaultDockLayout { get; }

    ObservableCollection<string> RecentFiles { get; }

    int MaxRecentFiles { get; set; }
}
