// Stand-in for AvalonDock's XAML namespace mapping.
using System.Windows.Markup;

[assembly: XmlnsPrefix("https://github.com/Dirkster99/AvalonDock", "avalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Controls")]
