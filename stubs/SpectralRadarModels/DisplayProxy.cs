// Stand-in for the device models library's display proxy: the data a display shows, and its update signal.
using System;
using SpectralRadarCS;

namespace SpectralRadarModels
{
    public class DisplayProxy
    {
        public Data2D Image { get; set; }

        /// <summary>
        /// Raised by ImageUpdated, on the caller's thread; displays marshal it to their own.
        /// </summary>
        public event EventHandler Updated;

        public void ImageUpdated()
        {
            this.Updated?.Invoke(this, EventArgs.Empty);
        }
    }
}
