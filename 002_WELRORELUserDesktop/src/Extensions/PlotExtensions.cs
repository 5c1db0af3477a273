/*
 * Extension methods that draw two charts from a list of EstimateResidual records on a ScottPlot
 * plot. The first is an observed-versus-expected scatter with a y = x reference line. The second
 * plots Anscombe residuals by list position, with horizontal lines at 0 and ±1.96. Both hide the
 * title and tick labels, style their markers alike and return the scatter so callers can restyle
 * it. The first also swaps in SquareLayoutManager, which measures the axis panels, stacks them
 * along each edge and centres a square data area in the space left over.
 */
using WELROREL.User.Desktop.Adapters;

using ScottPlot.Plottables;
using ScottPlot.TickGenerators;

namespace WELROREL.User.Desktop.Extensions;

public static class PlotExtensions
{

    /// <summary>
    /// Hides the axis' tick marks and labels.
    /// </summary>
    public static void RemoveTickGenerator(this ScottPlot.IAxis self) => self.TickGenerator = new EmptyTickGenerator();

    public static Scatter AddObservedExpected(this ScottPlot.Plot self, IList<EstimateResidual> data)
    {
        double[] observed = data.Select(r => (double)r.Observed).ToArray();
        double[] expected = data.Select(r => r.Expected).ToArray();
        
        // Both axes share one upper limit so the reference line and points use the same scale; an
        // empty array counts as 1, e.g. observed max 12 and expected max 9.5 give 12, and empty
        // data gives 1.
        double max = Math.Max(
            observed.Length == 0 ? 1d : observed.Max(), 
            expected.Length == 0 ? 1d : expected.Max()
        );
        
        // The identity line is added before the scatter, so it sits beneath the markers.
        self.Add.Function(y => y).LineColor = ScottPlot.Color.FromHex("#0000FF");
        
        var scatter = self.Add.Scatter(observed, expected);
        scatter.LineStyle.IsVisible = false;
        scatter.MarkerStyle.Shape = ScottPlot.MarkerShape.FilledCircle;
        scatter.MarkerStyle.Size = 4;
        scatter.MarkerStyle.FillColor = ScottPlot.Color.FromHex("#000000");
        scatter.MarkerStyle.OutlineColor = ScottPlot.Color.FromHex("#000000");
        
        // Replaces the layout engine for this plot only; without it the data area takes the
        // figure's aspect ratio instead of a square.
        self.Layout.LayoutEngine = new SquareLayoutManager();
        self.Axes.SquareUnits();
        
        self.Axes.Title.IsVisible = false;
        self.Axes.Left.Label.Text = "Expected";
        self.Axes.Left.Min = 0;
        self.Axes.Left.Max = max;
        self.Axes.Left.RemoveTickGenerator();
        
        self.Axes.Bottom.Label.Text = "Observed";
        self.Axes.Bottom.Min = 0;
        self.Axes.Bottom.Max = max;
        self.Axes.Bottom.RemoveTickGenerator();
        
        self.Axes.Top.FrameLineStyle.IsVisible = false;
        self.Axes.Right.FrameLineStyle.IsVisible = false;

        return scatter;
    }

    public static Scatter AddResidualsPlot(this ScottPlot.Plot self, IList<EstimateResidual> data)
    {
        var zeroLine = self.Add.HorizontalLine(0);
        zeroLine.LineColor = ScottPlot.Color.FromHex("#000000");
        // Keeps the zero line out of the AutoScale call at the end, so only the other plottables
        // decide the limits.
        zeroLine.EnableAutoscale = false;

        var upper95Line = self.Add.HorizontalLine(1.96);
        upper95Line.LineColor = ScottPlot.Color.FromHex("#FF0000");
        upper95Line.LineStyle.Pattern = ScottPlot.LinePattern.DenselyDashed;

        var lower95Line = self.Add.HorizontalLine(-1.96);
        lower95Line.LineColor = ScottPlot.Color.FromHex("#FF0000");
        lower95Line.LineStyle.Pattern = ScottPlot.LinePattern.DenselyDashed;

        // X values run from 1 to Count, so each point's position is its index in the list plus
        // one.
        var scatter = self.Add.Scatter(Enumerable.Range(1, data.Count).ToArray(), data.Select(r => r.AnscombeResidual).ToArray());
        scatter.LineStyle.IsVisible = false;
        scatter.MarkerStyle.Shape = ScottPlot.MarkerShape.FilledCircle;
        scatter.MarkerStyle.Size = 4;
        scatter.MarkerStyle.FillColor = ScottPlot.Color.FromHex("#0000FF");
        scatter.MarkerStyle.OutlineColor = ScottPlot.Color.FromHex("#000000");
        
        self.Axes.Title.IsVisible = false;
        self.Axes.Left.RemoveTickGenerator();
        self.Axes.Bottom.RemoveTickGenerator();
        
        self.Axes.Bottom.FrameLineStyle.IsVisible = false;
        self.Axes.Top.FrameLineStyle.IsVisible = false;
        self.Axes.Right.FrameLineStyle.IsVisible = false;

        self.Axes.AutoScale();

        return scatter;
    }

