/*
 * WPF control that draws EstimateResidual items from DataSource as a ScottPlot chart through
 * AddObservedExpected. Changing DataSource, or changing the bound collection's contents, clears
 * the whole plot and rebuilds it. Mouse movement shows a tooltip for the nearest point, which it
 * looks up with the scatter data kept from the last rebuild. A tooltip is matched to its item by
 * index, which works because ResetPlot and PlotMouseMove build their lists from the same view in
 * the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Extensions;
using ScottPlot;
using ScottPlot.Plottables;

namespace WELROREL.User.Desktop.View.Controls
{
    /// <summary>
    /// Interaction logic for ObservedExpectedPlot.xaml
    /// </summary>
    public partial class ObservedExpectedPlot : UserControl
    {
        /// <summary>
        /// The default is an empty EstimateResidual sequence, so the view and plot are valid before
        /// any binding.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(nameof(DataSource), typeof(IEnumerable), typeof(ObservedExpectedPlot), new UIPropertyMetadata(Enumerable.Empty<EstimateResidual>(), DataSourcePropertyChanged));
        private ICollectionView dataSourceView;
        private IScatterSource scatterData;
        private Tooltip mouseTip;

        public ObservedExpectedPlot()
        {
            this.InitializeComponent();
            // The default view gets no CollectionChanged handler here. The subscription is first
            // attached when DataSource changes.
            dataSourceView = CollectionViewSource.GetDefaultView(this.DataSource);
            this.ResetPlot();
        }

        public IEnumerable DataSource
        {
            get => (IEnumerable)this.GetValue(DataSourceProperty);
            set => this.SetValue(DataSourceProperty, value);
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old view to the new one, so edits to a
        /// collection that is no longer bound stop redrawing this plot. A null DataSource is shown as
        /// the empty default.
        /// </summary>
        private static void DataSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var plot = (ObservedExpectedPlot)d;
            ((INotifyCollectionChanged)plot.dataSourceView).CollectionChanged -= plot.DataSourceChanged;
            plot.dataSourceView = CollectionViewSource.GetDefaultView(e.NewValue ?? Enumerable.Empty<EstimateResidual>());
            ((INotifyCollectionChanged)plot.dataSourceView).CollectionChanged += plot.DataSourceChanged;
            plot.ResetPlot();
        }

        private void ResetPlot()
        {
            this.PlotControl.Plot.Clear();
            // OfType drops items that aren't EstimateResidual. The order follows the view,
            // including any sorting or filtering applied to it.
            var data = this.dataSourceView.OfType<EstimateResidual>().ToList();
            var scatter = this.PlotControl.Plot.AddObservedExpected(data);
            // Kept only for hit-testing. GetNearest's point.Index indexes this same ordering.
            this.scatterData = scatter.Data;
            this.PlotControl.Refresh();
        }

        private void DataSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.ResetPlot();
        }

        private void PlotMouseMove(object sender, MouseEventArgs e)
        {
            if (this.scatterData is not null)
            {
                // Rebuilt on each move so that point.Index lines up with the view's current
                // contents.
                var data = this.dataSourceView.OfType<EstimateResidual>().ToList();
                var mousePosition = e.GetPosition(this.PlotControl);
                var coordinates = this.PlotControl.Plot.GetCoordinates(new Pixel(mousePosition.X, mousePosition.Y));
                // Finds the nearest plotted point within 15 pixels of the cursor, using the last
                // render's layout.
                var point = this.scatterData.GetNearest(coordinates, this.PlotControl.Plot.LastRender, 15);
                // The previous tooltip is removed first, so at most one is shown.
                if (this.mouseTip is not null)
                {
                    this.PlotControl.Plot.PlottableList.Remove(this.mouseTip);
                    this.mouseTip = null;
                }
                if (point.IsReal)
                {
                    var loc = this.PlotControl.Plot.GetPixel(point.Coordinates);
                    // Example: a cursor at y=50 is inside the top 64 pixels, so the label goes 40
                    // pixels below the point. Otherwise it goes 32 pixels above.
                    if (mousePosition.Y < 64)
                    {
                        loc = loc.MovedDown(40);
                    }
                    else
                    {
                        loc = loc.MovedUp(32);
                    }
                    // The label shows the category and the Anscombe residual to three decimals,
                    // for example "X (0.125)".
                    this.mouseTip = this.PlotControl.Plot.Add.Tooltip(point.Coordinates, $"{data[point.Index].Category} ({data[point.Index].AnscombeResidual:F3})", this.PlotControl.Plot.GetCoordinates(loc));
                    this.mouseTip.LineStyle.Hairline = true;
                    this.mouseTip.LabelBorderRadiusX = 8;
                    this.mouseTip.LabelBorderRadiusY = 8;
                }

                // Refreshes even when no point is found, so a removed tooltip disappears from the
                // screen.
                this.PlotControl.Refresh();
            }
        }
    }
}
