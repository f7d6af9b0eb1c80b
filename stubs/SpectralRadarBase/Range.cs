// Stand-in for the device base library's value range, used for display colour ranges.
namespace SpectralRadarBase
{
    public class Range
    {
        public Range(double min, double max)
        {
            this.Min = min;
            this.Max = max;
        }

        public double Min { get; private set; }

        public double Max { get; private set; }
    }
}
