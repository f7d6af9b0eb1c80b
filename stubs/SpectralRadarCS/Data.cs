// Stand-in for the OCT SDK's data types: 2D float data, ARGB camera images and their enums.
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SpectralRadarCS
{
    public enum DataOrientation
    {
        X_Is_Fast_YZ,
        Y_Is_Fast_XZ
    }

    public enum MaxScanRangeShapeType
    {
        MSRST_Rectangular,
        MSRST_Circular
    }

    /// <summary>Width x Height floats, row by row (x is the fast index).</summary>
    public class Data2D
    {
        public Data2D(int width, int height)
        {
            this.Width = width;
            this.Height = height;
            this.Values = new float[width * height];
        }

        public int Width { get; }

        public int Height { get; }

        public float[] Values { get; }

        public float this[int x, int y]
        {
            get { return this.Values[y * this.Width + x]; }
            set { this.Values[y * this.Width + x] = value; }
        }

        public double Min => this.Values.Length > 0 ? this.Values.Min() : 0.0;

        public double Max => this.Values.Length > 0 ? this.Values.Max() : 0.0;

        /// <summary>Which scan axis Width runs along, as the data's producer states it.</summary>
        public DataOrientation Orientation { get; set; }
    }

    /// <summary>An image of 0xAARRGGBB pixels, row by row.</summary>
    public class ColoredData : IDisposable
    {
        public int Width { get; private set; }

        public int Height { get; private set; }

        public uint[] Pixels { get; private set; } = new uint[0];

        /// <summary>Reallocates the pixels only when the size changes.</summary>
        public void Resize(int w, int h)
        {
            if (w != this.Width || h != this.Height)
            {
                this.Pixels = new uint[w * h];
                this.Width = w;
                this.Height = h;
            }
        }

        /// <summary>A copy of the pixels; opaque ignores alpha (Bgr32), otherwise Bgra32.</summary>
        public BitmapSource ToBitmap(bool opaque)
        {
            PixelFormat format = opaque ? PixelFormats.Bgr32 : PixelFormats.Bgra32;
            return BitmapSource.Create(this.Width, this.Height, 96, 96, format, null, this.Pixels, this.Width * 4);
        }

        /// <summary>
        /// The pixels are managed memory, so there is nothing to release; a camera thread that still fills the
        /// image keeps working.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
