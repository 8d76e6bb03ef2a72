/*
 * Draws a region onto a Genetec overlay Layer from normalized points. Draw scales the points by
 * pwidth and pheight. A Line region becomes yellow segments joining consecutive points, a
 * direction arrow on the normal through the midpoint of its first and last points, and red A and B
 * labels on either side of that midpoint. Any other kind is rasterized with System.Drawing into a
 * transparent width×height bitmap, turned into a frozen WPF BitmapImage and drawn at the layer
 * origin. Pens and brushes are static and built once, and the WPF ones are frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genetec.Sdk.Media.Overlay;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SmartSearch.Plugin.Common.Roi
{
    internal static class RoiDraw
    {
        // 实心区域通过带透明底图的 DrawImage 绘制（自定义点列多边形无法用 DrawRectangle/DrawPolygon）。
        private const double StrokeThickness = 4.0;
        private const double ArrowLen = 24.0;   // 中线方向箭头长度（px）
        private const double HeadLen = 10.0;    // 箭头头部两条翼边长度（px）
        private const double HeadAngleDeg = 30.0;
        private const string LabelColorHex = "#FFFF0000";
        private const double LabelFontSize = 24;
        /// <summary>
        /// Pixel distance from the midpoint to each label along the line's normal. Half the font
        /// size is later subtracted from both coordinates to roughly centre the glyph.
        /// </summary>
        private const double LabelOffset = 40;
        private const string LabelTypeface = "Arial";

        // 创建并冻结（不可变、跨线程安全）笔刷与画笔，
        // 不保存任何 UI 线程对象的引用，避免跨线程触发 WPF 可写状态检查。
        private static Pen CreateFrozenLinePen()
        {
            var b = new SolidColorBrush(LineColor);
            b.Freeze();
            var p = new Pen(b, StrokeThickness);
            p.Freeze();
            return p;
        }

        // 实心区域填充与描边：半透明蓝色（Drawing 笔刷，无 UI 线程对象引用）。
        private static readonly System.Drawing.SolidBrush FillBrush =
            new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0x33, 0x00, 0x80, 0xFF));
        /// <summary>
        /// Stroke alpha 0xCC is far more opaque than fill alpha 0x33, so the outline stays visible
        /// over video while the interior only tints it.
        /// </summary>
        private static readonly System.Drawing.Pen PolygonStrokePen =
            new System.Drawing.Pen(System.Drawing.Color.FromArgb(0xCC, 0x00, 0x80, 0xFF), 4f);

        // AB 线：黄色，粗细 StrokeThickness。
        private static readonly Color LineColor = Color.FromArgb(0xFF, 0xFF, 0xFF, 0x00);
        /// <summary>
        /// Static initializers run in textual order, so LineColor must stay declared above LinePen.
        /// If it were moved below, CreateFrozenLinePen would read the default all-zero color and
        /// the line would be transparent.
        /// </summary>
        private static readonly Pen LinePen = CreateFrozenLinePen();

        /// <summary>
        /// width and height size the overlay bitmap, while pwidth and pheight scale the points, so
        /// the two pairs may differ. A point (0.5, 0.25) with pwidth 1920 and pheight 1080 lands at
        /// (960, 270).
        /// </summary>
        public static void Draw(Layer layer, RoiGeometryKind kind, RoiRegion region, double width, double height, double pwidth, double pheight)
        {
            // 归一化点（0~1）乘上 pwidth/pheight → 像素坐标
            List<(double x, double y)> px = region.Points.Select(p => (p.x * pwidth, p.y * pheight)).ToList();

            // Line 恒当线画，Polygon 恒当实心区域填充，不依赖顶点数
            if (kind == RoiGeometryKind.Line)
            {
                // N points give N-1 segments. The path is open, and the last point is not joined
                // back to the first.
                for (int i = 1; i < px.Count; i++)
                {
                    layer.DrawLine(LinePen,
                        new System.Windows.Point(px[i - 1].x, px[i - 1].y),
                        new System.Windows.Point(px[i].x, px[i].y));
                }
                // Arrow and labels use only the first and last points, so on a bent polyline they
                // sit on the straight chord between them. With a single point both are skipped,
                // because that chord is shorter than one pixel.
                DrawDirectionArrow(layer, px, region.Direction);
                DrawAbLabels(layer, px);
            }
            else
            {
                // 半透明填充 + 实线描边，
                // 渲染到透明底图再 DrawImage，避免整块不透明纯色压在视频上。
                var image = RenderFilledPolygon(px, width, height);
                if (image != null)
                    layer.DrawImage(image, 0, 0, width, height);
            }
        }

        // 把多边形渲染到 width×height 的透明底图（半透明填充 + 描边），返回冻结的 BitmapImage。
        private static BitmapImage RenderFilledPolygon(
            List<(double x, double y)> px, double width, double height)
        {
            // Fractional sizes are truncated, so 1280.7 becomes 1280.
            int w = (int)width, h = (int)height;

            // 转为 Drawing.PointF（仅含 float，无 UI 线程对象引用）。
            var points = new System.Drawing.PointF[px.Count];
            for (int i = 0; i < px.Count; i++)
                points[i] = new System.Drawing.PointF((float)px[i].x, (float)px[i].y);

            using (var bitmap = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);

                    // The fill needs at least three vertices. With exactly two, only the outline
                    // is drawn, as a segment; with fewer, nothing is drawn and the image stays
                    // fully transparent. DrawPolygon closes the shape back to the first point.
                    if (points.Length >= 3)
                        g.FillPolygon(FillBrush, points);

                    if (points.Length >= 2)
                        g.DrawPolygon(PolygonStrokePen, points);
                }

                // 把 bitmap 序列化为独立的 byte[]（不共享 bitmap 的内部缓冲），
                // 喂给 WPF 的 BitmapImage，确保 OnLoad+Freeze 后跨线程可独立读取。
                using (var ms = new System.IO.MemoryStream())
                {
                    // PNG keeps the alpha channel, so the transparent background and translucent
                    // fill survive the conversion.
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Position = 0;
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    img.BeginInit();
                    // OnLoad makes EndInit read the whole stream into the image, so the
                    // MemoryStream and bitmap can be disposed when the using blocks exit after the
                    // return.
                    img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                    return img;
                }
            }
        }

        /// <summary>
        /// 在 AB 线中点沿法线方向绘制方向箭头：0、1 为方向相反的单向箭头，2 为双向箭头。
        /// </summary>
        private static void DrawDirectionArrow(Layer layer, List<(double x, double y)> px, int direction)
        {
            // Any other direction value draws no arrow; the segments and labels are still drawn.
            if (direction != 0 && direction != 1 && direction != 2)
                return;

            var f = px[0];
            var r = px[px.Count - 1];
            double mx = (f.x + r.x) / 2.0;
            double my = (f.y + r.y) / 2.0;

            double dx = r.x - f.x;
            double dy = r.y - f.y;
            // When the first and last points are under one pixel apart, the normal is undefined,
            // so nothing is drawn.
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return;

            // AB 线的单位法向量
            double ux = dy / len;
            double uy = -dx / len;

            // 箭头两端（自中点沿法线两侧各延伸 ArrowLen）
            double endX = mx + ux * ArrowLen;
            double endY = my + uy * ArrowLen;
            double startX = mx - ux * ArrowLen;
            double startY = my - uy * ArrowLen;

            // In that horizontal example, 0 draws an arrow pointing down to y = 24, and 1 draws
            // one pointing up to y = -24.
            if (direction == 0)
            {
                // 0：箭头指向 start 一侧
                DrawArrow(layer, endX, endY, startX, startY);
            }
            else if (direction == 1)
            {
                // 1：箭头指向 end 一侧
                DrawArrow(layer, startX, startY, endX, endY);
            }
            else
            {
                // 双向：主线 + 两端箭头
                layer.DrawLine(LinePen, new System.Windows.Point(endX, endY), new System.Windows.Point(startX, startY));
                // Each head is given the outward direction at its own end, so the two heads point
                // away from the midpoint.
                DrawArrowHead(layer, endX, endY, ux, uy);
                DrawArrowHead(layer, startX, startY, -ux, -uy);
            }
        }

        /// <summary>
        /// 在 AB 线中点两侧沿法线方向各偏 LabelOffset 标注 "A"/"B"，红色字。
        /// </summary>
        private static void DrawAbLabels(Layer layer, List<(double x, double y)> px)
        {
            var f = px[0];
            var r = px[px.Count - 1];
            double mx = (f.x + r.x) / 2.0;
            double my = (f.y + r.y) / 2.0;

            double dx = r.x - f.x;
            double dy = r.y - f.y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return;

            double ux = dy / len;
            double uy = -dx / len;

            // A lands on the same side as the end used by direction 1, and B on the side used by
            // direction 0. In the horizontal example, A's text origin is (38, -52) and B's is (38,
            // 28).
            const double approxChar = LabelFontSize / 2.0;
            double ax = mx + ux * LabelOffset - approxChar;
            double ay = my + uy * LabelOffset - approxChar;
            double bx = mx - ux * LabelOffset - approxChar;
            double by = my - uy * LabelOffset - approxChar;

            layer.DrawText("A", LabelTypeface, LabelFontSize, LabelColorHex, ax, ay);
            layer.DrawText("B", LabelTypeface, LabelFontSize, LabelColorHex, bx, by);
        }

        // 实线主线 + 末端箭头。
        private static void DrawArrow(Layer layer, double fromX, double fromY, double toX, double toY)
        {
            // The shaft is drawn first; if it is shorter than a pixel, no head is added.
            layer.DrawLine(LinePen, new System.Windows.Point(fromX, fromY), new System.Windows.Point(toX, toY));

            double dx = toX - fromX;
            double dy = toY - fromY;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return;

            double ux = dx / len;
            double uy = dy / len;
            DrawArrowHead(layer, toX, toY, ux, uy);
        }

        // 箭头：从末端点 (tx,ty) 出发各向两翼外张 HeadAngleDeg 各一条，翼长 HeadLen 的实线。
        private static void DrawArrowHead(Layer layer, double tx, double ty, double ux, double uy)
        {
            // Each wing is the reversed shaft direction rotated by +30° or -30°. For a unit
            // direction (1, 0), the wings run to (tx - 8.66, ty - 5) and (tx - 8.66, ty + 5).
            double rad = HeadAngleDeg * Math.PI / 180.0;   // 30°
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);

            double leftDirX = -ux * cos + uy * sin;
            double leftDirY = -ux * sin - uy * cos;
            double rightDirX = -ux * cos - uy * sin;
            double rightDirY = ux * sin - uy * cos;

            layer.DrawLine(LinePen,
                new System.Windows.Point(tx, ty),
                new System.Windows.Point(tx + leftDirX * HeadLen, ty + leftDirY * HeadLen));
            layer.DrawLine(LinePen,
                new System.Windows.Point(tx, ty),
                new System.Windows.Point(tx + rightDirX * HeadLen, ty + rightDirY * HeadLen));
        }
    }
}
