// Stand-in for OxyPlot.Maui.Skia's PlotView: a view that holds the model it shows; nothing is drawn.
using Microsoft.Maui.Controls;

namespace OxyPlot.Maui.Skia
{
    public class PlotView : View
    {
        public PlotModel? Model { get; set; }
    }
}
