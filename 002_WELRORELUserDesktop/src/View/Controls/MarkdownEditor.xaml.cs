/*
 * Provides a Markdown editing control with an AvalonEdit source tab and a preview tab, and keeps
 * its text in two-way sync with the Markdown dependency property. Edits flow through
 * UpdateMarkdown into Markdown, outside changes flow back through MarkdownPropertyChanged, and
 * isInDocumentChanged stops the round trip. Switching to the preview tab renders the current
 * Markdown with Markdig into an HTML template that the static constructor loads once. IsPreviewing
 * and the selected tab each set the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using WELROREL.User.Desktop.Helpers;
using Markdig;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace WELROREL.User.Desktop.View.Controls
{
    using static TreeHelper;

    public partial class MarkdownEditor : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so typed text reaches the bound source.
        /// </summary>
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownEditor),
            new FrameworkPropertyMetadata(string.Empty, MarkdownPropertyChanged) { BindsTwoWayByDefault = true });

        public static readonly DependencyProperty IsPreviewingProperty = DependencyProperty.Register(nameof(IsPreviewing), typeof(bool), typeof(MarkdownEditor),
            new PropertyMetadata(false, IsPreviewingPropertyChanged));

        /// <summary>
        /// One pipeline, with Markdig's mathematics extension enabled, is shared by every preview
        /// render.
        /// </summary>
        private static readonly MarkdownPipeline MarkdownSettings = new MarkdownPipelineBuilder().UseMathematics().Build();
        /// <summary>
        /// Used as a composite format string whose {0} placeholder receives the rendered HTML.
        /// </summary>
        private static readonly string MarkdownFormat;
        private static readonly string MarkdownFormattingHtml;

        private bool isInDocumentChanged = false;

        /// <summary>
        /// If either resource fails to load, both fall back to empty strings, and string.Format
        /// then yields an empty preview instead of the type failing to initialize.
        /// </summary>
        static MarkdownEditor()
        {
            try
            {
                using (var stream = new StreamReader(Application.GetResourceStream(new Uri($"/Resources/MarkdownPreviewTemplate.html", UriKind.Relative)).Stream))
                {
                    MarkdownFormat = stream.ReadToEnd();
                }

                using (var stream = new StreamReader(Application.GetResourceStream(new Uri($"/Resources/MarkdownFormatting.html", UriKind.Relative)).Stream))
                {
                    MarkdownFormattingHtml = stream.ReadToEnd();
                }
            }
            catch
            {
                MarkdownFormat = string.Empty;
                MarkdownFormattingHtml = string.Empty;
            }
        }

        public MarkdownEditor()
        {
            InitializeComponent();

            Editor.Document.Changed += UpdateMarkdown;

            // Remove AvalonEdit tab handlers to allow tabbing
            var handler = new TextAreaDefaultInputHandler(Editor.TextArea);
            // First throws if a binding is absent, so each removal relies on the default handler
            // having registered it.
            handler.Editing.CommandBindings.Remove(handler.Editing.CommandBindings.First(b => b.Command == AvalonEditCommands.IndentSelection));
            handler.Editing.CommandBindings.Remove(handler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabForward));
            handler.Editing.CommandBindings.Remove(handler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabBackward));
            handler.Editing.InputBindings.Remove(handler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabForward));
            handler.Editing.InputBindings.Remove(handler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabBackward));
            Editor.TextArea.ActiveInputHandler = handler;

            // The formatting help page is fixed, so it is assigned once per instance.
            MarkdownFormatting.Content = MarkdownFormattingHtml;
        }

        public string Markdown
        {
            get => (string)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        public bool IsPreviewing
        {
            get => (bool)GetValue(IsPreviewingProperty);
            set => SetValue(IsPreviewingProperty, value);
        }

        private static void MarkdownPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skips the write while UpdateMarkdown is running, so typed text is not written back
            // into the document.
            if (d is MarkdownEditor control && !control.isInDocumentChanged)
            {
                control.Editor.Document.Text = (string)e.NewValue;
            }
        }

        private static void IsPreviewingPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MarkdownEditor control)
            {
                // Index 1 is the preview tab and 0 the editor. Selecting a tab raises
                // SelectedTabChanged, which sets IsPreviewing back to the same value, so no
                // further change callback runs and the loop ends there.
                control.Tabs.SelectedIndex = ((bool)e.NewValue) ? 1 : 0;
            }
        }

        /// <summary>
        /// Moving focus to the enclosing Window keeps keyboard input in WPF; when no Window
        /// ancestor is found, focus is left as it is.
        /// </summary>
        private void ResetFocusToWindowIfInWebView(object sender, RoutedEventArgs e)
        {
            // Calling IsWebViewControlVisiblyFocused or PresentationSource.FromVisual here throws an exception
            // Instead we use Keyboard.FocusedElement to see if WebView or WinForms have had focus taken
            if (Keyboard.FocusedElement is null)
            {
                // Reset focus to top-level element
                var topLevelElement = this.FindParentOrDefault<Window>();

                if (topLevelElement != null)
                {
                    Keyboard.Focus(topLevelElement);
                }
            }
        }

        private void SelectedTabChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection changes before the control loads are ignored, so the initial tab selection
            // neither renders nor flips IsPreviewing.
            if (IsLoaded)
            {
                if (Tabs.SelectedContent == Preview)
                {
                    // Renders only on switching to the preview, so "# Hi" is inserted at {0} as
                    // "<h1>Hi</h1>"; edits made while previewing appear only after the next
                    // switch.
                    Preview.Content = string.Format(MarkdownFormat, Markdig.Markdown.ToHtml(Markdown, MarkdownSettings));
                    IsPreviewing = true;
                }
                else
                {
                    IsPreviewing = false;
                }
            }

            // Marked handled so this SelectionChanged stops here and doesn't bubble up to ancestor
            // selectors listening for their own changes.
            e.Handled = true;
        }

        private void UpdateMarkdown(object? sender, DocumentChangeEventArgs e)
        {
            // The flag tells MarkdownPropertyChanged, which runs synchronously inside this
            // assignment, that the change came from the document.
            isInDocumentChanged = true;
            Markdown = Editor.Document.Text;
            isInDocumentChanged = false;
        }
    }
}
