// Stand-in for OxyPlot.Wpf (not served here; a renderer): the PlotView control that EngineeringWindow.xaml
// places, holding its PlotModel and controller. It draws nothing.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel? Model { get; set; }

        public IPlotController? Controller { get; set; }
    }
}
