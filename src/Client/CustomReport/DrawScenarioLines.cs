/*
 * Lets the user draw, edit and move one shape per camera on a WPF canvas overlay. The shape is an
 * open polyline when ScenarioType is LineCrossing and a closed, filled polygon otherwise. Left
 * clicks add vertices behind a dashed preview line. A right click finishes the shape, converts it
 * through ToNormalized and stores it in _dicLines under CurrentCameraId. RestoreOverlay rebuilds
 * every canvas child from that stored copy through ToPixel. When nothing is being drawn, a press
 * on a vertex or on the shape starts a drag that OnMouseMove applies to the stored points and
 * OnMouseUp ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SmartSearch.Plugin.Common.Report;

namespace SmartSearch.Plugin.Client.CustomReport
{
    internal class DrawScenarioLines : DrawScenario
    {
        /// <summary>
        /// Caps the vertices added by left clicks: a polygon stops at 10 points, while a
        /// LineCrossing polyline can reach 11 because its check uses &lt;= instead of &lt;.
        /// </summary>
        private const int MaxPoint = 10;

        private static readonly SolidColorBrush StrokeBrush = new SolidColorBrush(Color.FromArgb(204, 0, 128, 255));
        private static readonly SolidColorBrush FillBrush = new SolidColorBrush(Color.FromArgb(51, 0, 204, 204));
        private static readonly SolidColorBrush VertexBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));

        /// <summary>
        /// Vertices of the shape being drawn, in overlay pixels. It is null whenever no drawing is
        /// in progress, and the mouse handlers use that to tell drawing apart from editing.
        /// </summary>
        private List<Point> _drawingPoints;
        /// <summary>
        /// Dashed line from the last placed vertex to the cursor while drawing; it is null
        /// otherwise.
        /// </summary>
        private Line _previewLine;

        private const double StrokeThickness = 2;
        private const double VertexSize = 8;
        private const double HitRadius = 8;

        /// <summary>
        /// What a press-and-drag is editing; set in OnMouseDown and reset in OnMouseUp, Clear and
        /// ClearAll.
        /// </summary>
        private enum DragMode { None, Vertex, Shape }
        private DragMode _dragMode;
        /// <summary>
        /// Index into the stored point list of the vertex being dragged, or -1 when no vertex drag
        /// is active.
        /// </summary>
        private int _dragIndex = -1;
        /// <summary>
        /// Cursor position at the last applied shape move, in the units of the stored points, so
        /// each move applies only the change since then.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Pixel distance within which a press on a LineCrossing polyline counts as a hit on it.
        /// </summary>
        private const double LineHitDistance = 5;


        /// <summary>
        /// Finished shapes per camera ID, kept in ToNormalized units. ClampMoveOffset treats these
        /// as lying in 0 to 1, so the shapes can be redrawn at any overlay size.
        /// </summary>
        private readonly Dictionary<Guid, List<Point>> _dicLines = new Dictionary<Guid, List<Point>>();

        public DrawScenarioLines(Canvas overlay, ScenarioType scenarioType) : base(overlay, scenarioType)
        {
        }

        /// <summary>
        /// Returns true only when a right click finishes a shape; starting a drag or adding a
        /// vertex returns false.
        /// </summary>
        public override bool OnMouseDown(MouseButtonEventArgs e)
        {
            if (CurrentCameraId == Guid.Empty)
                return false;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point pos = e.GetPosition(Overlay);

                // Editing is tried only when no drawing is in progress, and a vertex hit takes
                // priority over a hit on the shape body.
                if (_drawingPoints == null && _dicLines.ContainsKey(CurrentCameraId))
                {
                    List<Point> pixels = _dicLines[CurrentCameraId].Select(ToPixel).ToList();

                    int vertexIdx = HitTestVertex(pixels, pos);
                    if (vertexIdx >= 0)
                    {
                        _dragMode = DragMode.Vertex;
                        _dragIndex = vertexIdx;
                        // Capturing the mouse keeps move and up events arriving while the cursor
                        // is outside the overlay.
                        Overlay.CaptureMouse();
                        return false;
                    }

                    bool hitShape = ScenarioType == ScenarioType.LineCrossing
                        ? HitTestLine(pixels, pos)
                        : HitTestPolygon(pixels, pos);

                    if (hitShape)
                    {
                        _dragMode = DragMode.Shape;
                        // The drag start is kept in the same units as the stored shape, so
                        // OnMouseMove can offset the stored points directly.
                        _dragStart = ToNormalized(pos);
                        Overlay.CaptureMouse();
                        return false;
                    }
                }

                if (_drawingPoints == null)
                {
                    // Starting a new shape removes the camera's stored shape from the canvas, but
                    // it stays in _dicLines until the finishing right click replaces it.
                    Overlay.Children.Clear();

                    _drawingPoints = new List<Point> { pos };

                    _previewLine = new Line
                    {
                        Stroke = StrokeBrush,
                        StrokeThickness = StrokeThickness,
                        StrokeDashArray = new DoubleCollection { 4, 2 },
                        X1 = pos.X, Y1 = pos.Y,
                        X2 = pos.X, Y2 = pos.Y,
                    };
                    Overlay.Children.Add(_previewLine);
                }
                else if (_drawingPoints.Count < MaxPoint || (ScenarioType == ScenarioType.LineCrossing && _drawingPoints.Count <= MaxPoint))
                {
                    // Each accepted click draws a solid edge from the previous vertex and moves
                    // the preview line's start to the new vertex. Clicks beyond the MaxPoint limit
                    // are ignored.
                    var prevPoint = _drawingPoints[_drawingPoints.Count - 1];
                    _drawingPoints.Add(pos);
                    DrawEdge(prevPoint, pos);

                    if (_previewLine != null)
                    {
                        _previewLine.X1 = pos.X;
                        _previewLine.Y1 = pos.Y;
                    }
                }
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                // A right click with nothing being drawn only clears the preview state.
                if (_drawingPoints == null || _drawingPoints.Count == 0)
                {
                    CancelPreview();
                    return false;
                }

                if (ScenarioType == ScenarioType.LineCrossing)
                {
                    // With one point placed, the right-click position becomes the line's end, so a
                    // line needs just one left click and one right click.
                    if (_drawingPoints.Count == 1)
                    {
                        Point start = _drawingPoints[0];
                        Point end = e.GetPosition(Overlay);
                        _drawingPoints = new List<Point> { start, end };
                    }
                }
                else
                {
                    // With one or two points, the polygon becomes an axis-aligned rectangle with a
                    // and b as opposite corners. For example, a=(10,20) and b=(50,60) give
                    // (10,20), (50,20), (50,60), (10,60). Three or more points are kept as drawn.
                    if (_drawingPoints.Count == 1)
                    {
                        Point a = _drawingPoints[0];
                        Point b = e.GetPosition(Overlay);
                        _drawingPoints = new List<Point>
                        {
                            a,
                            new Point(b.X, a.Y),
                            b,
                            new Point(a.X, b.Y),
                        };
                    }
                    else if (_drawingPoints.Count == 2)
                    {
                        Point a = _drawingPoints[0];
                        Point b = _drawingPoints[1];
                        _drawingPoints = new List<Point>
                        {
                            a,
                            new Point(b.X, a.Y),
                            b,
                            new Point(a.X, b.Y),
                        };
                    }
                }

                // Storing replaces any earlier shape for this camera; RestoreOverlay then drops
                // the preview and redraws from the stored copy.
                _dicLines[CurrentCameraId] = _drawingPoints.Select(ToNormalized).ToList();
                _drawingPoints = null;

                RestoreOverlay(CurrentCameraId);
                return true;
            }

            return false;
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            Point pos = e.GetPosition(Overlay);

            // A vertex drag sets the dragged stored point to the cursor, clamped to the overlay
            // bounds, and then redraws.
            if (_dragMode == DragMode.Vertex && _dicLines.ContainsKey(CurrentCameraId))
            {
                Point clamped = ClampPoint(pos);
                _dicLines[CurrentCameraId][_dragIndex] = ToNormalized(clamped);
                RestoreOverlay(CurrentCameraId);
                return;
            }

            if (_dragMode == DragMode.Shape && _dicLines.ContainsKey(CurrentCameraId))
            {
                // The offset since _dragStart is clamped so the shape's bounding box stays within
                // 0 to 1, and _dragStart advances only by the applied offset. After the shape hits
                // an edge, the cursor must come back past that spot before the shape moves again.
                Point curNormalized = ToNormalized(pos);
                Vector offset = new Vector(curNormalized.X - _dragStart.X, curNormalized.Y - _dragStart.Y);
                var list = _dicLines[CurrentCameraId];

                offset = ClampMoveOffset(list, offset);

                if (offset.X != 0 || offset.Y != 0)
                {
                    for (int i = 0; i < list.Count; i++)
                        list[i] = new Point(list[i].X + offset.X, list[i].Y + offset.Y);

                    _dragStart = new Point(_dragStart.X + offset.X, _dragStart.Y + offset.Y);
                    RestoreOverlay(CurrentCameraId);
                }
                return;
            }

            if (_drawingPoints != null && _previewLine != null)
            {
                // While drawing, only the preview line's free end follows the cursor, clamped to
                // the overlay size.
                pos.X = Math.Max(0, Math.Min(pos.X, Overlay.ActualWidth));
                pos.Y = Math.Max(0, Math.Min(pos.Y, Overlay.ActualHeight));
                _previewLine.X2 = pos.X;
                _previewLine.Y2 = pos.Y;
                return;
            }

            if (_drawingPoints == null && _dicLines.ContainsKey(CurrentCameraId))
            {
                // When idle over a stored shape, the cursor shows what a press would do: Hand for
                // a vertex, SizeAll for the shape body, Pen for starting a new shape.
                List<Point> pixels = _dicLines[CurrentCameraId].Select(ToPixel).ToList();
                if (HitTestVertex(pixels, pos) >= 0)
                    Overlay.Cursor = Cursors.Hand;
                else
                {
                    bool hitShape = ScenarioType == ScenarioType.LineCrossing
                        ? HitTestLine(pixels, pos)
                        : HitTestPolygon(pixels, pos);
                    Overlay.Cursor = hitShape ? Cursors.SizeAll : Cursors.Pen;
                }
            }
        }

        /// <summary>
        /// Ends a vertex or shape drag, releases capture and returns true. It returns false when no
        /// drag was active, including after an ordinary click while drawing.
        /// </summary>
        public override bool OnMouseUp(MouseButtonEventArgs e)
        {
            if (_dragMode != DragMode.None)
            {
                _dragMode = DragMode.None;
                _dragIndex = -1;
                Overlay.ReleaseMouseCapture();
                return true;
            }
            return false;
        }

        public override void OnRemove(Guid cameraId)
        {
            _dicLines.Remove(cameraId);
        }

        /// <summary>
        /// Drops only the current camera's shape and any drawing in progress; ClearAll below drops
        /// every camera's shape.
        /// </summary>
        public override void Clear()
        {
            _dicLines.Remove(CurrentCameraId);
            CancelPreview();
            _dragMode = DragMode.None;
            Overlay.Children.Clear();
        }

        public override void ClearAll()
        {
            CancelPreview();
            _dragMode = DragMode.None;
            Overlay.Children.Clear();
            _dicLines.Clear();
        }

        /// <summary>
        /// Shapes with fewer than two points draw nothing. Vertex markers are added last so they
        /// sit above the edges.
        /// </summary>
        public override void RestoreOverlay(Guid cameraId)
        {
            CancelPreview();
            Overlay.Children.Clear();

            if (!_dicLines.TryGetValue(cameraId, out List<Point> normalized) || normalized.Count < 2)
                return;

            List<Point> pixels = normalized.Select(ToPixel).ToList();

            if (ScenarioType == ScenarioType.LineCrossing)
                RedrawLine(pixels);
            else
                RedrawPolygon(pixels);

            foreach (Point pt in pixels)
                DrawVertex(pt);
        }

        public override int GetDrawnCameraCount()
        {
            // Counts the cameras whose stored list has at least one point.
            return _dicLines.Count(item => item.Value.Any());
        }

        /// <summary>
        /// Builds one ScenarioInfo per camera with a non-empty shape and copies its point list. The
        /// shared _scenarioParams values, when set, go into every entry alike.
        /// </summary>
        public override Dictionary<Guid, ScenarioInfo> GetScenarioData()
        {
            Dictionary<Guid, ScenarioInfo> result = new Dictionary<Guid, ScenarioInfo>();

            foreach (KeyValuePair<Guid, List<Point>> kvp in _dicLines)
            {
                if (!kvp.Value.Any())
                    continue;

                ScenarioInfo scenarioInfo = new ScenarioInfo
                {
                    ScenarioType = ScenarioType,
                    Lines = kvp.Value.ToList(),
                };

                if (_scenarioParams != null)
                {
                    scenarioInfo.Sensitivity = _scenarioParams.Sensitivity;
                    scenarioInfo.Entrance = _scenarioParams.Entrance;
                    scenarioInfo.Exiting = _scenarioParams.Exiting;
                    scenarioInfo.AToB = _scenarioParams.AToB;
                    scenarioInfo.BtoA = _scenarioParams.BtoA;
                    scenarioInfo.MinLoiteringTime = _scenarioParams.MinLoiteringTime;
                }

                result[kvp.Key] = scenarioInfo;
            }

            return result;
        }

        /// <summary>
        /// Draws the polyline's segments and labels its two sides A and B at the point halfway
        /// along its total length. For example, (0,0) to (100,0) has length 100, so the midpoint is
        /// (50,0) and the perpendicular is (0,-1). A's corner then goes at (45,-26) and B's at
        /// (45,6).
        /// </summary>
        private void RedrawLine(List<Point> pixels)
        {
            for (int i = 1; i < pixels.Count; i++)
                DrawEdge(pixels[i - 1], pixels[i]);

            if (pixels.Count < 2)
                return;

            // Calculate total polyline length
            double totalLength = 0;
            for (int i = 1; i < pixels.Count; i++)
            {
                double dx = pixels[i].X - pixels[i - 1].X;
                double dy = pixels[i].Y - pixels[i - 1].Y;
                totalLength += Math.Sqrt(dx * dx + dy * dy);
            }
            // Labels are skipped for a polyline shorter than one pixel.
            if (totalLength < 1)
                return;

            // Walk along polyline to find point at mid-length
            double halfLength = totalLength / 2;
            double walked = 0;
            Point midPoint = pixels[0];
            double segDx = 0, segDy = 0;

            for (int i = 1; i < pixels.Count; i++)
            {
                segDx = pixels[i].X - pixels[i - 1].X;
                segDy = pixels[i].Y - pixels[i - 1].Y;
                double segLen = Math.Sqrt(segDx * segDx + segDy * segDy);

                if (walked + segLen >= halfLength)
                {
                    // t is the fraction of this segment needed to reach half the total length.
                    double t = (halfLength - walked) / segLen;
                    midPoint = new Point(
                        pixels[i - 1].X + segDx * t,
                        pixels[i - 1].Y + segDy * t);
                    break;
                }
                walked += segLen;
            }

            // segDx and segDy still hold the segment where the walk stopped, so the labels sit
            // perpendicular to that segment.
            double lineLen = Math.Sqrt(segDx * segDx + segDy * segDy);
            if (lineLen < 1)
                return;

            // Unit perpendicular of the segment holding the mid point
            double perpX = segDy / lineLen;
            double perpY = -segDx / lineLen;
            // Each label sits 16 pixels to one side of the midpoint, and the -5 and -10 shift the
            // TextBlock's top-left corner.
            double offset = 16;

            // Place "A" on one side
            double aLeft = midPoint.X + perpX * offset - 5;
            double aTop = midPoint.Y + perpY * offset - 10;
            var textA = new TextBlock
            {
                Text = "A",
                Foreground = Brushes.Red,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
            };
            Canvas.SetLeft(textA, aLeft);
            Canvas.SetTop(textA, aTop);
            Overlay.Children.Add(textA);

            // Place "B" on other side
            double bLeft = midPoint.X - perpX * offset - 5;
            double bTop = midPoint.Y - perpY * offset - 10;
            var textB = new TextBlock
            {
                Text = "B",
                Foreground = Brushes.Red,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
            };
            Canvas.SetLeft(textB, bLeft);
            Canvas.SetTop(textB, bTop);
            Overlay.Children.Add(textB);
        }

        private void RedrawPolygon(List<Point> pixels)
        {
            for (int i = 0; i < pixels.Count; i++)
                DrawEdge(pixels[i], pixels[(i + 1) % pixels.Count]);

            DrawPolygonFill(pixels);
        }

        /// <summary>
        /// Drops the in-progress vertices and removes the preview line; edges already drawn stay
        /// until the overlay is cleared.
        /// </summary>
        private void CancelPreview()
        {
            _drawingPoints = null;
            RemovePreviewLine();
        }

        private void RemovePreviewLine()
        {
            if (_previewLine != null)
            {
                Overlay.Children.Remove(_previewLine);
                _previewLine = null;
            }
        }

        private void DrawEdge(Point from, Point to)
        {
            var line = new Line
            {
                Stroke = StrokeBrush,
                StrokeThickness = StrokeThickness,
                X1 = from.X,
                Y1 = from.Y,
                X2 = to.X,
                Y2 = to.Y,
            };
            Overlay.Children.Add(line);
        }

        private void DrawVertex(Point pt)
        {
            var ellipse = new Ellipse
            {
                Width = VertexSize,
                Height = VertexSize,
                Fill = VertexBrush,
                Stroke = StrokeBrush,
                StrokeThickness = 1,
            };
            Canvas.SetLeft(ellipse, pt.X - VertexSize / 2);
            Canvas.SetTop(ellipse, pt.Y - VertexSize / 2);
            Overlay.Children.Add(ellipse);
        }

        private void DrawPolygonFill(List<Point> pixels)
        {
            var polygon = new Polygon
            {
                Fill = FillBrush,
                Stroke = StrokeBrush,
                StrokeThickness = 0,
                Points = new PointCollection(pixels),
            };
            // Inserting at index 0 puts the fill beneath the edges and vertex markers already on
            // the canvas.
            Overlay.Children.Insert(0, polygon);
        }

        /// <summary>
        /// Returns the index of the first vertex within HitRadius pixels, or -1 when none is. It
        /// compares squared distances to avoid a square root.
        /// </summary>
        private static int HitTestVertex(List<Point> pixels, Point mouse)
        {
            for (int i = 0; i < pixels.Count; i++)
            {
                double dx = pixels[i].X - mouse.X;
                double dy = pixels[i].Y - mouse.Y;
                if (dx * dx + dy * dy <= HitRadius * HitRadius)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// True when any segment passes within LineHitDistance pixels of the cursor; a single point
        /// never hits.
        /// </summary>
        private static bool HitTestLine(List<Point> pixels, Point mouse)
        {
            for (int i = 1; i < pixels.Count; i++)
            {
                if (PointToSegmentDistance(mouse, pixels[i - 1], pixels[i]) <= LineHitDistance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray cast: each edge that straddles the cursor's Y and crosses to the right of
        /// it flips inside. The straddle test also guarantees the two Y values differ, so the
        /// division never divides by zero.
        /// </summary>
        private static bool HitTestPolygon(List<Point> pixels, Point mouse)
        {
            bool inside = false;
            int j = pixels.Count - 1;
            for (int i = 0; i < pixels.Count; j = i++)
            {
                if (((pixels[i].Y > mouse.Y) != (pixels[j].Y > mouse.Y)) &&
                    (mouse.X < (pixels[j].X - pixels[i].X) * (mouse.Y - pixels[i].Y) / (pixels[j].Y - pixels[i].Y) + pixels[i].X))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Projects p onto segment ab, clamps the projection to the segment's ends and measures to
        /// that point. For example, a=(0,0), b=(10,0) and p=(15,3) give t=1.5, which clamps to 1,
        /// so the distance to (10,0) is about 5.83. A segment with a squared length under 0.001 is
        /// treated as the point a.
        /// </summary>
        private static double PointToSegmentDistance(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 0.001)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));

            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
            double cx = a.X + t * dx, cy = a.Y + t * dy;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }

        private Point ClampPoint(Point p)
        {
            return new Point(
                Math.Max(0, Math.Min(p.X, Overlay.ActualWidth)),
                Math.Max(0, Math.Min(p.Y, Overlay.ActualHeight)));
        }

        /// <summary>
        /// Shrinks the offset per axis so the shape's bounding box stays inside 0 to 1. For
        /// example, minX 0.1 with offset.X -0.3 becomes -0.1, which moves the shape flush against
        /// the left edge.
        /// </summary>
        private static Vector ClampMoveOffset(List<Point> normalized, Vector offset)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (Point p in normalized)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            if (minX + offset.X < 0) offset.X = -minX;
            if (maxX + offset.X > 1) offset.X = 1 - maxX;
            if (minY + offset.Y < 0) offset.Y = -minY;
            if (maxY + offset.Y > 1) offset.Y = 1 - maxY;

            return offset;
        }
    }
}
