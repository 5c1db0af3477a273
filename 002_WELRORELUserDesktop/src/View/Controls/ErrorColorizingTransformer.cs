/*
 * Draws a red wavy underline under the error parts of an expression shown in an AvalonEdit editor.
 * SetExpression must run before rendering: it collects the text span of each ErrorExpression and
 * merges overlapping spans into errorMarkers. ColorizeLine then clips each stored span to the line
 * being drawn and decorates that part. The wavy pen is built once in the static constructor and
 * shared by all instances.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using WELROREL.User.Desktop.Model;

namespace WELROREL.User.Desktop.View.Controls;

public class ErrorColorizingTransformer : DocumentColorizingTransformer
{
    private static readonly Pen ErrorPen;

    List<TextSpan> errorMarkers = [];

    static ErrorColorizingTransformer()
    {
        var pen = new Pen(new SolidColorBrush(Colors.Red), 0.2)
        {
            StartLineCap = PenLineCap.Square,
            EndLineCap = PenLineCap.Square,
        };

        // One Bezier stroke from (0,1) to (3,1), tiled in absolute 6x4 units, forms the repeating
        // wave.
        var geometry = new PathGeometry([
            new PathFigure(new Point(0, 1), [
                new BezierSegment(
                    new Point(1, 0), new Point(2, 2), new Point(3, 1),
                    isStroked: true)
            ], closed: false)]);
        var drawing = new DrawingBrush()
        {
            Viewport = new Rect(0, 0, 6, 4),
            ViewportUnits = BrushMappingMode.Absolute,
            TileMode = TileMode.Tile,
            Drawing = new GeometryDrawing(null, pen, geometry),
        };

        ErrorPen = new Pen(drawing, 4);
    }

    public void SetExpression(UserExpression expression)
    {
        // Clearing first means a null expression leaves no markers, so earlier underlines
        // disappear.
        errorMarkers.Clear();
        if (expression != null)
        {
            var spans = GetErrorSpans(expression).ToList();

            // Merge overlapping spans.
            if (spans.Count > 0)
            {
                var currentStart = spans[0].Start;
                var currentEnd = spans[0].End;

                // Each span is compared only with the current merged run, so overlaps join only
                // when spans arrive ordered by Start; a span starting exactly at currentEnd also
                // joins, e.g. (2,5),(5,7),(9,12) gives (2,7),(9,12).
                foreach (var span in spans.Skip(1))
                {
                    if (span.Start > currentEnd)
                    {
                        // no overlap
                        errorMarkers.Add(new TextSpan(currentStart, currentEnd));
                        currentStart = span.Start;
                        currentEnd = span.End;
                    }
                    else if (span.End > currentEnd)
                    {
                        // Overlapping, extend the end
                        currentEnd = span.End;
                    }
                }

                errorMarkers.Add(new TextSpan(currentStart, currentEnd));
            }
        }
    }

    record TextSpan(int Start, int End);

    protected override void ColorizeLine(DocumentLine line)
    {
        foreach (var errorSpan in errorMarkers)
        {
            if (errorSpan.Start >= line.Offset || errorSpan.End >= line.Offset)
            {
                if (errorSpan.Start <= line.EndOffset || errorSpan.End <= line.EndOffset)
                {
                    // Clipping with Max/Min keeps a multi-line span inside this line, e.g. span
                    // (8,20) on a line spanning 10..15 decorates 10..15.
                    ChangeLinePart(Math.Max(line.Offset, errorSpan.Start), Math.Min(line.EndOffset, errorSpan.End), AddErrorDecoration);
                }
            }
        }
    }

    private static IEnumerable<TextSpan> GetErrorSpans(UserExpression expression)
    {
        // Errors whose position TryGetSpan cannot find are dropped and get no underline; End is
        // start plus length.
        return expression.DescendantsOfType<ErrorExpression>()
            .Select(error => (Found: expression.TryGetSpan(error, out var start, out var length), Span: new TextSpan(start, start + length)))
            .Where(t => t.Found)
            .Select(t => t.Span);
    }

    private static void AddErrorDecoration(VisualLineElement element)
    {
        var textDecorationCollection = new TextDecorationCollection();
        // The error decoration goes first and the element's existing decorations are copied after
        // it, so they are kept rather than replaced.
        textDecorationCollection.Add(new TextDecoration() { Pen = ErrorPen });
        if (element.TextRunProperties.TextDecorations != null)
        {
            foreach (var textDecoration in element.TextRunProperties.TextDecorations)
            {
                textDecorationCollection.Add(textDecoration);
            }
        }

        element.TextRunProperties.SetTextDecorations(textDecorationCollection);
    }
}
