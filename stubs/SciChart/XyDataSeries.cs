// Stand-in for the chart library's data series (SciChart), which no registry here serves:
// it only holds the points appended to it, in order.
using System.Collections.Generic;
using System.Linq;

namespace SciChart.Charting.Model.DataSeries
{
    public class XyDataSeries<TX, TY>
    {
        public bool AcceptsUnsortedData { get; set; }
        public List<TX> XValues { get; } = new List<TX>();
        public List<TY> YValues { get; } = new List<TY>();

        public void Append(TX x, TY y)
        {
            XValues.Add(x);
            YValues.Add(y);
        }

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            foreach (var point in x.Zip(y, (a, b) => (a, b)))
                Append(point.a, point.b);
        }

        public void Clear()
        {
            XValues.Clear();
            YValues.Clear();
        }
    }
}
