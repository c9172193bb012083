// Stand-in for the Blend SDK's Microsoft.Expression.Drawing assembly, which NuGet does not serve here.
// Only what the desktop app (001, UI/DesktopMainWindow.xaml and .xaml.cs) uses: the Arc shape under the XAML
// namespace http://schemas.microsoft.com/expression/2010/drawing, with StartAngle, EndAngle (animated),
// ArcThickness and ArcThicknessUnit, drawn as a ring segment that fills the element.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Shapes")]

namespace Microsoft.Expression.Shapes
{
    /// <summary>How ArcThickness is measured: in pixels.</summary>
    public enum UnitType
    {
        Pixel
    }

    /// <summary>
    /// A ring segment inside the element's box. Angles are in degrees, 0 at the top, growing clockwise;
    /// from StartAngle to EndAngle, a full ring when they are 360 or more apart.
    /// </summary>
    public class Arc : Shape
    {
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register(
            "StartAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register(
            "EndAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ArcThicknessProperty = DependencyProperty.Register(
            "ArcThickness", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ArcThicknessUnitProperty = DependencyProperty.Register(
            "ArcThicknessUnit", typeof(UnitType), typeof(Arc),
            new FrameworkPropertyMetadata(UnitType.Pixel, FrameworkPropertyMetadataOptions.AffectsRender));

        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        public double ArcThickness
        {
            get { return (double)GetValue(ArcThicknessProperty); }
            set { SetValue(ArcThicknessProperty, value); }
        }

        public UnitType ArcThicknessUnit
        {
            get { return (UnitType)GetValue(ArcThicknessUnitProperty); }
            set { SetValue(ArcThicknessUnitProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
                double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawGeometry(Fill, Stroke == null ? null : new Pen(Stroke, StrokeThickness), DefiningGeometry);
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                var width = RenderSize.Width;
                var height = RenderSize.Height;
                var outer = Math.Min(width, height) / 2;
                var inner = Math.Max(0, outer - ArcThickness);
                var center = new Point(width / 2, height / 2);
                var sweep = EndAngle - StartAngle;
                if (outer <= 0 || sweep == 0)
                {
                    return Geometry.Empty;
                }
                if (Math.Abs(sweep) >= 360)
                {
                    var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    ring.Children.Add(new EllipseGeometry(center, outer, outer));
                    ring.Children.Add(new EllipseGeometry(center, inner, inner));
                    return ring;
                }

                var largeArc = Math.Abs(sweep) > 180;
                var forward = sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
                var backward = sweep > 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(PointAt(center, outer, StartAngle), true, true);
                    context.ArcTo(PointAt(center, outer, EndAngle), new Size(outer, outer), 0, largeArc, forward, true, false);
                    if (inner > 0)
                    {
                        context.LineTo(PointAt(center, inner, EndAngle), true, false);
                        context.ArcTo(PointAt(center, inner, StartAngle), new Size(inner, inner), 0, largeArc, backward, true, false);
                    }
                    else
                    {
                        context.LineTo(center, true, false);
                    }
                }
                geometry.Freeze();
                return geometry;
            }
        }

        private static Point PointAt(Point center, double radius, double degrees)
        {
            var radians = degrees * Math.PI / 180;
            return new Point(center.X + radius * Math.Sin(radians), center.Y - radius * Math.Cos(radians));
        }
    }
}
