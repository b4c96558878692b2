// Stand-in for the chart renderer's surface: holds the line series and the two axes the GDD
// windows give it, and draws each series as a polyline scaled to the points it holds, with the
// axis titles and the range of each axis at its ends.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Abt.Controls.SciChart.Visuals.Axes;
using Abt.Controls.SciChart.Visuals.RenderableSeries;

namespace Abt.Controls.SciChart.Visuals
{
    /// <summary>
    /// Draws each series that has a DataSeries as line segments inside a plot rectangle inset by
    /// Margin, with all series sharing one X and one Y range taken from all their points, and
    /// writes the axis titles and each range's min and max as text. Series may change on any
    /// thread. Each change sets redrawQueued, and only when it was 0 does it queue one
    /// InvalidateVisual at Render priority, which clears the flag first, so a burst of appends
    /// costs one redraw.
    /// </summary>
    public class SciChartSurface : FrameworkElement
    {
        private const double Margin = 30;
        private int redrawQueued;

        public SciChartSurface()
        {
            RenderableSeries.CollectionChanged += RenderableSeries_CollectionChanged;
        }

        public ObservableCollection<FastLineRenderableSeries> RenderableSeries { get; } = new ObservableCollection<FastLineRenderableSeries>();

        public NumericAxis XAxis { get; set; }

        public NumericAxis YAxis { get; set; }

        private void RenderableSeries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (FastLineRenderableSeries series in e.NewItems)
                    series.Changed += Series_Changed;
            if (e.OldItems != null)
                foreach (FastLineRenderableSeries series in e.OldItems)
                    series.Changed -= Series_Changed;
            InvalidateVisual();
        }

        // Series change on any thread; the redraw is queued once onto the surface's own thread.
        private void Series_Changed(object sender, EventArgs e)
        {
            if (Interlocked.Exchange(ref redrawQueued, 1) == 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    redrawQueued = 0;
                    InvalidateVisual();
                }));
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            Rect plot = new Rect(Margin, Margin / 2, Math.Max(0, ActualWidth - Margin * 1.5), Math.Max(0, ActualHeight - Margin * 2));
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 1), plot);

            List<KeyValuePair<Color, IList<Point>>> lines = new List<KeyValuePair<Color, IList<Point>>>();
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (FastLineRenderableSeries series in RenderableSeries)
            {
                if (series.DataSeries == null)
                    continue;
                IList<Point> points = series.DataSeries.GetPoints();
                lines.Add(new KeyValuePair<Color, IList<Point>>(series.SeriesColor, points));
                foreach (Point p in points)
                {
                    minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                }
            }

            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            DrawText(dc, XAxis?.AxisTitle, new Point(plot.Left + plot.Width / 2, plot.Bottom + 4), pixelsPerDip);
            DrawText(dc, YAxis?.AxisTitle, new Point(plot.Left + 4, 0), pixelsPerDip);
            if (minX > maxX || plot.Width == 0 || plot.Height == 0)
                return;
            DrawText(dc, minX.ToString(CultureInfo.CurrentCulture), new Point(plot.Left, plot.Bottom + 4), pixelsPerDip);
            DrawText(dc, maxX.ToString(CultureInfo.CurrentCulture), new Point(plot.Right - 30, plot.Bottom + 4), pixelsPerDip);
            DrawText(dc, maxY.ToString(CultureInfo.CurrentCulture), new Point(0, plot.Top), pixelsPerDip);
            DrawText(dc, minY.ToString(CultureInfo.CurrentCulture), new Point(0, plot.Bottom - 12), pixelsPerDip);

            // A single value on an axis gets a span of 1 so the points sit on the plot's edge.
            double spanX = maxX > minX ? maxX - minX : 1;
            double spanY = maxY > minY ? maxY - minY : 1;
            foreach (KeyValuePair<Color, IList<Point>> line in lines)
            {
                Pen pen = new Pen(new SolidColorBrush(line.Key), 1.5);
                for (int i = 1; i < line.Value.Count; i++)
                {
                    dc.DrawLine(pen, ToPlot(line.Value[i - 1], plot, minX, spanX, minY, spanY),
                        ToPlot(line.Value[i], plot, minX, spanX, minY, spanY));
                }
            }
        }

        private static Point ToPlot(Point p, Rect plot, double minX, double spanX, double minY, double spanY)
        {
            return new Point(plot.Left + (p.X - minX) / spanX * plot.Width,
                plot.Bottom - (p.Y - minY) / spanY * plot.Height);
        }

        private static void DrawText(DrawingContext dc, string text, Point origin, double pixelsPerDip)
        {
            if (string.IsNullOrEmpty(text))
                return;
            dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 11, Brushes.Black, pixelsPerDip), origin);
        }
    }
}
