// Stand-in for the Arction WPF gauge renderer: a gauge draws its primary scale's value as text and
// draws again when that value changes. Secondary scales are held but not drawn.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Arction.Gauges
{
    public class Gauge : Control
    {
        // AffectsRender also covers changes inside the scale, such as its bound Value. Held in a
        // dependency property, the scale takes the gauge's DataContext for its bindings.
        public static readonly DependencyProperty PrimaryScaleProperty = DependencyProperty.Register("PrimaryScale",
            typeof(Scale), typeof(Gauge), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public Scale PrimaryScale
        {
            get { return (Scale)GetValue(PrimaryScaleProperty); }
            set { SetValue(PrimaryScaleProperty, value); }
        }

        public List<Scale> SecondaryScales { get; } = new List<Scale>();

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (PrimaryScale == null)
                return;
            var text = new FormattedText(PrimaryScale.Value.ToString("0.##"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 48, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }

    public class Scale : Freezable
    {
        public static readonly DependencyProperty RangeBeginProperty = DependencyProperty.Register("RangeBegin", typeof(double), typeof(Scale));
        public static readonly DependencyProperty RangeEndProperty = DependencyProperty.Register("RangeEnd", typeof(double), typeof(Scale));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(Scale));

        public double RangeBegin
        {
            get { return (double)GetValue(RangeBeginProperty); }
            set { SetValue(RangeBeginProperty, value); }
        }

        public double RangeEnd
        {
            get { return (double)GetValue(RangeEndProperty); }
            set { SetValue(RangeEndProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new Scale();
        }
    }
}
