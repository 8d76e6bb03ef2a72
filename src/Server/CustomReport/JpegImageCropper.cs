using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Rect = System.Windows.Rect;

namespace SmartSearch.Plugin.Server.CustomReport
{
    /// <summary>
    /// Cuts an object's box out of a JPEG frame and encodes the cut as a new JPEG.
    /// </summary>
    internal static class JpegImageCropper
    {
        /// <summary>
        /// The box is in fractions 0..1 of the frame, as BoundBoxHelper gives it, e.g. (0.25, 0.5,
        /// 0.25, 0.25) on a 1920x1080 frame cuts 480x270 pixels at (480, 540). The part of the box
        /// outside the frame is dropped; a box with nothing inside the frame gives an empty array.
        /// </summary>
        public static byte[] CropImage(byte[] jpeg, Rect box, int quality)
        {
            using var input = new MemoryStream(jpeg);
            using var image = new Bitmap(input);

            var left = (int)Math.Round(box.Left * image.Width);
            var top = (int)Math.Round(box.Top * image.Height);
            var right = (int)Math.Round(box.Right * image.Width);
            var bottom = (int)Math.Round(box.Bottom * image.Height);
            var area = Rectangle.Intersect(Rectangle.FromLTRB(left, top, right, bottom), new Rectangle(0, 0, image.Width, image.Height));
            if (area.Width <= 0 || area.Height <= 0) return Array.Empty<byte>();

            using var crop = new Bitmap(area.Width, area.Height);
            using (var graphics = Graphics.FromImage(crop))
            {
                graphics.DrawImage(image, new Rectangle(0, 0, area.Width, area.Height), area, GraphicsUnit.Pixel);
            }

            var encoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
            using var output = new MemoryStream();
            crop.Save(output, encoder, parameters);
            return output.ToArray();
        }
    }
}