    /// <summary>
    /// Lays out the data area as the largest square that fits inside the figure once every axis
    /// panel's margin is taken off.
    /// </summary>
    private class SquareLayoutManager : ScottPlot.ILayoutEngine
    {
        public ScottPlot.Layout GetLayout(ScottPlot.PixelRect figureRect, ScottPlot.Plot plot, ScottPlot.Paint paint)
        {
            ScottPlot.IPanel[] panels = plot.Axes.GetPanels();

            // Ticks are regenerated against the full figure size before measuring, because a
            // panel's measured size depends on its tick labels.
            panels.OfType<ScottPlot.IXAxis>().ToList().ForEach(x => x.RegenerateTicks(figureRect.Width, paint));
            panels.OfType<ScottPlot.IYAxis>().ToList().ForEach(x => x.RegenerateTicks(figureRect.Height, paint));

            Dictionary<ScottPlot.IPanel, float> sizes = panels.Select(p => new KeyValuePair<ScottPlot.IPanel, float>(p, MeasurePanel(p, paint))).ToDictionary();
            Dictionary<ScottPlot.IPanel, float> offsets = GetPanelOffsets(panels, sizes);

            // An edge's margin reaches past its outermost panel, at that panel's offset plus its size.
            // Max throws on an empty sequence, so each of the four edges needs at least one panel.
            float panelMarginLeft = panels.Where(p => p.Edge == ScottPlot.Edge.Left).Max(p => offsets[p] + sizes[p]);
            float panelMarginRight = panels.Where(p => p.Edge == ScottPlot.Edge.Right).Max(p => offsets[p] + sizes[p]);
            float panelMarginBottom = panels.Where(p => p.Edge == ScottPlot.Edge.Bottom).Max(p => offsets[p] + sizes[p]);
            float panelMarginTop = panels.Where(p => p.Edge == ScottPlot.Edge.Top).Max(p => offsets[p] + sizes[p]);

            // The square's side is the smaller of the width and height left after margins.
            float idealSize = Math.Min(figureRect.Width - panelMarginLeft - panelMarginRight, figureRect.Height - panelMarginBottom - panelMarginTop);

            // Any leftover space is split evenly on both sides. For an 800×600 figure at origin
            // with margins left 50, right 10, bottom 40, top 10, the side is min(740, 550) = 550,
            // giving x 145 to 695 and y 10 to 560.
            float xMin = (figureRect.Width - idealSize - panelMarginLeft - panelMarginRight) / 2 + figureRect.Left + panelMarginLeft;
            float xMax = (figureRect.Width - idealSize - panelMarginLeft - panelMarginRight) / 2 + figureRect.Left + idealSize + panelMarginLeft;
            float yMin = (figureRect.Height - idealSize - panelMarginBottom - panelMarginTop) / 2 + figureRect.Top + panelMarginTop;
            float yMax = (figureRect.Height - idealSize - panelMarginBottom - panelMarginTop) / 2 + figureRect.Top + idealSize + panelMarginTop;

            ScottPlot.PixelRect dataRect = new(
                left: xMin,
                right: xMax,
                bottom: yMax,
                top: yMin
            );
            
            return new ScottPlot.Layout(figureRect, dataRect, sizes, offsets);
        }
        
        private static float MeasurePanel(ScottPlot.IPanel p, ScottPlot.Paint paint)
        {
            // A panel whose minimum and maximum sizes are equal is never measured; otherwise its
            // measured size is clamped into that range.
            return p.MinimumSize == p.MaximumSize ? p.MinimumSize : ScottPlot.NumericConversion.Clamp(p.Measure(paint), p.MinimumSize, p.MaximumSize);
        }
        
        private static void CalculateOffsets(IEnumerable<ScottPlot.IPanel> panels, Dictionary<ScottPlot.IPanel, float> sizes, Dictionary<ScottPlot.IPanel, float> offsets)
        {
            float offset = 0;
            foreach (ScottPlot.IPanel panel in panels)
            {
                // Panels are stacked outward in enumeration order, e.g. left sizes 30 and 20 give
                // offsets 0 and 30, so that edge's margin is 50.
                offsets[panel] = offset;
                offset += sizes[panel];
            }
        }
        
        private static Dictionary<ScottPlot.IPanel, float> GetPanelOffsets(IEnumerable<ScottPlot.IPanel> panels, Dictionary<ScottPlot.IPanel, float> sizes)
        {
            Dictionary<ScottPlot.IPanel, float> offsets = new();
            // Each edge gets its own call, so offsets restart at zero on every edge.
            CalculateOffsets(panels.Where(x => x.Edge == ScottPlot.Edge.Left), sizes, offsets);
            CalculateOffsets(panels.Where(x => x.Edge == ScottPlot.Edge.Right), sizes, offsets);
            CalculateOffsets(panels.Where(x => x.Edge == ScottPlot.Edge.Bottom), sizes, offsets);
            CalculateOffsets(panels.Where(x => x.Edge == ScottPlot.Edge.Top), sizes, offsets);
            return offsets;
        }
    }
    
}
