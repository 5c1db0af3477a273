using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;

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
    /// ObservableRecipient receives messages only while IsActive, so hidden panes get none, and a
    /// pane shown again takes up the active workspace afresh. A pane still being built is not
    /// among the tools yet and sets itself up. If isVisible is false at construction, the value
    /// does not change and the pane starts inactive.
    /// </summary>
    partial void OnIsVisibleChanged(bool oldValue, bool newValue)
    {
        IsActive = newValue;
        if (newValue && Application!.Tools.Contains(this) && this is IRecipient<PropertyChangedMessage<Workspace>> recipient)
        {
            recipient.Receive(new PropertyChangedMessage<Workspace>(this, nameof(UserApplication.ActiveWorkspace), Application.ActiveWorkspace, Application.ActiveWorkspace));
        }
    }
}
