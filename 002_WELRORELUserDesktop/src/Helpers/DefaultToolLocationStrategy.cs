using AvalonDock;
using AvalonDock.Layout;

using WELROREL.User.Desktop.Adapters;

using System.Linq;

namespace WELROREL.User.Desktop.Helpers;

/// <summary>
/// Defines a strategy for positioning specifc AvalonDock tool panes at application startup.
/// </summary>
public class DefaultToolLocationStrategy : ILayoutUpdateStrategy
{
  /// <summary>
  /// If an anchorable layout document does not have an identifier then:
  /// * If the content was UserWorkspaceTool, add it to the anchorable pane named Left.
  /// * If the content was UserIssuesTool, add it to the anchorable pane named Bottom.
  /// </summary>
  public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow,
                                     ILayoutContainer destinationContainer)
  {
    // Only anchorables without a ContentId are placed here. Others are left to AvalonDock's
    // default placement.
    if (anchorableToShow.ContentId is null)
    {
      LayoutAnchorablePane? pane;
      switch (anchorableToShow.Content)
      {
        case UserWorkspaceTool:
          // Add to Left pane.
          pane = GetAnchorablePaneByName(layout, "Left");
          pane?.Children.Add(anchorableToShow);
          // True tells AvalonDock the insertion was handled, so it does not insert the anchorable
          // anywhere else.
          return true;
        case UserIssuesTool:
          // Add to Bottom pane.
          pane = GetAnchorablePaneByName(layout, "Bottom");
          pane?.Children.Add(anchorableToShow);
          return true;
      }
    }
    // False lets AvalonDock place the anchorable itself.
    return false;
  }

  /// <summary>
  /// This implementation does nothing.
  /// </summary>
  public void AfterInsertAnchorable(LayoutRoot layout,
                                    LayoutAnchorable anchorableShown)
  { }

  // This implementation does nothing.
  public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow,
                                   ILayoutContainer destinationContainer)
  { return false; }

  // This implementation does nothing.
  public void AfterInsertDocument(LayoutRoot layout,
                                  LayoutDocument anchorableShown)
  { }

  /// <summary>
  /// Searches the whole layout tree and takes the first pane with that Name. It yields null when no
  /// pane has the name.
  /// </summary>
  private static LayoutAnchorablePane GetAnchorablePaneByName(LayoutRoot layout, string name)
  {
    return layout.Descendents().OfType<LayoutAnchorablePane>()
                 .FirstOrDefault(p => p.Name == name)!;
  }
}
