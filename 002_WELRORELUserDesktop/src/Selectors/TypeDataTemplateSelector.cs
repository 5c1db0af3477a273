using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace WELROREL.User.Desktop.Selectors;

/// <summary>
/// Lets XAML list the templates as direct children, keyed by type.
/// </summary>
[ContentProperty(nameof(TemplateDictionary))]
public class TypeDataTemplateSelector : DataTemplateSelector
{
    public Dictionary<Type, DataTemplate> TemplateDictionary { get; set; } = new();

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        var type = item?.GetType();

        // Matches the exact runtime type only; subclasses and null content fall back to the base
        // selector.
        if (type != null && TemplateDictionary.ContainsKey(type))
            return TemplateDictionary[type];

        return base.SelectTemplate(item, container);
    }
}
