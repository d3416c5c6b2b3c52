using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace CoSAclass
{
    /// <summary>
    /// The plots of PlotPage and MapPage: the curve map with the live state (model), the live values
    /// over time (modelTime) and the sector ranges of a lap (StatMax, StatMid).
    /// </summary>
    public class Plotting
    {
        /// <summary>The joystick travel on the 0..1000 scale of Xpos.</summary>
        private const int TRAVEL = 1000;
        /// <summary>The end of the travel axis, as the pages' MAX.</summary>
        private const int MAX = 1030;
        /// <summary>How many samples the time plot keeps.</summary>
        private const int SAMPLES = 200;
        /// <summary>The entries of each sector chart, as PlotPage's MAXSEG.</summary>
        private const int SECTORS = 20;
        private int sample = 0;

        public PlotModel model = new PlotModel();
        public PlotModel modelTime = new PlotModel();
        public PlotModel StatMax = new PlotModel();
        public PlotModel StatMid = new PlotModel();

        public void CreateModelLine()
        {
            model = new PlotModel { Title = "Curve map" };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Minimum = 0, Maximum = MAX, Title = "Joystick" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "Out" });
            model.Series.Add(new LineSeries { Title = "Map" });
            model.Series.Add(new LineSeries { Title = "Sens" });
            model.Series.Add(new LineSeries { Title = "Brake" });
            model.Series.Add(new ScatterSeries { Title = "Live" });
            model.Series.Add(new ScatterSeries { Title = "End" });
        }

        public void CreateModelTime()
        {
            modelTime = new PlotModel { Title = "Live" };
            modelTime.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Sample" });
            modelTime.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            modelTime.Series.Add(new LineSeries { Title = "Abs" });
            modelTime.Series.Add(new LineSeries { Title = "Out" });
            modelTime.Series.Add(new LineSeries { Title = "TrigC" });
        }

        public void CreateStatMax()
        {
            StatMax = CreateStat("Max");
        }

        public void CreateStatMid()
        {
            StatMid = CreateStat("Mid");
        }

        /// <summary>
        /// Each SpLine is the gain of its segment of the travel, 100 meaning 1:1, so the curve
        /// rises by gain / 100 times the segment's width. The live point is (Abs, Out); the end
        /// marks sit at endLevel under the start (MinBit) and the end (MaxBit) of the travel.
        /// </summary>
        public void UpdatePlots(int[] xpos, int spLine1, int spLine2, int spLine3, int spLine4, int sens, int outValue,
            bool maxBit, int abs, int endLevel, int trigC, int hrs, bool minBit, int brakePot)
        {
            int[] x = { xpos[0], xpos[1], xpos[2], xpos[3], TRAVEL };
            int[] gains = { spLine1, spLine2, spLine3, spLine4 };
            var map = (LineSeries)model.Series[0];
            map.Points.Clear();
            map.Points.Add(new DataPoint(x[0], 0));
            double y = 0;
            for (int i = 0; i < gains.Length; i++)
            {
                y += gains[i] / 100.0 * (x[i + 1] - x[i]);
                map.Points.Add(new DataPoint(x[i + 1], y));
            }
            SetLine((LineSeries)model.Series[1], sens);
            SetLine((LineSeries)model.Series[2], brakePot);
            var live = (ScatterSeries)model.Series[3];
            live.Points.Clear();
            live.Points.Add(new ScatterPoint(abs, outValue));
            var end = (ScatterSeries)model.Series[4];
            end.Points.Clear();
            if (minBit)
                end.Points.Add(new ScatterPoint(xpos[0], endLevel));
            if (maxBit)
                end.Points.Add(new ScatterPoint(TRAVEL, endLevel));
            model.Subtitle = $"Hrs {hrs}";

            // MapPage has no time plot: its modelTime has no series.
            int[] values = { abs, outValue, trigC };
            foreach (var (series, value) in modelTime.Series.Cast<LineSeries>().Zip(values))
            {
                series.Points.Add(new DataPoint(sample, value));
                if (series.Points.Count > SAMPLES)
                    series.Points.RemoveAt(0);
            }
            sample++;
        }

        /// <summary>
        /// Sets the entry at index, named prefix and index + 1, to its Min..Max range with New as
        /// its mark; the other entries stay as they are.
        /// </summary>
        public void UpdateGroup(PlotModel stat, string prefix, int index, long min, long newValue, long max)
        {
            var group = Group(stat, prefix);
            group.Items.RemoveAll(item => item.X == index);
            group.Items.Add(new HighLowItem(index, max, min, newValue, newValue));
            stat.InvalidatePlot(true);
        }

        private static void SetLine(LineSeries line, int level)
        {
            line.Points.Clear();
            line.Points.Add(new DataPoint(0, level));
            line.Points.Add(new DataPoint(TRAVEL, level));
        }

        private static PlotModel CreateStat(string prefix)
        {
            var stat = new PlotModel { Title = prefix };
            var sectors = new CategoryAxis { Position = AxisPosition.Bottom };
            sectors.Labels.AddRange(Enumerable.Range(1, SECTORS).Select(n => $"{prefix} {n}"));
            stat.Axes.Add(sectors);
            stat.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "ms" });
            Group(stat, prefix);
            return stat;
        }

        /// <summary>The chart's series of entries; PlotPage clears it when a lap session starts.</summary>
        private static HighLowSeries Group(PlotModel stat, string prefix)
        {
            if (stat.Series.FirstOrDefault() is not HighLowSeries group)
            {
                group = new HighLowSeries { Title = prefix };
                stat.Series.Add(group);
            }
            return group;
        }
    }
}
