/*
 * Picks a WPF style by looking up the item's exact runtime type in a dictionary filled from XAML
 * content; null items, derived types and unlisted types fall back to the base selector.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace WELROREL.User.Desktop.Selectors;

[ContentProperty(nameof(StyleDictionary))]
public class TypeStyleSelector : StyleSelector
{
    public Dictionary<Type, Style> StyleDictionary { get; set; } = new();

    public override Style? SelectStyle(object? item, DependencyObject container)
    {
        if (item is not null)
        {
            var type = item.GetType();

            if (StyleDictionary.ContainsKey(type))
                return StyleDictionary[type];
        }

        return base.SelectStyle(item, container);
    }
}
