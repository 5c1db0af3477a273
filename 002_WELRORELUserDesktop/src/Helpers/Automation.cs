/*
 * Lets XAML name a dependency property to watch: the element becomes a polite live region and
 * raises a LiveRegionChanged automation event whenever that property's value changes. A private
 * PropertyWatcher, kept in a hidden attached property on the element, binds to the watched
 * property and forwards each change to the element's automation peer. Setting the value back to
 * null turns the live setting off and unbinds the watcher.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Data;

namespace WELROREL.User.Desktop.Helpers;

public static class Automation
{
    public static readonly DependencyProperty PoliteLiveSettingPropertyProperty =
        DependencyProperty.RegisterAttached(
            "PoliteLiveSettingProperty",
            typeof(DependencyProperty),
            typeof(Automation),
            new PropertyMetadata(null, PoliteLiveSettingPropertyPropertyChanged));

    /// <summary>
    /// Holds the element's watcher so it can be reused when the watched property changes and
    /// unbound when the value is cleared.
    /// </summary>
    private static readonly DependencyProperty PropertyWatcherProperty =
        DependencyProperty.RegisterAttached(
            "PropertyWatcher",
            typeof(PropertyWatcher),
            typeof(Automation));
    
    public static DependencyProperty? GetPoliteLiveSettingProperty(UIElement target) {
        return (DependencyProperty?)target.GetValue(PoliteLiveSettingPropertyProperty);
    }

    public static void SetPoliteLiveSettingProperty(UIElement target, DependencyProperty? value) {
        target.SetValue(PoliteLiveSettingPropertyProperty, value);
    }

    private static void PoliteLiveSettingPropertyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not UIElement element) {
            return;
        }

        // Null ends watching: the live setting goes to Off and the watcher's binding is cleared
        // before the watcher is dropped.
        if (e.NewValue is null) {
            element.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Off);

            if (element.GetValue(PropertyWatcherProperty) is PropertyWatcher oldWatcher) {
                oldWatcher.Unbind();
            }

            element.SetValue(PropertyWatcherProperty, null);
        } else {
            element.SetValue(AutomationProperties.LiveSettingProperty, AutomationLiveSetting.Polite);

            // The watcher is created on first use and then reused; Bind clears any earlier binding
            // first.
            var watcher = (PropertyWatcher)element.GetValue(PropertyWatcherProperty);

            if (watcher is null) {
                watcher = new PropertyWatcher();
                element.SetValue(PropertyWatcherProperty, watcher);
            }

            watcher.Bind(element, (DependencyProperty)e.NewValue);
        }
    }

    private class PropertyWatcher : DependencyObject
    {
        private static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register(
                "Target",
                typeof(object),
                typeof(PropertyWatcher),
                new PropertyMetadata(null, TargetPropertyChanged));

        private UIElement owner;

        public void Bind(UIElement owner, DependencyProperty property) {
            if (this.owner is not null) {
                Unbind();
            }

            this.owner = owner;

            var binding = new Binding
            {
                Source = owner,
                Path = new PropertyPath(property)
            };

            // Binds Target to the owner's watched property, so each change to that property runs
            // TargetPropertyChanged.
            BindingOperations.SetBinding(this, TargetProperty, binding);
        }

        public void Unbind() {
            BindingOperations.ClearBinding(this, TargetProperty);
            owner = null!;
        }

        private static void TargetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is not PropertyWatcher watcher) {
                return;
            }

            // FromElement returns null when no peer has been created for the owner, and then no
            // event is raised.
            var peer = UIElementAutomationPeer.FromElement(watcher.owner);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
