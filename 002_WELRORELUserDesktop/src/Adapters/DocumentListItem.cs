/*
 * Wraps a document for list display, keeping its one-based position and whether it is the
 * application's active document current through handlers on the application's collection and
 * property events.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace WELROREL.User.Desktop.Adapters
{
    public partial class DocumentListItem : ObservableObject
    {
        [ObservableProperty]
        public partial int Index { get; private set; }
        [ObservableProperty]
        public partial UserDocument Document { get; private set; }
        [ObservableProperty]
        public partial bool IsActive { get; private set; }

        public DocumentListItem(UserApplication application, UserDocument document)
        {
            // IndexOf returns -1 when the document is absent, so Index becomes 0 then; the first
            // document gets 1.
            Index = application.Documents.IndexOf(document) + 1;
            Document = document;
            IsActive = application.ActiveDocument == document;

            application.Documents.CollectionChanged += (_, _) =>
            {
                Index = application.Documents.IndexOf(document) + 1;
            };

            application.PropertyChanged += (_, e) =>
            {
                IsActive = application.ActiveDocument == document;
            };
        }
    }
}
