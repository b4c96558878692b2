// Stand-in for the chart renderer's numeric axis: only the title the GDD windows give it.
namespace Abt.Controls.SciChart.Visuals.Axes
{
    public class NumericAxis
    {
        public string AxisTitle { get; set; } = string.Empty;
    }
}
