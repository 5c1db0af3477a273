/*
 * Event data carrying the document fragment to navigate to.
 */
namespace WELROREL.User.Desktop.Adapters
{
    public class NavigateEventArgs(DocumentFragment fragment) : EventArgs
    {
        public DocumentFragment Fragment => fragment;
    }
}
