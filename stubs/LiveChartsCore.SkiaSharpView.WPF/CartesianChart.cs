// Stand-in for LiveChartsCore.SkiaSharpView.WPF (not served here; a renderer): the CartesianChart control
// that UserWindow places, holding what UserWindow.ConfigureChart sets. It draws nothing.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF
{
    public class CartesianChart : Control
    {
        public IEnumerable<ISeries>? Series { get; set; }
        public IEnumerable<ICartesianAxis>? XAxes { get; set; }
        public IEnumerable<ICartesianAxis>? YAxes { get; set; }
        public Margin? DrawMargin { get; set; }
        public TimeSpan AnimationsSpeed { get; set; }
        public Func<float, float>? EasingFunction { get; set; }
        public TooltipPosition TooltipPosition { get; set; }
        public double TooltipTextSize { get; set; }
        public Paint? TooltipBackgroundPaint { get; set; }
        public Paint? TooltipTextPaint { get; set; }
    }
}
