using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace;
using Genetec.Sdk.Workspace.Components;
using Genetec.Sdk.Workspace.Components.TileWidget;
using Genetec.Sdk.Workspace.Pages.Contents;
using SmartSearch.Plugin.Common;
using SmartSearch.Plugin.Common.Resources;
using System;

namespace SmartSearch.Plugin.Client.CustomWidget
{
    /// <summary>
    /// Torvonix tile widget builder.
    /// </summary>
    internal class TorvonixTileWidgetBuilder : TileWidgetBuilder
    {
        /// <summary>
        /// Holds the camera from the most recent successful IsSupported, and CreateView builds for
        /// that camera.
        /// </summary>
        private Guid _camId;
        // Cache one view.
        private CameraTileWidgetView m_view;

        /// <summary>
        /// Name of the tile widget (unique in the tile widget gallery).
        /// </summary>
        public override string Name => "TorvonixTileWidgetBuilder";

        /// <summary>
        /// Title of the tile widget (displayed in the tile widget gallery).
        /// </summary>
        public override string Title => string.Format(
            UIStrings.TileWidget.NameFormat, Global.ManufacturerName);

        /// <summary>
        /// The unique Id of the tile widget is used to identify the tile widget plugin in Sdk.
        /// </summary>
        public override Guid UniqueId { get; } = Global.CameraTileWidgetId;

        /// <summary>
        /// Create the user control view of the tile widget.
        /// This function is called when a dianosis tile must be displayed.
        /// </summary>
        /// <returns>A TileWidget object that contains the user control view.</returns>
        public override TileWidget CreateView()
        {
            try
            {
                StaticLogger.Info($"TorvonixTileWidgetBuilder CreateView: {_camId}");

                // One view is reused for every CreateView call on this builder, so each new
                // TorvonixTileWidget wraps the same control.
                m_view = m_view ?? new CameraTileWidgetView();
                // VideoContent is null here, so the view drops any content it held and stops
                // polling. A later IsSupported call for a video tile attaches it again.
                m_view.UpdateCameraId(_camId, null);

                return new TorvonixTileWidget(m_view);
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"CreateView failed: {ex}");
                // Returning null tells the host no widget could be built instead of letting the
                // exception escape.
                return null;
            }
        }

        /// <summary>
        /// Indicates if the tile widget is a valid tile widget depending of the context,
        /// because a tile widget is reliant on a context, if, for example,
        /// the user clicks on a reporting tile, then this function returns false, but if,
        /// the user clicks on a camera tile, then this function returns true.
        /// </summary>
        /// <param name="context">
        /// The context of the widget. Right-clicked tile information of a
        /// <see cref="TileWidget"/>.
        /// </param>
        /// <returns>
        /// True if the widget is supported, otherwise false.
        /// </returns>
        public override bool IsSupported(TilePluginContext context)
        {
            try
            {
                // Check whether the tile widget is an entity tile.
                if (context.Content is EntityContent selectedObject)
                {
                    var camera = Global.EntityMonitor.GetValidCamera(selectedObject.EntityId);
                    // A plain entity tile gives a null VideoContent, so the view shows the cached
                    // status without playback detection.
                    return UpdateCamera(camera, selectedObject as VideoContent);
                }

                if (context.ContentGroup is EntityContentGroup contentGroup)
                {
                    var camera = Global.EntityMonitor.GetValidCamera(contentGroup.EntityId);
                    // Group contexts carry no VideoContent either.
                    return UpdateCamera(camera);
                }

                // Any other context hides the cached view so it does not keep showing the last
                // camera.
                m_view?.HideCamera();
                return false;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"IsSupported failed: {ex}");
                return false;
            }
        }

        private bool UpdateCamera(Camera cam, VideoContent videoContent = null)
        {
            // Missing or invalid cameras hide the view and leave _camId as it was.
            if (cam == null || Common.Common.IsCameraInvalid(Global.Workspace, cam))
            {
                m_view?.HideCamera();
                return false;
            }

            _camId = cam.Guid;
            // m_view is null before the first CreateView; _camId is kept so that call picks it up.
            m_view?.UpdateCameraId(_camId, videoContent);
            return true;
        }
    }

    /// <summary>
    /// Torvonix tile widget.
    /// </summary>
    public class TorvonixTileWidget : TileWidget
    {
        private readonly CameraTileWidgetView m_view = null;

        /// <summary>
        /// Construct a Torvonix tile widget.
        /// </summary>
        /// <param name="view">The view displayed by the tile widget.</param>
        public TorvonixTileWidget(CameraTileWidgetView view)
        {
            m_view = view;
        }

        /// <summary>
        /// The view of your tile widget
        /// </summary>
        public override System.Windows.UIElement View => m_view;
    }
}
