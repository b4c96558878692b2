/*
 * Turns a rectangle, per-side border thickness and per-corner radii into a closed, filled
 * StreamGeometry with rounded corners. Each corner is modelled as the bounding box of a quarter
 * ellipse, sized from its radius minus half the thickness of the two adjacent sides. Where
 * neighbouring boxes would overlap along a side, that side's length is split between them in
 * proportion to their sizes. The outline is then traced clockwise from the top-left corner as
 * alternating arcs and straight edges.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFLibrary.GUI_Controls {
    public static class GeometryHelper {

         /// <summary>
         /// The straight segments run along baseRect's edges, and a new geometry is built on every
         /// call.
         /// </summary>
         public static Geometry GetRoundRectangle(Rect baseRect, Thickness thickness, CornerRadius cornerRadius) {
            // CornerRadius is a struct passed by value, so these writes only change the local
            // copy; negative or tiny radii become exact zeros.
            if (cornerRadius.TopLeft < double.Epsilon)
                cornerRadius.TopLeft = 0;
            if (cornerRadius.TopRight < double.Epsilon)
                cornerRadius.TopRight = 0;
            if (cornerRadius.BottomLeft < double.Epsilon)
                cornerRadius.BottomLeft = 0;
            if (cornerRadius.BottomRight < double.Epsilon)
                cornerRadius.BottomRight = 0;

            // Half of each side's thickness is subtracted from the adjacent corner radii below;
            // negative or tiny thicknesses count as zero.
            double strokeThicknessLeft = thickness.Left * 0.5;
            if (strokeThicknessLeft < double.Epsilon)
                strokeThicknessLeft = 0;
            
            double strokeThicknessTop = thickness.Top * 0.5;
            if (strokeThicknessTop < double.Epsilon)
                strokeThicknessTop = 0;

            double strokeThicknessRight = thickness.Right * 0.5;
            if (strokeThicknessRight < double.Epsilon)
                strokeThicknessRight = 0;

            double strokeThicknessBottom = thickness.Bottom * 0.5;
            if (strokeThicknessBottom < double.Epsilon)
                strokeThicknessBottom = 0;

            // The top-left box sits at baseRect's origin. With radius 10, Left 4 and Top 2, it is
            // 8 wide and 9 high; a radius smaller than the half thickness gives a zero-size box.
            Rect rectTopLeftCorner = new Rect(baseRect.Location.X,baseRect.Location.Y,Math.Max(0, cornerRadius.TopLeft - strokeThicknessLeft),Math.Max(0, cornerRadius.TopLeft - strokeThicknessTop));
            // Right-hand boxes are offset by radius minus half thickness. While the radius is at
            // least the half thickness, their right edge lands on baseRect.Right, and bottom boxes
            // likewise end on baseRect.Bottom.
            Rect rectTopRightCorner = new Rect(baseRect.Location.X + baseRect.Width - cornerRadius.TopRight + strokeThicknessRight,baseRect.Location.Y,Math.Max(0, cornerRadius.TopRight - strokeThicknessRight),Math.Max(0, cornerRadius.TopRight - strokeThicknessTop));
            Rect rectBottomRightCorner = new Rect(baseRect.Location.X + baseRect.Width - cornerRadius.BottomRight + strokeThicknessRight,baseRect.Location.Y + baseRect.Height - cornerRadius.BottomRight + strokeThicknessBottom,Math.Max(0,cornerRadius.BottomRight - strokeThicknessRight),Math.Max(0, cornerRadius.BottomRight - strokeThicknessBottom));
            Rect rectBottomLeftCorner = new Rect(baseRect.Location.X,baseRect.Location.Y + baseRect.Height - cornerRadius.BottomLeft + strokeThicknessBottom,Math.Max(0, cornerRadius.BottomLeft - strokeThicknessLeft),Math.Max(0, cornerRadius.BottomLeft - strokeThicknessBottom));

            // When the top corners overlap, the width is shared proportionally. For a baseRect 100
            // wide with boxes 80 and 60 wide, the left box gets 80/140*100 ≈ 57.1 and the right
            // box the remaining 42.9, starting at 57.1.
            if (rectTopLeftCorner.Right > rectTopRightCorner.Left) {
                double scale = rectTopLeftCorner.Width / (rectTopLeftCorner.Width + rectTopRightCorner.Width) * baseRect.Width;
                rectTopLeftCorner = new Rect(rectTopLeftCorner.Location.X, rectTopLeftCorner.Location.Y,scale,rectTopLeftCorner.Height);
                rectTopRightCorner = new Rect(baseRect.Left + scale, rectTopRightCorner.Location.Y, Math.Max(0, baseRect.Width - scale), rectTopRightCorner.Height);
            }

            // The checks run top, right, bottom, left, and each reads the boxes as already changed
            // by the earlier ones. This one splits baseRect.Height between the two right-hand
            // boxes.
            if (rectTopRightCorner.Bottom > rectBottomRightCorner.Top) {
                double scale = rectTopRightCorner.Height / (rectTopRightCorner.Height + rectBottomRightCorner.Height) * baseRect.Height;
                rectTopRightCorner = new Rect(rectTopRightCorner.Location.X, rectTopRightCorner.Location.Y, rectTopRightCorner.Width, scale);
                rectBottomRightCorner = new Rect(rectBottomRightCorner.Location.X, baseRect.Top + scale, rectBottomRightCorner.Width, Math.Max(0, baseRect.Height - scale));
            }
            // The bottom-left box takes its proportional share from baseRect.Left, and
            // bottom-right takes the rest of the width.
            if (rectBottomRightCorner.Left < rectBottomLeftCorner.Right) {
                double scale = rectBottomLeftCorner.Width / (rectBottomLeftCorner.Width + rectBottomRightCorner.Width) * baseRect.Width;
                rectBottomLeftCorner = new Rect(rectBottomLeftCorner.Location.X, rectBottomLeftCorner.Location.Y, scale, rectBottomLeftCorner.Height);
                rectBottomRightCorner = new Rect(baseRect.Left + scale, rectBottomRightCorner.Location.Y, Math.Max(0, baseRect.Width - scale), rectBottomRightCorner.Height);
            }

            // The bottom-left box is moved to start directly below top-left's scaled height.
            if (rectBottomLeftCorner.Top < rectTopLeftCorner.Bottom) {
                double scale = rectTopLeftCorner.Height / (rectTopLeftCorner.Height + rectBottomLeftCorner.Height) * baseRect.Height;
                rectTopLeftCorner = new Rect(rectTopLeftCorner.Location.X, rectTopLeftCorner.Location.Y, rectTopLeftCorner.Width, scale);
                rectBottomLeftCorner = new Rect(rectBottomLeftCorner.Location.X, baseRect.Top + scale, rectBottomLeftCorner.Width, Math.Max(0, baseRect.Height - scale));
            }

            StreamGeometry streamGeometry = new StreamGeometry();
            using (StreamGeometryContext geometryContext = streamGeometry.Open()) {
                // The figure starts on the left edge at the lower end of the top-left arc; the
                // flags make it filled and closed.
                geometryContext.BeginFigure(rectTopLeftCorner.BottomLeft, true, true);
                // Using the box size as radii draws a quarter ellipse centred on the box's inner
                // corner, from one box corner to the opposite one. A zero-size box makes both
                // points coincide, leaving a square corner.
                geometryContext.ArcTo(rectTopLeftCorner.TopRight, rectTopLeftCorner.Size, 0, false, SweepDirection.Clockwise, true, true);
                geometryContext.LineTo(rectTopRightCorner.TopLeft, true, true);
                geometryContext.ArcTo(rectTopRightCorner.BottomRight, rectTopRightCorner.Size, 0, false, SweepDirection.Clockwise, true, true);
                geometryContext.LineTo(rectBottomRightCorner.TopRight, true, true);
                geometryContext.ArcTo(rectBottomRightCorner.BottomLeft, rectBottomRightCorner.Size, 0, false, SweepDirection.Clockwise, true, true);
                geometryContext.LineTo(rectBottomLeftCorner.BottomRight, true, true);
                geometryContext.ArcTo(rectBottomLeftCorner.TopLeft, rectBottomLeftCorner.Size, 0, false, SweepDirection.Clockwise, true, true);
                // Closing the context commits the traced figure to streamGeometry before it is
                // returned.
                geometryContext.Close();
            }

            return streamGeometry;
        }
    }
}
