using System.Drawing;
using System.Globalization;

namespace Maps.Common.Utils
{
    public static class ColorUtilities
    {
        /// <summary>
        /// Reads a settings colour written as "#RRGGBB" or "#AARRGGBB".
        /// </summary>
        public static Color ToDrawingColor(string color)
        {
            var argb = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            if (color.TrimStart('#').Length == 6) argb |= 0xFF000000;
            return Color.FromArgb((int)argb);
        }
    }
}
