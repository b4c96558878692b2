/*
 * Enum selecting between the Dynamic and Passive graph display modes; it holds no logic.
 */
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Forms;

using SciChart.Charting.Model.DataSeries;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WPFLibrary.Graphing
{
    public enum GraphDisplayMode { Dynamic, Passive };
}
