/*
 * AvalonEdit generator that draws each trailing space of a line as a one-character
 * non-breaking-space element. GetFirstInterestedOffset reports where the run of trailing spaces
 * starts, and ConstructElement replaces one space there. The editor then asks again from the next
 * offset, so each space in the run is handled in turn. Example: in "ab   ", offsets 2, 3 and 4
 * each become a non-breaking space.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;

namespace WELROREL.User.Desktop.View.Controls
{
    public partial class TrailingSpaceToNonBreakingGenerator : VisualLineElementGenerator
    {
        public static TrailingSpaceToNonBreakingGenerator Instance { get; } = new TrailingSpaceToNonBreakingGenerator();

        private TrailingSpaceToNonBreakingGenerator()
        {
        }

        public override int GetFirstInterestedOffset(int startOffset)
        {
            // Returns -1 when the rest of the line has no trailing spaces, which tells the editor
            // there is nothing here.
            GetMatch(startOffset, out var matchOffset);
            return matchOffset;
        }

        public override VisualLineElement ConstructElement(int offset)
        {
            var match = GetMatch(offset, out var matchOffset);
            // Acts only when the trailing run begins exactly at the offset being asked about.
            if (match.Success && matchOffset == offset)
            {
                return new FormattedTextElement("\u00a0", 1);
            }
            return null;
        }

        [GeneratedRegex("( +)$", RegexOptions.Compiled)]
        private static partial Regex TrailingSpaceRegex();

        private Match GetMatch(int startOffset, out int matchOffset)
        {
            var line = this.CurrentContext.VisualLine;
            // The text runs from startOffset to the end of the visual line's last document line,
            // so $ anchors at the line end.
            var segment = this.CurrentContext.GetText(startOffset, line.LastDocumentLine.EndOffset - startOffset);
            var match = TrailingSpaceRegex().Match(segment.Text, segment.Offset, segment.Count);
            if (match.Success)
            {
                // match.Index is relative to the backing string, so subtracting segment.Offset and
                // adding startOffset turns it into a document offset.
                matchOffset = match.Index - segment.Offset + startOffset;
            }
            else
            {
                matchOffset = -1;
            }
            return match;
        }
    }
}
