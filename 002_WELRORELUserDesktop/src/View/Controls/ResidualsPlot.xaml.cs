/*
 * WPF control that shows EstimateResidual items from DataSource as a ScottPlot residuals chart
 * built by AddResidualsPlot. A new DataSource, or any change to the bound collection, clears and
 * redraws the entire plot. As the mouse moves, the nearest data point gets a tooltip, found
 * through the scatter data kept from the last redraw. Labels are picked by index, which holds
 * because both methods build their lists from the same view in the same order.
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
    /// Interaction logic for ResidualsPlot.xaml
    /// </summary>
    public partial class ResidualsPlot : UserControl
    {
        /// <summary>
        /// The empty EstimateResidual default lets the constructor build a view and plot before
        /// anything is bound.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty = DependencyProperty.Register(nameof(DataSource), typeof(IEnumerable), typeof(ResidualsPlot), new PropertyMetadata(Enumerable.Empty<EstimateResidual>(), DataSourcePropertyChanged));
        private ICollectionView dataSourceView;
        private IScatterSource scatterData;
        private Tooltip mouseTip;

        public ResidualsPlot()
        {
            this.InitializeComponent();
            // No CollectionChanged handler is attached to this default view. Subscriptions start
            // in DataSourcePropertyChanged.
            dataSourceView = CollectionViewSource.GetDefaultView(this.DataSource);
            this.ResetPlot();
        }

        public IEnumerable DataSource
        {
            get => (IEnumerable)this.GetValue(DataSourceProperty);
            set => this.SetValue(DataSourceProperty, value);
        }

        /// <summary>
        /// Detaches from the old view and attaches to the new one, so only the bound collection
        /// triggers redraws. A null DataSource is shown as the empty default.
        /// </summary>
        private static void DataSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var plot = (ResidualsPlot)d;
            ((INotifyCollectionChanged)plot.dataSourceView).CollectionChanged -= plot.DataSourceChanged;
            plot.dataSourceView = CollectionViewSource.GetDefaultView(e.NewValue ?? Enumerable.Empty<EstimateResidual>());
            ((INotifyCollectionChanged)plot.dataSourceView).CollectionChanged += plot.DataSourceChanged;
            plot.ResetPlot();
        }

        private void ResetPlot()
        {
            this.PlotControl.Plot.Clear();
            // Items of other types are dropped. The order is the view's, after any sort or filter
            // set on it.
            var data = this.dataSourceView.OfType<EstimateResidual>().ToList();
            var scatter = this.PlotControl.Plot.AddResidualsPlot(data);
            // Stored for hit-testing in PlotMouseMove, whose point.Index refers to this list's
            // order.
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
                // The list is rebuilt on every move so that indexes match the current view.
                var data = this.dataSourceView.OfType<EstimateResidual>().ToList();
                var mousePosition = e.GetPosition(this.PlotControl);
                var coordinates = this.PlotControl.Plot.GetCoordinates(new Pixel(mousePosition.X, mousePosition.Y));
                // Looks for the closest point within 15 pixels of the cursor, using the geometry
                // of the last render.
                var point = this.scatterData.GetNearest(coordinates, this.PlotControl.Plot.LastRender, 15);
                // Drops the earlier tooltip so only one is ever on the plot.
                if (this.mouseTip is not null)
                {
                    this.PlotControl.Plot.PlottableList.Remove(this.mouseTip);
                    this.mouseTip = null;
                }
                if (point.IsReal)
                {
                    var loc = this.PlotControl.Plot.GetPixel(point.Coordinates);
                    // Near the top edge, within 64 pixels, the label moves 40 pixels below the
                    // point. Otherwise it sits 32 pixels above.
                    if (mousePosition.Y < 64)
                    {
                        loc = loc.MovedDown(40);
                    }
                    else
                    {
                        loc = loc.MovedUp(32);
                    }
                    // Label format is the category, then the Anscombe residual rounded to three
                    // decimals in parentheses.
                    this.mouseTip = this.PlotControl.Plot.Add.Tooltip(point.Coordinates, $"{data[point.Index].Category} ({data[point.Index].AnscombeResidual:F3})", this.PlotControl.Plot.GetCoordinates(loc));
                    this.mouseTip.LineStyle.Hairline = true;
                    this.mouseTip.LabelBorderRadiusX = 8;
                    this.mouseTip.LabelBorderRadiusY = 8;
                }

                // Always refreshes, so the old tooltip vanishes even when no point is near.
                this.PlotControl.Refresh();
            }
        }
    }
}
