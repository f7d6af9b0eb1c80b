// Stand-in for the OCT display library's colour maps: turns a normalised value into an ARGB colour.
using System;

namespace SpectralRadarControls
{
    public enum ColorScheme
    {
        ColorSchemeGrayscale,

        /// <summary>
        /// Black through red and yellow to white.
        /// </summary>
        ColorSchemeHot
    }

    public class ColorMap
    {
        private readonly ColorScheme scheme;
        private readonly bool inverted;

        public ColorMap(ColorScheme scheme, bool inverted)
        {
            this.scheme = scheme;
            this.inverted = inverted;
        }

        /// <summary>
        /// Maps t (clamped to 0..1, NaN counts as 0) to an opaque colour, 0xAARRGGBB.
        /// </summary>
        public uint Map(double t)
        {
            if (!(t > 0.0))
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }
            if (this.inverted)
            {
                t = 1.0 - t;
            }
            if (this.scheme == ColorScheme.ColorSchemeHot)
            {
                return Argb(3.0 * t, 3.0 * t - 1.0, 3.0 * t - 2.0);
            }
            return Argb(t, t, t);
        }

        private static uint Argb(double r, double g, double b)
        {
            return 0xFF000000u | (Channel(r) << 16) | (Channel(g) << 8) | Channel(b);
        }

        private static uint Channel(double v)
        {
            return (uint)(Math.Max(0.0, Math.Min(1.0, v)) * 255.0 + 0.5);
        }
    }
}
