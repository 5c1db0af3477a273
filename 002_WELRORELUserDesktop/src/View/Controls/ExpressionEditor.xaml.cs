/*
 * Wraps an AvalonEdit text editor as a WPF control whose text stays in two-way sync with the
 * ExpressionText dependency property, and whose display is driven by a UserExpression. Typed text
 * flows from the document through UpdateExpression into ExpressionText. Outside bindings flow back
 * through ExpressionTextPropertyChanged, and the isInDocumentChanged flag stops that echo. Setting
 * Expression hands the expression to the error transformer and forces a repaint. SingleLine swaps
 * between two input handlers built in the constructor, which differ only in whether Enter can
 * break a line, and every instance shares one highlighting definition loaded by the static
 * constructor.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using WELROREL.User.Desktop.Helpers;

using WELROREL.User.Desktop.Model;

using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;

namespace WELROREL.User.Desktop.View.Controls
{
    using static TreeHelper;

    public partial class ExpressionEditor : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so edits typed into the control reach the bound source without
        /// Mode=TwoWay in markup; the default value is an empty string.
        /// </summary>
        public static readonly DependencyProperty ExpressionTextProperty = DependencyProperty.Register(nameof(ExpressionText), typeof(string), typeof(ExpressionEditor),
            new FrameworkPropertyMetadata(string.Empty, ExpressionTextPropertyChanged) { BindsTwoWayByDefault = true });

        /// <summary>
        /// Leaves the text untouched; its change callback only feeds the error transformer and
        /// repaints the view.
        /// </summary>
        public static readonly DependencyProperty ExpressionProperty =
            DependencyProperty.Register(nameof(Expression), typeof(UserExpression), typeof(ExpressionEditor),
            new FrameworkPropertyMetadata(null, ExpressionPropertyChanged));

        /// <summary>
        /// Defaults to false, which matches the multi-line handler the constructor installs, so no
        /// swap is needed until it becomes true.
        /// </summary>
        public static readonly DependencyProperty SingleLineProperty = DependencyProperty.Register(nameof(SingleLine), typeof(bool), typeof(ExpressionEditor),
            new FrameworkPropertyMetadata(false, SingleLinePropertyChanged));

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(ExpressionEditor),
            new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Shared by every instance; it stays null when the resource can't be opened or parsed, and
        /// editors then get no highlighting.
        /// </summary>
        private static readonly IHighlightingDefinition? HighlightingDefinition;

        private readonly ErrorColorizingTransformer errorTransformer = new();
        private readonly TextAreaDefaultInputHandler singleLineInputHandler;
        private readonly TextAreaDefaultInputHandler multiLineInputHandler;
        /// <summary>
        /// True only while UpdateExpression is pushing document text into ExpressionText, so the
        /// property callback knows not to write that same text back into the document.
        /// </summary>
        private bool isInDocumentChanged = false;

        /// <summary>
        /// Runs once, before the first instance is built; any failure opening or parsing the
        /// resource is swallowed, so building the control still succeeds.
        /// </summary>
        static ExpressionEditor()
        {
            try
            {
                using var stream = new StreamReader(Application.GetResourceStream(new Uri($"/Resources/UserExpression.xshd", UriKind.Relative)).Stream);
                using var reader = XmlReader.Create(stream);

                // No resolver is passed, so the definition is loaded on its own and cannot pull in
                // rules from other named definitions.
                HighlightingDefinition = HighlightingLoader.Load(reader, null);
            }
            catch { }
        }

        public ExpressionEditor()
        {
            InitializeComponent();

            // The multi-line handler keeps Enter but drops the indent and tab commands and their
            // key gestures, so with IsTabStop set, Tab moves focus on instead of inserting a tab.
            multiLineInputHandler = new TextAreaDefaultInputHandler(Editor.TextArea);
            // First throws if a binding is absent, so each removal relies on the default handler
            // having registered that command or gesture.
            multiLineInputHandler.Editing.CommandBindings.Remove(multiLineInputHandler.Editing.CommandBindings.First(b => b.Command == AvalonEditCommands.IndentSelection));
            multiLineInputHandler.Editing.CommandBindings.Remove(multiLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabForward));
            multiLineInputHandler.Editing.CommandBindings.Remove(multiLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabBackward));
            multiLineInputHandler.Editing.InputBindings.Remove(multiLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabForward));
            multiLineInputHandler.Editing.InputBindings.Remove(multiLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabBackward));

            // The single-line handler makes the same removals and also drops both Enter commands
            // and their gestures, so pressing Enter adds no line; text set through ExpressionText
            // can still contain line breaks.
            singleLineInputHandler = new TextAreaDefaultInputHandler(Editor.TextArea);
            singleLineInputHandler.Editing.CommandBindings.Remove(singleLineInputHandler.Editing.CommandBindings.First(b => b.Command == AvalonEditCommands.IndentSelection));
            singleLineInputHandler.Editing.CommandBindings.Remove(singleLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.EnterParagraphBreak));
            singleLineInputHandler.Editing.CommandBindings.Remove(singleLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.EnterLineBreak));
            singleLineInputHandler.Editing.CommandBindings.Remove(singleLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabForward));
            singleLineInputHandler.Editing.CommandBindings.Remove(singleLineInputHandler.Editing.CommandBindings.First(b => b.Command == EditingCommands.TabBackward));
            singleLineInputHandler.Editing.InputBindings.Remove(singleLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.EnterParagraphBreak));
            singleLineInputHandler.Editing.InputBindings.Remove(singleLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.EnterLineBreak));
            singleLineInputHandler.Editing.InputBindings.Remove(singleLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabForward));
            singleLineInputHandler.Editing.InputBindings.Remove(singleLineInputHandler.Editing.InputBindings.First(b => b.Command == EditingCommands.TabBackward));

            Editor.SyntaxHighlighting = HighlightingDefinition;
            // Starts in multi-line mode; SingleLinePropertyChanged swaps in the other handler
            // later.
            Editor.TextArea.ActiveInputHandler = multiLineInputHandler;
            Editor.TextArea.IsTabStop = true;
            // The transformer stays attached for the life of the control, and only the expression
            // it is given changes.
            Editor.TextArea.TextView.LineTransformers.Add(errorTransformer);
            // https://github.com/icsharpcode/AvalonEdit/issues/177
            // Replace trailing whitespace to not impact layout width
            Editor.TextArea.TextView.ElementGenerators.Add(TrailingSpaceToNonBreakingGenerator.Instance);

            // Raised for every document change, whether typed or caused by
            // ExpressionTextPropertyChanged replacing the text.
            Editor.Document.Changed += UpdateExpression;
        }

        public string ExpressionText
        {
            get => (string)GetValue(ExpressionTextProperty);
            set => SetValue(ExpressionTextProperty, value);
        }

        public UserExpression Expression
        {
            get => (UserExpression)GetValue(ExpressionProperty);
            set => SetValue(ExpressionProperty, value);
        }

        public bool SingleLine
        {
            get => (bool)GetValue(SingleLineProperty);
            set => SetValue(SingleLineProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public void Select(int start, int length)
        {
            Editor.Select(start, length);
        }

        /// <summary>
        /// Maps a point in the editor's coordinates to a zero-based character offset, so a point
        /// over the third character of the first line gives 2; a point over no text position gives
        /// -1.
        /// </summary>
        public int GetCharacterIndexFromPoint(Point point)
        {
            var position = Editor.GetPositionFromPoint(point);

            return (position is not null) ? Editor.Document.GetOffset(position.Value.Location) : -1;
        }

        public void SelectAll()
        {
            Editor.SelectAll();
        }

        private static void ExpressionTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skips the write when the change came from UpdateExpression; otherwise every
            // keystroke would replace the whole document and raise Changed again.
            if (d is ExpressionEditor control && !control.isInDocumentChanged)
            {
                control.Editor.Document.Text = (string)e.NewValue;
            }
        }

        private static void ExpressionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ExpressionEditor editor)
            {
                // Any value that isn't a UserExpression, null included, reaches the transformer as
                // null.
                editor.errorTransformer.SetExpression(e.NewValue as UserExpression);
                // The text itself hasn't changed, so without an explicit redraw the view would
                // keep the colouring of the previous expression.
                editor.Editor.TextArea.TextView.Redraw();
            }
        }

        private static void SingleLinePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ExpressionEditor editor)
            {
                // Only a boxed true selects the single-line handler; any other value selects the
                // multi-line one.
                if (e.NewValue is true)
                    editor.Editor.TextArea.ActiveInputHandler = editor.singleLineInputHandler;
                else
                    editor.Editor.TextArea.ActiveInputHandler = editor.multiLineInputHandler;
            }
        }

        private void UpdateExpression(object? sender, DocumentChangeEventArgs e)
        {
            // The flag brackets the assignment because SetValue runs ExpressionTextPropertyChanged
            // synchronously, and that callback must see this change as coming from the document.
            isInDocumentChanged = true;
            ExpressionText = Editor.Document.Text;
            isInDocumentChanged = false;
        }
    }
}
