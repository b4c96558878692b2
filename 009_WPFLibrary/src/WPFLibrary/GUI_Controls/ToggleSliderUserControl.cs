using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WPFLibrary.GUI_Controls
{
    /// <summary>
    /// An on/off slider switch: a rounded track with a round thumb, at the right and coloured when
    /// on, at the left and grey when off. It shows IsOn, which the host binds to the state it reads
    /// back from the device; a click only raises the ordinary mouse events, so the host sends the
    /// command and the switch follows the state read back.
    /// </summary>
    public class ToggleSliderUserControl : UserControl
    {
        public static readonly DependencyProperty IsOnProperty = DependencyProperty.Register("IsOn", typeof(bool), typeof(ToggleSliderUserControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        private static readonly Brush onBrush = Brushes.LimeGreen;
        private static readonly Brush offBrush = Brushes.LightGray;
        private static readonly Pen outline = new Pen(Brushes.Gray, 1);

        public ToggleSliderUserControl()
        {
            Cursor = Cursors.Hand;
            Focusable = false;
            IsEnabledChanged += (sender, e) => InvalidateVisual();
        }

        /// <summary>True shows the switch on.</summary>
        public bool IsOn
        {
            get { return (bool)GetValue(IsOnProperty); }
            set { SetValue(IsOnProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            // 44 x 22 unless the host sizes it.
            return new Size(double.IsInfinity(constraint.Width) ? 44 : System.Math.Min(44, constraint.Width),
                double.IsInfinity(constraint.Height) ? 22 : System.Math.Min(22, constraint.Height));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            if (width <= 2 || height <= 2)
                return;

            Rect track = new Rect(1, 1, width - 2, height - 2);
            double radius = track.Height / 2;
            Geometry trackGeometry = GeometryHelper.GetRoundRectangle(track, new Thickness(1), new CornerRadius(radius));
            drawingContext.DrawGeometry(IsOn ? onBrush : offBrush, outline, trackGeometry);

            double thumbRadius = radius - 2;
            double thumbX = IsOn ? track.Right - radius : track.Left + radius;
            drawingContext.DrawEllipse(IsEnabled ? Brushes.White : Brushes.Gainsboro, outline,
                new Point(thumbX, track.Top + radius), thumbRadius, thumbRadius);
        }
    }
}
