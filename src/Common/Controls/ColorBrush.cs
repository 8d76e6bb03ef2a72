/*
 * Provides shared, read-only colours for the UI: frozen WPF brushes built from hex strings and one
 * System.Drawing colour.
 */
using System.Windows.Media;

namespace SmartSearch.Plugin.Common.Controls
{
    public class ColorBrush
    {
        /// <summary>
        /// Parses '#RRGGBB' text and freezes the brush, making it immutable and usable from any
        /// thread, so one static instance can serve every control.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        #region UI Colors

        public static readonly SolidColorBrush GreenBrush = Frozen("#3AFF54");
        public static readonly SolidColorBrush BlueBrush = Frozen("#0099FF");
        public static readonly SolidColorBrush RedBrush = Frozen("#FF3A4B");
        public static readonly SolidColorBrush GrayBrush = Frozen("#999999");

        public static readonly SolidColorBrush RedAreaBrush = Frozen("#DE3029");
        public static readonly SolidColorBrush GrayAreaBrush = Frozen("#3B3E40");
        public static readonly SolidColorBrush BlackAreaBrush = Frozen("#1A222D");

        #endregion
    }

    public class MsColor
    {
        /// <summary>
        /// Opaque, and its RGB part matches the hex value of BlueBrush.
        /// </summary>
        public static readonly System.Drawing.Color Blue = System.Drawing.Color.FromArgb(255, 0x00, 0x99, 0xFF);
    };
}
