/*
 * Wraps a document source as a layout item held in the application's Documents collection. Closing
 * notifies the source and then removes the wrapper. ToData records the source's type and
 * identifier, and whether this wrapper is the active document. Fragment navigation requests become
 * an event only when the fragment belongs to this source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using WELROREL.User.Desktop.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WELROREL.User.Desktop.Adapters;

public partial class UserDocument : ObservableObject, ILayoutItem
{
    private readonly UserApplication application;

    public UserDocument(UserApplication application, IDocumentSource source)
    {
        this.application = application;
        Source = source;
    }

    [ObservableProperty]
    public partial IDocumentSource Source { get; private set; }

    [RelayCommand]
    public void Close()
    {
        // The source is told before the wrapper leaves the collection.
        Source.OnClose();
        application.Documents.Remove(this);
    }

    public DataDocumentState ToData()
    {
        return new DataDocumentState(Source.Type, Source.Identifier, application.ActiveDocument == this);
    }

    public event EventHandler<NavigateEventArgs> FragmentNavigationRequested;

    public void NavigateToFragment(DocumentFragment fragment)
    {
        // Interface operands compare by reference, so a fragment from any other source object
        // raises nothing.
        if (fragment.Source == Source)
        {
            OnFragmentNavigationRequested(fragment);
        }
    }

    public override string ToString()
    {
        return base.ToString() + ": " + Source.ToString();
    }

    protected virtual void OnFragmentNavigationRequested(DocumentFragment fragment)
    {
        FragmentNavigationRequested?.Invoke(this, new NavigateEventArgs(fragment));
    }
}
