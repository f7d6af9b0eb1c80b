// Stand-in for the OCT display library's colour maps: turns a normalised value into an ARGB colour.

namespace SpectralRadarControls
{
    /// <summary>
    /// The displays here use grayscale only.
    /// </summary>
    public enum ColorScheme
    {
        ColorSchemeGrayscale
    }

    public class ColorMap
    {
        private readonly bool inverted;

        public ColorMap(ColorScheme scheme, bool inverted)
        {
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
            uint gray = (uint)(t * 255.0 + 0.5);
            return 0xFF000000u | (gray << 16) | (gray << 8) | gray;
        }
    }
}
