using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Report;

namespace SmartSearch.Plugin.Client.CustomReport
{
    /// <summary>
    /// Base class for drawing a search region on a Canvas over video. Shapes are stored in 0–1
    /// coordinates so they still fit after the overlay is resized, and each subclass keeps its data
    /// per camera.
    /// </summary>
    abstract class DrawScenario
    {
        public ScenarioType ScenarioType { get; }

        /// <summary>
        /// Parent overlay Canvas.
        /// </summary>
        protected Canvas Overlay;

        /// <summary>
        /// Current active camera id.
        /// </summary>
        protected Guid CurrentCameraId;

        /// <summary>
        /// Scenario related parameters.
        /// </summary>
        protected ScenarioInfo _scenarioParams;

        public DrawScenario(Canvas overlay, ScenarioType scenarioType)
        {
            Overlay = overlay;
            ScenarioType = scenarioType;
        }

        /// <summary>
        /// Handles the mouse left button down event for drawing the ROI.
        /// </summary>
        /// <param name="e">
        /// MouseButtonEventArgs object containing information about the mouse event.
        /// </param>
        public abstract bool OnMouseDown(MouseButtonEventArgs e);

        /// <summary>
        /// Handles the mouse move event to update the position and size of the drawing rectangle.
        /// </summary>
        /// <param name="e">
        /// MouseEventArgs object containing information about the mouse event.
        /// </param>
        public abstract void OnMouseMove(MouseEventArgs e);

        /// <summary>
        /// Handles the mouse left button up event to finalize the drawing of the ROI.
        /// </summary>
        /// <param name="e">
        /// MouseEventArgs object containing information about the mouse event.
        /// </param>
        public abstract bool OnMouseUp(MouseButtonEventArgs e);

        /// <summary>
        /// Set the current camera id for the drawing overlay.
        /// </summary>
        public void SetCurrentCamera(Guid cameraId)
        {
            // This only changes which camera later drawing calls refer to; no drawn data is moved
            // or cleared.
            CurrentCameraId = cameraId;
        }

        /// <summary>
        /// Called when a camera is removed from the selection.
        /// </summary>
        /// <param name="cameraId">Camera unique id.</param>
        public abstract void OnRemove(Guid cameraId);

        /// <summary>
        /// Clear the drawing data of current camera.
        /// </summary>
        public abstract void Clear();

        /// <summary>
        /// Clear all scenario drawing data.
        /// </summary>
        public abstract void ClearAll();

        /// <summary>
        /// Restore overlay for a camera.
        /// </summary>
        /// <param name="cameraId">Camera unique id.</param>
        public abstract void RestoreOverlay(Guid cameraId);

        /// <summary>
        /// Get the number of cameras that have been drawn on.
        /// </summary>
        public abstract int GetDrawnCameraCount();

        /// <summary>
        /// Set scenario related parameters.
        /// </summary>
        /// <param name="info">Scenario info.</param>
        public void SetScenarioParams(ScenarioInfo info)
        {
            // The same info object is stored, not a copy.
            _scenarioParams = info;
        }

        /// <summary>
        /// Get scenario drawing data per camera.
        /// </summary>
        public abstract Dictionary<Guid, ScenarioInfo> GetScenarioData();

        /// <summary>
        /// Convert a point from pixel coordinates to normalized (0~1) coordinates.
        /// </summary>
        protected Point ToNormalized(Point pixel)
        {
            // The result depends on the overlay's current laid-out size. For example, (320, 90) on
            // a 640x360 overlay gives (0.5, 0.25). Before layout ActualWidth is 0, so dividing
            // gives NaN or infinity.
            return new Point(
                pixel.X / Overlay.ActualWidth,
                pixel.Y / Overlay.ActualHeight);
        }

        /// <summary>
        /// Convert a point from normalized (0~1) coordinates to pixel coordinates.
        /// </summary>
        protected Point ToPixel(Point normalized)
        {
            // This is the inverse of ToNormalized at the same overlay size. For example, (0.5,
            // 0.25) at 1280x720 gives (640, 180).
            return new Point(
                normalized.X * Overlay.ActualWidth,
                normalized.Y * Overlay.ActualHeight);
        }

        /// <summary>
        /// Convert a rectangle from pixel coordinates to normalized (0~1) coordinates.
        /// </summary>
        protected Rect ToNormalizedRect(double x, double y, double w, double h)
        {
            // Width and height are scaled like the position, so (64, 36, 320, 180) on 640x360
            // gives (0.1, 0.1, 0.5, 0.5). A zero-sized overlay gives NaN or infinity, and Rect
            // throws on a negative width or height.
            return new Rect(
                x / Overlay.ActualWidth,
                y / Overlay.ActualHeight,
                w / Overlay.ActualWidth,
                h / Overlay.ActualHeight);
        }

        /// <summary>
        /// Convert a rectangle from normalized (0~1) coordinates to pixel coordinates.
        /// </summary>
        protected Rect ToPixelRect(Rect normalized)
        {
            // Scaling a normalized rect back by the current overlay size redraws it in the same
            // relative place after a resize.
            return new Rect(
                normalized.X * Overlay.ActualWidth,
                normalized.Y * Overlay.ActualHeight,
                normalized.Width * Overlay.ActualWidth,
                normalized.Height * Overlay.ActualHeight);
        }
    }
}
