/*
 * Loads, caches and recolours the plugin's WPF icons. Load fills the static image properties once
 * per process, guarded by double-checked locking. The shared images are always loaded, while the
 * admin-only set stays null for other application types. RefreshBlack, OverlayCheck and
 * OverlayBlack are made from Refresh and Overlay by RecolorBitmapImage, so those two must be
 * loaded first. GetIcon and GetIcon32 serve any path through two separate caches, one at native
 * size and one decoded at 32×32. Each BitmapImage produced here is frozen, and a load failure is
 * logged and yields null instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Genetec.Sdk;
using SmartSearch.Plugin.Common.Controls;
using Color = System.Drawing.Color;

namespace SmartSearch.Plugin.Common.Resources
{
    public static class GlobalImage
    {
        /// <summary>
        /// Lock object used only by Load to serialise the first initialisation.
        /// </summary>
        private static readonly object _loadLock = new object();
        /// <summary>
        /// Per-path cache for GetIcon, keyed by the resource name passed in; a failed load is
        /// stored here as null and returned for later requests of that path.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> _cache = new ConcurrentDictionary<string, BitmapImage>();
        /// <summary>
        /// Kept apart from _cache because the same path decoded at 32×32 is a different image from
        /// the native-size one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage> _cache32 = new ConcurrentDictionary<string, BitmapImage>();
        /// <summary>
        /// Set only after every assignment in Load has run, so later calls return at once.
        /// </summary>
        private static bool _loaded;

        public static BitmapImage ImgManufacturer { get; private set; }
        public static BitmapImage ImgSearch { get; private set; }
        public static BitmapImage ImgCameraWeb { get; private set; }
        public static BitmapImage ImgPluginCfg { get; private set; }
        public static BitmapImage Overlay { get; private set; }
        public static BitmapImage OverlayCheck { get; private set; }
        public static BitmapImage OverlayBlack { get; private set; }
        public static BitmapImage Refresh { get; private set; }
        public static BitmapImage RefreshBlack { get; private set; }
        public static BitmapImage Add { get; private set; }
        public static BitmapImage Check { get; private set; }
        public static BitmapImage Copy { get; private set; }
        public static BitmapImage Delete { get; private set; }
        public static BitmapImage Export { get; private set; }
        public static BitmapImage EyeClose { get; private set; }
        public static BitmapImage EyeOpen { get; private set; }
        public static BitmapImage Funnel { get; private set; }
        public static BitmapImage Forbid { get; private set; }
        public static BitmapImage Import { get; private set; }
        public static BitmapImage Listen { get; private set; }
        public static BitmapImage ListenStop { get; private set; }
        public static BitmapImage LockClose { get; private set; }
        public static BitmapImage Remove { get; private set; }
        public static BitmapImage Template { get; private set; }
        public static BitmapImage ToShowLeft { get; private set; }
        public static BitmapImage ToShowLeftHover { get; private set; }
        public static BitmapImage ToShowRight { get; private set; }
        public static BitmapImage ToShowRightHover { get; private set; }
        /// <summary>
        /// Fail and Suc return whatever Remove and Check hold, so they stay null unless Load ran
        /// with ApplicationType.Admin.
        /// </summary>
        public static BitmapImage Fail => Remove;
        public static BitmapImage Suc => Check;

        /// <summary>
        /// The first check skips the lock once loading is done, and the second check inside the
        /// lock stops a thread that waited on it from loading everything again. The applicationType
        /// of the first completed call decides the whole set, and later calls with another type
        /// change nothing.
        /// </summary>
        public static void Load(ApplicationType applicationType)
        {
            if (_loaded) return;
            lock (_loadLock)
            {
                if (_loaded) return;
                // Both brand images are resolved from Global.ManufacturerName, so that value must
                // be set before Load runs.
                ImgManufacturer = LoadBitmapImage($"Images/{Global.ManufacturerName}_manufacturer.png");
                ImgSearch = LoadBitmapImage($"Images/{Global.ManufacturerName}_smart_search.png");
                ImgCameraWeb = LoadBitmapImage("Images/img_camera_web.png");
                ImgPluginCfg = LoadBitmapImage("Images/img_configuration.png");
                Refresh = LoadBitmapImage("Images/img_refresh.png", 32, 32);
                Overlay = LoadBitmapImage("Images/img_overlay.png", 32, 32);
                // Derived images depend on Refresh and Overlay above; if either failed to load,
                // RecolorBitmapImage receives null and returns null for the derived image.
                RefreshBlack = RecolorBitmapImage(Refresh, Color.White, Color.Black);
                OverlayCheck = RecolorBitmapImage(Overlay, Color.White, MsColor.Blue);
                OverlayBlack = RecolorBitmapImage(Overlay, Color.White, Color.Black);
                // Only the admin application gets the editing icons; for other types these
                // properties keep their default null.
                if (applicationType == ApplicationType.Admin)
                {
                    Add = LoadBitmapImage("Images/img_add.png", 32, 32);
                    Check = LoadBitmapImage("Images/img_check.png", 32, 32);
                    Copy = LoadBitmapImage("Images/img_copy.png", 32, 32);
                    Delete = LoadBitmapImage("Images/img_delete.png", 32, 32);
                    Export = LoadBitmapImage("Images/img_export.png", 32, 32);
                    EyeClose = LoadBitmapImage("Images/img_eye_close.png", 32, 32);
                    EyeOpen = LoadBitmapImage("Images/img_eye_open.png", 32, 32);
                    Funnel = LoadBitmapImage("Images/img_funnel.png", 32, 32);
                    Import = LoadBitmapImage("Images/img_import.png", 32, 32);
                    Listen = LoadBitmapImage("Images/img_listen.png", 32, 32);
                    ListenStop = LoadBitmapImage("Icons/2_stop-play.png", 32, 32);
                    LockClose = LoadBitmapImage("Icons/2_lock-close.png", 32, 32);
                    Remove = LoadBitmapImage("Images/img_remove.png", 32, 32);
                    Template = LoadBitmapImage("Images/img_template.png", 32, 32);
                    // Loaded without a decode size, so these keep their native pixel dimensions.
                    ToShowLeft = LoadBitmapImage("Images/toshow-left.png");
                    ToShowLeftHover = LoadBitmapImage("Images/toshow-left-hover.png");
                    ToShowRight = LoadBitmapImage("Images/toshow-right.png");
                    ToShowRightHover = LoadBitmapImage("Images/toshow-right-hover.png");
                }
                _loaded = true;
            }
        }

        /// <summary>
        /// Loads an image at native size the first time a path is requested and returns the stored
        /// instance afterwards. ConcurrentDictionary.GetOrAdd may run the factory more than once
        /// when threads race on a new key, but only one result is stored.
        /// </summary>
        public static BitmapImage GetIcon(string path)
        {
            return _cache.GetOrAdd(path, p => LoadBitmapImage(p));
        }

        public static BitmapImage GetIcon32(string path)
        {
            return _cache32.GetOrAdd(path, p => LoadBitmapImage(p, 32, 32));
        }

        /// <summary>
        /// Builds an absolute URI from Global.GetResourcePath, decodes the whole image during
        /// EndInit because of BitmapCacheOption.OnLoad, then freezes it. Any exception is logged
        /// and turned into null, so every caller must handle a null image.
        /// </summary>
        public static BitmapImage LoadBitmapImage(string name, int decodePixelWidth = 0, int decodePixelHeight = 0)
        {
            try
            {
                var uri = new Uri(Global.GetResourcePath(name), UriKind.Absolute);
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = uri;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // The decode size applies only when both dimensions are positive; the default 0,0
                // keeps the native size, and giving just one dimension also leaves the image at
                // its native size.
                if (decodePixelWidth > 0 && decodePixelHeight > 0)
                {
                    bitmapImage.DecodePixelWidth = decodePixelWidth;
                    bitmapImage.DecodePixelHeight = decodePixelHeight;
                }
                bitmapImage.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it, which the shared static properties and caches rely on.
                bitmapImage.Freeze();
                return bitmapImage;
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"LoadBitmapImage failed: {name} {ex}");
                return null;
            }
        }

        /// <summary>
        /// System.Drawing counterpart of LoadBitmapImage: reads the resource through
        /// Application.GetResourceStream and builds a GDI+ Bitmap from it.
        /// </summary>
        public static Bitmap LoadBitmap(string name)
        {
            try
            {
                var uri = new Uri(Global.GetResourcePath(name), UriKind.Absolute);
                using (var stream = Application.GetResourceStream(uri)?.Stream)
                {
                    if (stream != null)
                    {
                        // GDI+ reads from its source stream for the bitmap's lifetime, so a copy
                        // that does not need the stream is returned.
                        using (var bitmap = new Bitmap(stream))
                        {
                            return new Bitmap(bitmap);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogger.TraceError(ex, $"LoadBitmap failed: {name} {ex}");
            }
            // Reached after a logged exception or when no stream was returned.
            return null;
        }

        /// <summary>
        /// Replaces each pixel whose red, green and blue each lie within tolerance of fromColor by
        /// toColor, keeping its alpha byte. For example, with fromColor white and the default
        /// tolerance 50, a pixel (R210, G230, B250) matches because every channel is at least 205,
        /// while (R200, G255, B255) does not. A new frozen image is returned and the source is left
        /// as it was.
        /// </summary>
        public static BitmapImage RecolorBitmapImage(BitmapImage source, Color fromColor, Color toColor, int tolerance = 50)
        {
            if (source == null)
            {
                return null;
            }

            BitmapSource inputBitmapSource = source;
            // Converting to Bgra32 lets the loop assume four bytes per pixel in blue, green, red,
            // alpha order.
            if (inputBitmapSource.Format != PixelFormats.Bgra32)
            {
                var convertedBitmap = new FormatConvertedBitmap();
                convertedBitmap.BeginInit();
                convertedBitmap.Source = inputBitmapSource;
                convertedBitmap.DestinationFormat = PixelFormats.Bgra32;
                convertedBitmap.EndInit();
                convertedBitmap.Freeze();
                inputBitmapSource = convertedBitmap;
            }

            int width = inputBitmapSource.PixelWidth;
            int height = inputBitmapSource.PixelHeight;
            const int bytesPerPixel = 4;
            // Rows are packed with no padding: a 32-pixel-wide image gives a stride of 128 bytes,
            // and 32 rows need a 4096-byte buffer.
            int stride = width * bytesPerPixel;
            byte[] pixels = new byte[height * stride];
            inputBitmapSource.CopyPixels(pixels, stride, 0);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * stride + x * bytesPerPixel;
                    byte b = pixels[index];
                    byte g = pixels[index + 1];
                    byte r = pixels[index + 2];

                    // Channels are compared one by one rather than by colour distance, and the
                    // alpha byte at index+3 is neither tested nor changed, so a matching pixel
                    // keeps its transparency.
                    if (Math.Abs(r - fromColor.R) <= tolerance &&
                        Math.Abs(g - fromColor.G) <= tolerance &&
                        Math.Abs(b - fromColor.B) <= tolerance)
                    {
                        pixels[index] = toColor.B;
                        pixels[index + 1] = toColor.G;
                        pixels[index + 2] = toColor.R;
                    }
                }
            }

            // Keeps the source DPI so the recoloured image renders at the same logical size.
            var writeable = new WriteableBitmap(width, height, inputBitmapSource.DpiX, inputBitmapSource.DpiY, PixelFormats.Bgra32, null);
            writeable.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

            // The pixels go through a PNG encode and decode because the method has to return a
            // BitmapImage rather than a WriteableBitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(writeable));

            using (var memoryStream = new MemoryStream())
            {
                encoder.Save(memoryStream);
                memoryStream.Position = 0;
                var result = new BitmapImage();
                result.BeginInit();
                // OnLoad reads the stream fully during EndInit, which is needed because the
                // MemoryStream is disposed when the using block ends.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = memoryStream;
                result.EndInit();
                result.Freeze();
                return result;
            }
        }

        /// <summary>
        /// Scales any image that is not exactly 16×16 to 16×16, each axis on its own: a 32×32 icon
        /// gets factors 0.5 and 0.5, and a 24×16 one gets about 0.667 and 1. A 16×16 input is
        /// returned unchanged.
        /// </summary>
        public static ImageSource TransformedImage(BitmapImage bitmapSource)
        {
            if (bitmapSource.PixelWidth != 16 || bitmapSource.PixelHeight != 16)
            {
                var transformImage = new TransformedBitmap(bitmapSource,
                                                           new ScaleTransform(16 / (double)bitmapSource.PixelWidth,
                                                                              16 / (double)bitmapSource.PixelHeight));
                // Frozen for the same cross-thread use as the loaded images.
                transformImage.Freeze();
                return transformImage;
            }
            return bitmapSource;
        }
    }
}
