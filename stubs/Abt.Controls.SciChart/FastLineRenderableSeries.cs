// Stand-in for the chart renderer's line series: the series it is given and the colour to draw
// it in. A plain object, not a DependencyObject, since the GDD windows assign DataSeries from a
// pool thread.
using System;
using System.Windows.Media;
using Abt.Controls.SciChart.Model.DataSeries;

namespace Abt.Controls.SciChart.Visuals.RenderableSeries
{
    public class FastLineRenderableSeries
    {
        private IDataSeries dataSeries;

        /// <summary>
        /// Raised when the series is replaced or its points change, so the surface redraws.
        /// </summary>
        internal event EventHandler Changed;

        public Color SeriesColor { get; set; } = Colors.Black;

        public IDataSeries DataSeries
        {
            get { return dataSeries; }
            set
            {
                if (dataSeries != null)
                    dataSeries.DataSeriesChanged -= DataSeries_Changed;
                dataSeries = value;
                if (dataSeries != null)
                    dataSeries.DataSeriesChanged += DataSeries_Changed;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DataSeries_Changed(object sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
