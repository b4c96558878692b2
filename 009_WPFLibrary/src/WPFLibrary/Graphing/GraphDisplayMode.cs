using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Forms;

using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.Events;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Charting.Visuals.TradeChart;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WPFLibrary.Graphing
{
    /// <summary>
    /// Modes for how a graph display behaves; Dynamic and Passive are the only two.
    /// </summary>
    public enum GraphDisplayMode { Dynamic, Passive };
}
