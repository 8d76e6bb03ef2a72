/*
 * Draws camera regions of interest as video overlays and keeps the camera's "ROI:"-prefixed
 * metadata streams in step with what the camera reports. Refresh works out a drawing canvas from
 * the live stream's resolution and fetches every enabled region-bearing feature in parallel
 * through CallOneAsync. It then gets or recreates one overlay per region, draws one layer into it,
 * and afterwards removes prefixed streams that no longer match any region. SetStatus only shows or
 * removes overlays that already exist. The helpers share the same pattern: a fixed number of
 * one-second polls on an SDK readiness flag, logging and returning null or false on timeout
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Media.Overlay;

namespace SmartSearch.Plugin.Common.Roi
{
    internal static class RoiOverlay
    {
        private static readonly Genetec.Sdk.Diagnostics.Logging.Core.Logger _logger
            = Genetec.Sdk.Diagnostics.Logging.Core.Logger.CreateClassLogger(typeof(RoiOverlay));

        /// <summary>
        /// Used both to build overlay names and to recognise which metadata streams belong here:
        /// SetStatus, the cleanup in Refresh and GetCameraStream treat any stream whose name starts
        /// with it as managed by this class.
        /// </summary>
        public const string ROI_PREFIX = "ROI:";
        /// <summary>
        /// Every layer is requested under this one id, so each overlay holds its single ROI layer
        /// under the same id.
        /// </summary>
        private static readonly Guid LayerId = new Guid("69A64ACE-6DDC-4142-AD04-06690D8591B3");

        // Design-time canvas dimensions (Web UI coordinate system)
        const double CanvasWidth = 1280.0;
        /// <summary>
        /// These act as the default canvas when no live stream resolution can be read, and
        /// SetStatus always uses them.
        /// </summary>
        const double CanvasHeight = 960.0;

        /// <summary>
        /// Together with MaxWaitSleep (milliseconds for Task.Delay) this bounds each polling loop
        /// to about 30 one-second waits.
        /// </summary>
        const int MaxWaitSec = 30;
        const int MaxWaitSleep = 1000;

        /// <summary>
        /// Falls back to the feature name when RoiName is empty; e.g. a feature named Zone with no
        /// RoiName and region index 2 gives "ROI: Zone-2".
        /// </summary>
        public static string GetRoiName(CameraFeature feat, RoiRegion region)
        {
            return $"{ROI_PREFIX} {(string.IsNullOrEmpty(feat.RoiName) ? feat.Name : feat.RoiName)}-{region.Index}";
        }

        /// <summary>
        /// Initialises the overlay factory with the engine; the OverlayFactory calls in this class
        /// go through that factory.
        /// </summary>
        public static void Init(global::Genetec.Sdk.IEngine engine)
        {
            OverlayFactory.Initialize(engine);
        }

        /// <summary>
        /// Acts only on prefixed streams already on the camera; it never creates overlays for new
        /// regions, which is left to Refresh.
        /// </summary>
        public static async Task SetStatus(Camera camera, RoiStatus status)
        {
            // Works over a copied list, so removing overlays inside the loop does not alter what
            // is being enumerated.
            foreach (var stream in camera.MetadataStreams.ToList())
            {
                var roiName = stream.Name;
                if (roiName != null &&
                    roiName.StartsWith(ROI_PREFIX))
                {
                    GlobalLogger.Info(_logger, $"set overlay: {roiName} status:{status}");
                    if (status == RoiStatus.Hide)
                    {
                        // Remove the overlay
                        OverlayFactory.Remove(camera, roiName, false);
                    }
                    else
                    {
                        Overlay overlay = await GetOverlay(camera, roiName);
                        if (overlay != null)
                        {
                            // An overlay with no drawing surface is sized to the fixed design-time
                            // canvas here, not to the stream-derived size Refresh uses.
                            if (overlay.DrawingSurfaceWidth == 0 || overlay.DrawingSurfaceHeight == 0)
                            {
                                overlay.Initialize(CanvasHeight, CanvasWidth);
                            }
                            Layer layer = await CreateLayer(overlay, roiName);
                            if (layer != null)
                            {
                                // This branch only runs for a status other than Hide, so
                                // the layer is always shown by default here.
                                layer.IsDisplayedByDefault = (status != RoiStatus.Hide);
                                layer.Update();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Refresh all ROIs for this camera.</summary>
        public static async Task Refresh(global::Genetec.Sdk.IEngine engine, Camera camera, string msType, string netAddr, string username, string password, RoiStatus status, bool reset)
        {
            // Any exception in the refresh, including one from the final unguarded Get in
            // GetOverlay, is logged here and not passed to the caller.
            try
            {
                // Zero resolution and the design-time canvas remain in effect when the camera has
                // no live stream or no usable compression settings.
                int res_width = 0;
                int res_height = 0;
                double canvasWidth = CanvasWidth;
                double canvasHeight = CanvasHeight;
                double canvasWidthP = canvasWidth;
                double canvasHeightP = canvasHeight;

                // Only the first live-streaming usage and the first compression entry of that
                // stream decide the canvas.
                var liveUsage = camera.StreamUsages?.FirstOrDefault(u => u.Usage == StreamingType.LiveStreaming);
                var mediaCam = liveUsage != null ? engine.GetEntity(liveUsage.Stream) as VideoStream : null;
                if (mediaCam != null)
                {
                    var hiStreamConfig = mediaCam.VideoCompressions?.FirstOrDefault();
                    if (hiStreamConfig != null && hiStreamConfig.ResolutionX > 0 && hiStreamConfig.ResolutionY > 0)
                    {
                        res_width = hiStreamConfig.ResolutionX;
                        res_height = hiStreamConfig.ResolutionY;

                        // Width is capped at the stream width; e.g. a 1920x1080 stream keeps 1280,
                        // and the else branch then gives a height of ceil(1280*1080/1920) = 720.
                        if (canvasWidth > hiStreamConfig.ResolutionX)
                        {
                            canvasWidth = hiStreamConfig.ResolutionX;
                        }
                        // A 704x576 stream first caps the width to 704, then this branch replaces
                        // the canvas with 768x576; 352x288 likewise becomes 384x288.
                        if (hiStreamConfig.ResolutionX == 704 && hiStreamConfig.ResolutionY == 576)
                        {
                            canvasWidth = 768;
                            canvasHeight = 576;
                        }
                        else if (hiStreamConfig.ResolutionX == 352 && hiStreamConfig.ResolutionY == 288)
                        {
                            canvasWidth = 384;
                            canvasHeight = 288;
                        }
                        else
                        {
                            // Height keeps the stream's aspect ratio against the chosen width and
                            // is rounded up to a whole number.
                            canvasHeight = Math.Ceiling(canvasWidth * hiStreamConfig.ResolutionY / hiStreamConfig.ResolutionX);
                        }

                        // SDK 按 16 宫格对齐，字符串比例不变
                        var canvasWidthGrid16 = Math.Ceiling(canvasWidth / 16) * 16;
                        // Each side is rounded up to a multiple of 16; e.g. 1000x750 becomes
                        // 1008x752, while 1280x720 is already aligned and stays unchanged.
                        var canvasHeightGrid16 = Math.Ceiling(canvasHeight / 16) * 16;

                        // 用 Primitive 类型的比例缩放坐标
                        canvasWidthP = canvasWidth * (canvasWidth / canvasWidthGrid16);
                        canvasHeightP = canvasHeight * (canvasHeight / canvasHeightGrid16);
                    }
                }

                GlobalLogger.Info(_logger, $"cam:{camera.Name} res:({res_width},{res_height}) -> ({canvasWidth},{canvasHeight})");

                // Exact ordinal comparison, so any other msType value, including null, takes the
                // CCTV path.
                bool isLpr = string.Equals(msType, MsType.LPR, StringComparison.Ordinal);
                var groups = isLpr
                       ? CameraFeatureCatalog.LPR
                       : CameraFeatureCatalog.CCTV;
                var caps = isLpr
                       ? CameraCaps.Empty()    // The LPR path does not check capForm — skip the /get fetch
                       : await CameraCapabilities.FetchAsync(netAddr, username, password);
                // Only features with a CGI action and a drawable geometry are fetched; the rest
                // never produce overlays.
                var features = CameraCapabilities.EnabledFeatures(groups, caps)
                                .Where(f => !string.IsNullOrEmpty(f.CgiAction) && f.Geometry != RoiGeometryKind.None)
                                                .ToList();
                // All CGI calls run concurrently; results follow the order of features, and each
                // entry is null when that call failed or returned no enabled regions.
                var results = await Task.WhenAll(features.Select(f => CallOneAsync(netAddr, username, password, f)));
                GlobalLogger.Info(_logger, $"Refresh: {camera.Name} enabled features={features.Count} results={results.Length}");

                // HashSet collecting the layer ids that should exist across all CGIs, for the final cleanup
                var expectedRoiNames = new HashSet<string>(StringComparer.Ordinal);

                foreach (var result in results)
                {
                    if (result != null)
                    {
                        (CameraFeature feat, List<RoiRegion> regions) = result.Value;

                        string kind = (feat.Geometry == RoiGeometryKind.Line) ? "line" : "polygon";
                        foreach (RoiRegion region in regions)
                        {
                            // Regions are dropped here when they have fewer than two points,
                            // although CallOneAsync still keeps one-point regions.
                            if (region == null || region.Points == null || region.Points.Count < 2) continue;

                            var roiName = GetRoiName(feat, region);
                            expectedRoiNames.Add(roiName);
                            var s = string.Join(", ", region.Points.Select(p => $"{{ {p.x:F3}, {p.y:F3} }}"));
                            GlobalLogger.Info(_logger, $"{roiName} dir:{region.Direction} {kind}: {s}");

                            Overlay overlay = await GetOverlay(camera, roiName);
                            if (overlay != null)
                            {
                                if (overlay.DrawingSurfaceWidth == 0 || overlay.DrawingSurfaceHeight == 0)
                                {
                                    GlobalLogger.Info(_logger, $"{roiName} res:({canvasWidth}, {canvasHeight})");
                                    overlay.Initialize(canvasHeight, canvasWidth);
                                }
                                else if (overlay.DrawingSurfaceWidth != canvasWidth ||
                                                     overlay.DrawingSurfaceHeight != canvasHeight)
                                {
                                    GlobalLogger.Info(_logger, $"{roiName} res:({overlay.DrawingSurfaceWidth},{overlay.DrawingSurfaceHeight})->({canvasWidth}, {canvasHeight})");
                                    OverlayFactory.Remove(camera, roiName, true);

                                    await WaitStreamRemove(camera, roiName);

                                    overlay = await GetOverlay(camera, roiName);
                                    // The name has already been added to expectedRoiNames, so a
                                    // region skipped here is still not removed by the cleanup
                                    // below.
                                    if (overlay == null) { continue; }
                                    if (overlay.DrawingSurfaceWidth == 0 || overlay.DrawingSurfaceHeight == 0)
                                    {
                                        overlay.Initialize(canvasHeight, canvasWidth);
                                    }
                                }

                                Layer layer = await CreateLayer(overlay, roiName);
                                if (layer != null)
                                {
                                    // Clearing first makes the drawn shape replace the layer's
                                    // previous content instead of adding to it.
                                    layer.Clear();
                                    // Points are already in canvasWidth x canvasHeight coordinates (Web UI); skip Layer.DrawingSurfaceWidth, which has a SDK bug.
                                    Draw(layer, feat.Geometry, region, canvasWidth, canvasHeight, canvasWidthP, canvasHeightP);
                                    layer.IsDisplayedByDefault = (status != RoiStatus.Hide);

                                    // Update is issued inside WaitLayerUpdate; a layer that never
                                    // reports ready is only logged and the loop moves on.
                                    await WaitLayerUpdate(layer, roiName);
                                }

                            }
                        }
                    }
                }

                // Waits until every expected stream is listed before the cleanup so newly created
                // ones are not judged stale; with an empty set it returns after the first
                // one-second delay, and on timeout the cleanup runs anyway.
                await WaitStreamExist(camera, expectedRoiNames);

                // Clean up leftover ROI: streams.
                foreach (var stream in camera.MetadataStreams.ToList())
                {
                    var roiName = stream.Name;
                    if (roiName != null && roiName.StartsWith(ROI_PREFIX))
                    {
                        GlobalLogger.Info(_logger, $"{roiName} StreamId={stream.StreamId} IsGhost={stream.IsGhost} MediaType={stream.MediaType}");
                        if (!expectedRoiNames.Contains(roiName))
                        {
                            GlobalLogger.Info(_logger, $"Remove stale overlay: {roiName}");
                            OverlayFactory.Remove(camera, roiName, true);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex,"RefreshData failed for " + camera.Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Kept apart so that a missing WPF runtime fails only this call, inside Refresh's try.
        /// </summary>
        private static void Draw(Layer layer, RoiGeometryKind kind, RoiRegion region, double width, double height, double pwidth, double pheight)
        {
            // Passes the canvas and primitive sizes straight through unchanged.
            RoiDraw.Draw(layer, kind, region, width, height, pwidth, pheight);
        }

        /// <summary>
        /// With checkGhost true, ghost streams are left out, so a stream that only remains as a
        /// ghost counts as absent.
        /// </summary>
        static HashSet<string> GetCameraStream(Camera camera, bool checkGhost = false)
        {
            HashSet<string> rt = new HashSet<string>(StringComparer.Ordinal);
            foreach (var stream in camera.MetadataStreams.ToList())
            {
                var roiName = stream.Name;
                if (roiName != null && roiName.StartsWith(ROI_PREFIX))
                {
                    if (!checkGhost || !stream.IsGhost)
                        rt.Add(roiName);
                }
            }
            return rt;
        }

        /// <summary>
        /// Sleeps before each check, so even an already-removed stream costs at least one second;
        /// returns false after about 30 seconds.
        /// </summary>
        static async Task<bool> WaitStreamRemove(Camera camera, string roiName)
        {
            for (int i = 0; i < MaxWaitSec; i++)
            {
                await Task.Delay(MaxWaitSleep);

                if (!GetCameraStream(camera, true).Contains(roiName))
                {
                    GlobalLogger.Info(_logger, $"{roiName} WaitStreamRemove ok wait:{i}");
                    return true;
                }
            }
            GlobalLogger.Info(_logger, $"{roiName} WaitStreamRemove timeout");
            return false;
        }

        /// <summary>
        /// Succeeds only once every expected name is present; ghost streams count as present here.
        /// </summary>
        static async Task<bool> WaitStreamExist(Camera camera, HashSet<string> expectedRoiNames)
        {
            for (int i = 0; i < MaxWaitSec; i++)
            {
                await Task.Delay(MaxWaitSleep);

                HashSet<string> existingNames = GetCameraStream(camera, false);
                bool allDone = true;
                foreach (var expectedRoiName in expectedRoiNames)
                    if (!(existingNames.Contains(expectedRoiName)))
                    {
                        allDone = false;
                        break;
                    }
                if (allDone)
                {
                    GlobalLogger.Info(_logger, $"{camera.Name} CheckCameraStream ok wait:{i}");
                    return true;
                }
            }
            GlobalLogger.Info(_logger, $"{camera.Name} CheckCameraStream timeout");
            return false;
        }

        /// <summary>
        /// Returns an overlay only once it reports ready for update, or null; in the worst case
        /// this takes two full 30-poll rounds plus retries.
        /// </summary>
        static async Task<Overlay> GetOverlay(Camera camera, string roiName)
        {
            Overlay overlay = null;

            try
            {
                overlay = OverlayFactory.Get(camera, roiName);
            }
            catch (Genetec.Sdk.SdkException ex)
            {
                // Only an SdkException triggers the retry; any failure of the retried Get is
                // swallowed and ends in the null return below.
                GlobalLogger.Info(_logger, $"{roiName} Get SdkException: {ex.Message}, retry once");
                await Task.Delay(MaxWaitSleep);
                try
                {
                    overlay = OverlayFactory.Get(camera, roiName);
                }
                catch
                {
                    GlobalLogger.Info(_logger, $"{roiName} Get retry failed");
                }
            }

            if (overlay == null)
            {
                GlobalLogger.Info(_logger, $"{roiName} get overlay null");
                return null;
            }

            for (int i = 0; i < MaxWaitSec; i++)
            {
                if (overlay.IsReadyForUpdate)
                {
                    GlobalLogger.Info(_logger, $"{roiName} IsReadyForUpdate wait:{i}");
                    return overlay;
                }
                await Task.Delay(MaxWaitSleep);
            }
            // One last check covers an overlay that became ready during the final delay.
            if (overlay.IsReadyForUpdate) return overlay;

            GlobalLogger.Info(_logger, $"{roiName} IsReadyForUpdate=false, retry once");
            // The stalled overlay is disposed before a fresh one is requested; this second Get is
            // not guarded, so its exceptions reach the caller.
            overlay.Dispose();
            await Task.Delay(MaxWaitSleep);
            overlay = OverlayFactory.Get(camera, roiName);
            if (overlay == null)
            {
                GlobalLogger.Info(_logger, $"{roiName} retry get overlay null");
                return null;
            }

            for (int i = 0; i < MaxWaitSec; i++)
            {
                if (overlay.IsReadyForUpdate)
                {
                    GlobalLogger.Info(_logger, $"{roiName} IsReadyForUpdate retry ok wait:{i}");
                    return overlay;
                }
                await Task.Delay(MaxWaitSleep);
            }

            GlobalLogger.Info(_logger, $"{roiName} IsReadyForUpdate=false retry failed");
            return null;
        }

        /// <summary>
        /// Returns null both when the overlay yields no layer and when the layer's recorder is
        /// still not initialized after about 30 seconds; callers then skip drawing.
        /// </summary>
        static async Task<Layer> CreateLayer(Overlay overlay, string roiName)
        {
            Layer rt = overlay.CreateLayer(LayerId, roiName);
            if (rt == null)
            {
                GlobalLogger.Info(_logger, $"{roiName} get layer null");
                return null;
            }
            for (int i = 0; i < MaxWaitSec; i++)
            {
                if (rt.IsRecorderInitialized)
                {
                    GlobalLogger.Info(_logger, $"{roiName} IsRecorderInitialized wait：{i}");
                    return rt;
                }
                await Task.Delay(MaxWaitSleep);
            }
            if (rt.IsRecorderInitialized) return rt;
            return null;
        }

        /// <summary>
        /// Returns after about 30 seconds whether or not the layer became ready, so callers cannot
        /// tell success from timeout.
        /// </summary>
        static async Task WaitLayerUpdate(Layer layer, string roiName)
        {
            layer.Update();
            for (int i = 0; i < MaxWaitSec; i++)
            {
                if (layer.IsReady)
                {
                    GlobalLogger.Info(_logger, $"{roiName} IsReady wait:{i}");
                    return;
                }
                await Task.Delay(MaxWaitSleep);
            }
            GlobalLogger.Info(_logger, $"{roiName} IsReady=false");
        }

        /// <summary>
        /// Returns the feature with its enabled, non-empty regions, or null on an invalid body, no
        /// usable regions or any exception.
        /// </summary>
        private static async Task<(CameraFeature feat, List<RoiRegion> regions)?> CallOneAsync(string netAddr, string username, string password, CameraFeature feat)
        {
            try
            {
                // The timeout argument Web.ApiTimeout is passed as given to SafeWebGetJson.
                var json = await Web.SafeWebGetJson(
                       netAddr, username, password, feat.CgiAction, Web.ApiTimeout);
                if (Web.IsInvalidBody(json))
                    return null;

                var regions = RoiResponseAdapters.Parse(json, feat.CgiAction)
                                 .Where(r => r.Enabled && r.Points != null && r.Points.Count > 0)
                                 .ToList();
                // A response with no enabled regions is reported as null, the same as a failed
                // call, so Refresh records no names for it and cleanup removes its streams.
                return regions.Count > 0 ? (feat, regions) : ((CameraFeature feat, List<RoiRegion> regions)?)null;
            }
            catch (Exception ex)
            {
                // A single CGI failure must not knock down the rest.
                _logger.TraceError(ex, "CGI " + feat.CgiAction + " failed on " + netAddr + ": " + ex.Message);
                return null;
            }
        }
    }
}
