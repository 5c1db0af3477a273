// Stand-in for AvalonDock's XmlLayoutSerializer: saves which contents are open (by ContentId) and restores them.
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization;

/// <summary>Raised per saved content; set Content to the model to show, or Cancel to leave it out.</summary>
public class LayoutSerializationCallbackEventArgs(LayoutContent model, object? previousContent) : CancelEventArgs
{
    /// <summary>The restored content; its ContentId and Title are the saved ones.</summary>
    public LayoutContent Model { get; } = model;

    /// <summary>Starts as the model of the current content with the same ContentId, if any.</summary>
    public object? Content { get; set; } = previousContent;
}

/// <summary>
/// Writes &lt;LayoutRoot&gt; with a &lt;LayoutAnchorablePane Name="..."&gt; or &lt;LayoutDocumentPane&gt; per pane and a
/// &lt;LayoutAnchorable&gt; or &lt;LayoutDocument&gt; per content that has a ContentId (attributes ContentId, Title,
/// IsSelected, IsActive, IsVisible). Reading accepts these elements at any depth.
/// </summary>
public class XmlLayoutSerializer(DockingManager manager)
{
    public DockingManager Manager { get; } = manager;

    public event EventHandler<LayoutSerializationCallbackEventArgs>? LayoutSerializationCallback;

    public void Serialize(TextWriter writer)
    {
        var root = new XElement("LayoutRoot", Manager.Layout.Children.OfType<ILayoutContainer>().Select(pane =>
            new XElement(pane is LayoutDocumentPane ? "LayoutDocumentPane" : "LayoutAnchorablePane",
                pane is LayoutAnchorablePane { Name: { } name } ? new XAttribute("Name", name) : null,
                pane.Children.OfType<LayoutContent>().Where(c => !string.IsNullOrEmpty(c.ContentId)).Select(c =>
                    new XElement(c is LayoutAnchorable ? "LayoutAnchorable" : "LayoutDocument",
                        new XAttribute("ContentId", c.ContentId!),
                        c.Title is { } title ? new XAttribute("Title", title) : null,
                        c.IsSelected ? new XAttribute("IsSelected", true) : null,
                        c.IsActive ? new XAttribute("IsActive", true) : null,
                        c is LayoutAnchorable { IsVisible: false } ? new XAttribute("IsVisible", false) : null)))));
        new XDocument(root).Save(writer);
    }

    public void Deserialize(TextReader reader)
    {
        var document = XDocument.Load(reader);
        List<RestoredContent> restored = [];
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName is "LayoutDocument" or "LayoutAnchorable"))
        {
            var contentId = (string?)element.Attribute("ContentId");
            if (string.IsNullOrEmpty(contentId)) continue;
            bool hidden = element.Ancestors().Any(a => a.Name.LocalName == "Hidden");
            LayoutContent model = element.Name.LocalName == "LayoutDocument"
                ? new LayoutDocument()
                : new LayoutAnchorable { IsVisible = !hidden && Flag(element, "IsVisible", true) };
            model.ContentId = contentId;
            model.Title = (string?)element.Attribute("Title");
            var args = new LayoutSerializationCallbackEventArgs(model, Manager.FindContentById(contentId)?.Content);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel || args.Content is null) continue;
            model.Content = args.Content;
            var paneName = (string?)element.Ancestors().FirstOrDefault(a => a.Name.LocalName == "LayoutAnchorablePane")?.Attribute("Name");
            restored.Add(new RestoredContent(model, paneName, Flag(element, "IsSelected", false), Flag(element, "IsActive", false)));
        }
        Manager.ApplyLayout(restored);
    }

    private static bool Flag(XElement element, string name, bool defaultValue) =>
        bool.TryParse((string?)element.Attribute(name), out var value) ? value : defaultValue;
}

internal sealed record RestoredContent(LayoutContent Model, string? PaneName, bool IsSelected, bool IsActive);
