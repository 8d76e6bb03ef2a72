/*
 * Opens an IconPickerControl in a popup below an anchor element. The picker is framed by a blue
 * outline with an upward triangle that points at the anchor's centre. The frame is built from two
 * paths and a border inside a grid sized to the picker plus the arrow height. Picking an icon
 * closes the popup and passes the icon name to the callback.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SmartSearch.Plugin.Common.Controls.IconPicker
{
    public static class IconPickerPopup
    {
        // Pointer Size
        private const double ArrowH = 8;
        /// <summary>
        /// Base width of the arrow triangle. ArrowH is the triangle's height and also the gap above
        /// the picker.
        /// </summary>
        private const double ArrowW = 14;

        public static void Show(
            FrameworkElement anchor,
            string iconName,
            Action<string> onPicked)
        {
            if (anchor == null) 
                return;

            var picker = new IconPickerControl { SelectedIconName = iconName };
            double bodyW = picker.Width;         
            double bodyH = picker.Height;        


            double outerW  = bodyW;           
            double outerH  = bodyH + ArrowH;

            double cx = outerW / 2 ;            

            // A single horizontal line at y = ArrowH, spanning the full width, forms the top edge
            // of the frame.
            string geom = string.Format(CultureInfo.InvariantCulture,
                "M 0,{0} L {1},{0}", ArrowH, outerW);

            var border = new Path
            {
                Data            = Geometry.Parse(geom),
                Stroke          = ColorBrush.BlueBrush,
                StrokeThickness = 1,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(border, EdgeMode.Aliased);

            // Example: with outerW 269, the triangle runs from (127.5, 8) up to (134.5, 0) and
            // back down to (141.5, 8), so it sits on the top line.
            string triGeom = string.Format(CultureInfo.InvariantCulture,
                "M {0},{1} L {2},0 L {3},{1}",
                cx - ArrowW / 2, ArrowH,
                cx,
                cx + ArrowW / 2);

            var triangle = new Path
            {
                Data            = Geometry.Parse(triGeom),
                Fill            = ColorBrush.BlackAreaBrush,
                Stroke          = ColorBrush.BlueBrush,
                StrokeThickness = 1
            };

            var stack = new Grid
            {
                Width  = outerW,     // ← match border + triangle
                Height = outerH,
            };
            stack.Children.Add(border);
            stack.Children.Add(triangle);
            // The picker sits below the arrow. Its border leaves out the top edge, because the
            // path above draws that edge.
            stack.Children.Add(new Border
            {
                Margin          = new Thickness(0, ArrowH, 0, 0),
                BorderBrush     = ColorBrush.BlueBrush,
                BorderThickness = new Thickness(1, 0, 1, 1),
                Child           = picker
            });

            // HorizontalOffset centres the popup under the anchor. For example, a 100-wide anchor
            // and a 269-wide popup give an offset of -84.5. With StaysOpen false, a click outside
            // also closes the popup.
            var popup = new Popup
            {
                Child             = stack,
                PlacementTarget   = anchor,
                Placement         = PlacementMode.Bottom,
                StaysOpen         = false,
                AllowsTransparency = true,
                PopupAnimation    = PopupAnimation.Fade,
                HorizontalOffset = (anchor.ActualWidth - outerW) / 2
            };

            picker.IconPicked += (_, picked) =>
            {
                // The popup closes before the callback runs.
                popup.IsOpen = false;
                onPicked?.Invoke(picked);
            };

            popup.IsOpen = true;
        }
    }
}
