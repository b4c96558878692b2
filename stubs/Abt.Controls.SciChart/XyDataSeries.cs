// Stand-in for the chart renderer's XY data series: holds the (x, y) points the GDD windows
// append, and tells the line drawing it when they change. The windows fill a series on a pool
// thread while the chart may be drawing it, so every access takes the lock.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Abt.Controls.SciChart.Model.DataSeries
{
    /// <summary>
    /// What a line needs from a series: its points as doubles, and a notice when they change.
    /// </summary>
    public interface IDataSeries
    {
        event EventHandler DataSeriesChanged;
        IList<Point> GetPoints();
    }

    public class XyDataSeries<TX, TY> : IDataSeries
        where TX : IConvertible
        where TY : IConvertible
    {
        private readonly List<Point> points = new List<Point>();

        public event EventHandler DataSeriesChanged;

        public void Append(TX x, TY y)
        {
            lock (points)
            {
                points.Add(new Point(x.ToDouble(null), y.ToDouble(null)));
            }
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            lock (points)
            {
                points.Clear();
            }
            DataSeriesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<Point> GetPoints()
        {
            lock (points)
            {
                return points.ToArray();
            }
        }
    }
}
