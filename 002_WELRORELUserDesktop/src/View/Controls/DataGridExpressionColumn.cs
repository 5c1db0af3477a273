namespace WELROREL.User.Desktop.View.Controls;

/// <summary>
/// Shows a read-only text block and swaps in an ExpressionEditor while the cell is edited.
/// </summary>
public class DataGridExpressionColumn : DataGridTextColumn
{
    public BindingBase ExpressionBinding { get; set; } = default!;

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        // "10pt" converts to device-independent units: 10 × 96 / 72 ≈ 13.33.
        TextBlock textBlock = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = (double)new FontSizeConverter().ConvertFromString("10pt")!,
        };

        if (Binding != null)
        {
            textBlock.SetBinding(TextBlock.TextProperty, Binding);
        }

        return textBlock;
    }

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        ExpressionEditor expressionEditor = new ExpressionEditor
        {
            SingleLine = true,
        };

        if (Binding != null)
        {
            // The same Binding feeds both display and editing, so edits are written back through
            // it.
            expressionEditor.SetBinding(ExpressionEditor.ExpressionTextProperty, Binding);
        }

        if (ExpressionBinding != null)
        {
            // ExpressionBinding is optional; when it is unset the editor gets only the text.
            expressionEditor.SetBinding(ExpressionEditor.ExpressionProperty, ExpressionBinding);
        }

        return expressionEditor;
    }

    protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
    {
        if (editingElement is ExpressionEditor expressionEditor)
        {
            // Set focus on the editor - this flows through to the internal text editor component.
            expressionEditor.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

            if (editingEventArgs is TextCompositionEventArgs textCompositionEventArgs)
            {
                // We are editing by typing, so replace the whole text.
                var newText = textCompositionEventArgs.Text;

                // Allow single character to handle "backspace"
                if (newText == "\b")
                    newText = string.Empty;

                expressionEditor.ExpressionText = newText;

                // Set caret to the end of the new text.
                expressionEditor.Select(newText.Length, 0);
            }
            else if (editingEventArgs is MouseButtonEventArgs mouseEventArgs)
            {
                // A click puts the caret where the user clicked; a negative index leaves the
                // editor's own caret in place.
                int characterIndex = expressionEditor.GetCharacterIndexFromPoint(mouseEventArgs.GetPosition(expressionEditor));
                if (characterIndex >= 0)
                {
                    expressionEditor.Select(characterIndex, 0);
                }
            }
            else
            {
                // Other ways of starting an edit, such as F2, select the whole text.
                expressionEditor.SelectAll();
            }
        }

        return base.PrepareCellForEdit(editingElement, editingEventArgs);
    }

    protected override void RefreshCellContent(FrameworkElement element, string propertyName)
    {
        // Do not set the content again while we are editing.
        // This would wipe out any input while cells are recyled.
    }
}
