using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

public abstract partial class UserToolBase : ObservableRecipient, ILayoutItem
{
    [ObservableProperty]
    public partial UserApplication? Application { get; private set; }

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isVisible;

    protected UserToolBase(UserApplication application, bool isVisible)
        : base(application.Messenger)
    {
        Application = application;
        IsVisible = isVisible;
    }

    [RelayCommand]
    public void Hide()
    {
        IsVisible = false;
    }

    /// <summary>
    /// ObservableRecipient receives messages only while IsActive, so hidden panes get none. If
    /// isVisible is false at construction, the value does not change and the pane starts inactive.
    /// </summary>
    partial void OnIsVisibleChanged(bool oldValue, bool newValue)
    {
        IsActive = newValue;
    }
}
