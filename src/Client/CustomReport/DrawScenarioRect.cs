/*
 * Lets the user drag out axis-aligned rectangles on the overlay for the current camera, keeping
 * any number per camera ID. A left press starts a filled preview and captures the mouse, and moves
 * resize it within the overlay. Release converts the preview through ToNormalizedRect, stores it
 * when it has area, and redraws every stored rectangle through ToPixelRect. GetScenarioData
 * reports each camera's rectangles as a Normal scenario.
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
    internal class DrawScenarioRect : DrawScenario
    {
        private static readonly SolidColorBrush FillBrush = new SolidColorBrush(Color.FromArgb(119, 0, 204, 204));

        /// <summary>
        /// Set only while a drag is in progress, so a second press during a drag is ignored.
        /// </summary>
        private Point? _startPoint;
        private Rectangle _previewRect;

        /// <summary>
        /// Each camera's rectangles in ToNormalizedRect units; a list may be empty after a click
        /// without dragging.
        /// </summary>
        private readonly Dictionary<Guid, List<Rect>> _rects = new Dictionary<Guid, List<Rect>>();

        public DrawScenarioRect(Canvas overlay) : base(overlay, ScenarioType.Normal)
        {
        }

        public override bool OnMouseDown(MouseButtonEventArgs e)
        {
            // Always returns false; only OnMouseUp reports a finished rectangle.
            if (CurrentCameraId == Guid.Empty) return false;
            if (e.LeftButton != MouseButtonState.Pressed) return false;
            if (_startPoint != null) return false;

            Point pos = e.GetPosition(Overlay);
            // Negative positions are clamped to zero here, and the upper bound is applied to the
            // size in OnMouseMove.
            pos.X = Math.Max(0, pos.X);
            pos.Y = Math.Max(0, pos.Y);
            _startPoint = pos;
            Overlay.CaptureMouse();

            _previewRect = new Rectangle
            {
                Fill = FillBrush,
            };
            Canvas.SetLeft(_previewRect, pos.X);
            Canvas.SetTop(_previewRect, pos.Y);
            Overlay.Children.Add(_previewRect);

            return false;
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            if (_startPoint == null || _previewRect == null)
                return;

            Point pos = e.GetPosition(Overlay);
            pos.X = Math.Max(0, pos.X);
            pos.Y = Math.Max(0, pos.Y);

            // Taking the corner nearest the origin and absolute sizes lets the drag go in any
            // direction. For example, start (100,80) and cursor (40,120) give x=40, y=80, w=60,
            // h=40.
            double x = Math.Min(_startPoint.Value.X, pos.X);
            double y = Math.Min(_startPoint.Value.Y, pos.Y);
            double w = Math.Abs(pos.X - _startPoint.Value.X);
            double h = Math.Abs(pos.Y - _startPoint.Value.Y);

            // Width and height are trimmed so the rectangle stops at the overlay's right and
            // bottom edges.
            if (x + w > Overlay.ActualWidth) w = Overlay.ActualWidth - x;
            if (y + h > Overlay.ActualHeight) h = Overlay.ActualHeight - y;

            Canvas.SetLeft(_previewRect, x);
            Canvas.SetTop(_previewRect, y);
            _previewRect.Width = w;
            _previewRect.Height = h;
        }

        public override bool OnMouseUp(MouseButtonEventArgs e)
        {
            if (_startPoint == null || _previewRect == null)
                return false;

            // Nothing happens while the left button is still down, so only its release finishes
            // the rectangle.
            if (e.LeftButton == MouseButtonState.Pressed)
                return false;

            // A click without moving leaves the preview's Width/Height unset (NaN): nothing is
            // stored or counted as drawn.
            bool drawn = _previewRect.Width > 0 && _previewRect.Height > 0;
            Rect rect = ToNormalizedRect(
                Canvas.GetLeft(_previewRect),
                Canvas.GetTop(_previewRect),
                _previewRect.Width,
                _previewRect.Height);

            // An empty list is created even when nothing was drawn; GetDrawnCameraCount and
            // GetScenarioData skip empty lists.
            if (!_rects.ContainsKey(CurrentCameraId))
                _rects[CurrentCameraId] = new List<Rect>();

            if (drawn)
                _rects[CurrentCameraId].Add(rect);

            // Resetting the preview state before RestoreOverlay lets the next press start a new
            // rectangle. The result is true only when a rectangle was added.
            _startPoint = null;
            _previewRect = null;
            Overlay.ReleaseMouseCapture();

            RestoreOverlay(CurrentCameraId);
            return drawn;
        }

        public override void OnRemove(Guid cameraId)
        {
            _rects.Remove(cameraId);
        }

        public override void Clear()
        {
            _rects.Remove(CurrentCameraId);
            Overlay.Children.Clear();
        }

        public override void ClearAll()
        {
            Overlay.Children.Clear();
            _rects.Clear();
        }

        public override void RestoreOverlay(Guid cameraId)
        {
            Overlay.Children.Clear();

            if (!_rects.TryGetValue(cameraId, out List<Rect> normalizedRects))
                return;

            foreach (Rect normalizedRect in normalizedRects)
                DrawRect(normalizedRect);
        }

        public override int GetDrawnCameraCount()
        {
            int count = 0;
            foreach (var entry in _rects)
            {
                if (entry.Value.Any())
                    count++;
            }
            return count;
        }

        public override Dictionary<Guid, ScenarioInfo> GetScenarioData()
        {
            Dictionary<Guid, ScenarioInfo> result = new Dictionary<Guid, ScenarioInfo>();
            foreach (KeyValuePair<Guid, List<Rect>> kvp in _rects)
            {
                if (kvp.Value.Any())
                {
                    // The rectangles are copied into a new list tagged ScenarioType.Normal.
                    result[kvp.Key] = new ScenarioInfo { ScenarioType = ScenarioType.Normal, Rect = kvp.Value.ToList() };
                }
            }

            return result;
        }

        private void DrawRect(Rect normalizedRect)
        {
            Rect pixelRect = ToPixelRect(normalizedRect);

            var rect = new Rectangle
            {
                Fill = FillBrush,
            };
            Canvas.SetLeft(rect, pixelRect.X);
            Canvas.SetTop(rect, pixelRect.Y);
            rect.Width = pixelRect.Width;
            rect.Height = pixelRect.Height;
            Overlay.Children.Add(rect);
        }
    }
}
