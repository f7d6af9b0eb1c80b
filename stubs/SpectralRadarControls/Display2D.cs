// Stand-in for the OCT display library's 2D displays: a Data2D drawn through a colour map, with an overlay canvas.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.TeamFoundation.MVVM;
using SpectralRadarCS;
using SpectralRadarModels;

namespace SpectralRadarControls
{
    /// <summary>
    /// Shows Data.Image (Width across, Height down) coloured by ColorScheme over ColorRange, with a
    /// Canvas on top that covers exactly the drawn image.
    /// </summary>
    public class Display2D : UserControl
    {
        #region Dependency properties

        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            "Data", typeof(DisplayProxy), typeof(Display2D), new PropertyMetadata(null, OnDataChanged));

        public static readonly DependencyProperty ColorSchemeProperty = DependencyProperty.Register(
            "ColorScheme", typeof(ColorMap), typeof(Display2D), new PropertyMetadata(null, OnLookChanged));

        public static readonly DependencyProperty ColorRangeProperty = DependencyProperty.Register(
            "ColorRange", typeof(SpectralRadarBase.Range), typeof(Display2D), new PropertyMetadata(null, OnLookChanged));

        public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register(
            "AspectRatio", typeof(AspectRatioModes), typeof(Display2D), new PropertyMetadata(AspectRatioModes.Stretch, OnAspectRatioChanged));

        public DisplayProxy Data
        {
            get { return (DisplayProxy)this.GetValue(DataProperty); }
            set { this.SetValue(DataProperty, value); }
        }

        /// <summary>
        /// The colour map; grayscale when null.
        /// </summary>
        public ColorMap ColorScheme
        {
            get { return (ColorMap)this.GetValue(ColorSchemeProperty); }
            set { this.SetValue(ColorSchemeProperty, value); }
        }

        /// <summary>
        /// The values mapped to the ends of the colour map; the data's own Min and Max when null.
        /// </summary>
        public SpectralRadarBase.Range ColorRange
        {
            get { return (SpectralRadarBase.Range)this.GetValue(ColorRangeProperty); }
            set { this.SetValue(ColorRangeProperty, value); }
        }

        public AspectRatioModes AspectRatio
        {
            get { return (AspectRatioModes)this.GetValue(AspectRatioProperty); }
            set { this.SetValue(AspectRatioProperty, value); }
        }

        #endregion

        #region Fields

        private static readonly ColorMap Grayscale = new ColorMap(SpectralRadarControls.ColorScheme.ColorSchemeGrayscale, false);

        private readonly Image image = new Image { Stretch = Stretch.Fill };
        private readonly Canvas canvas = new Canvas();
        private WriteableBitmap bitmap;
        private uint[] pixels;

        /// <summary>
        /// 1 while a render waits on the dispatcher, so a burst of updates is drawn once.
        /// </summary>
        private int renderQueued;

        #endregion

        public Display2D()
        {
            // The centred grid takes the drawn image's size; the canvas covers it.
            Grid frame = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            frame.Children.Add(this.image);
            frame.Children.Add(this.canvas);
            this.Content = frame;
            this.AutoDetermineValueBoundaries = new RelayCommand(p => this.SetRangeFromData());
        }

        /// <summary>
        /// Sets ColorRange to the data's Min and Max, which redraws the image.
        /// </summary>
        public ICommand AutoDetermineValueBoundaries { get; }

        /// <summary>
        /// Returns the overlay canvas, sized like the drawn image. Only index 0 exists.
        /// </summary>
        public Canvas GetCanvas(int index)
        {
            if (index != 0)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return this.canvas;
        }

        #region Rendering

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Display2D display = (Display2D)d;
            DisplayProxy old = e.OldValue as DisplayProxy;
            if (old != null)
            {
                old.Updated -= display.OnDataUpdated;
            }
            DisplayProxy proxy = e.NewValue as DisplayProxy;
            if (proxy != null)
            {
                proxy.Updated += display.OnDataUpdated;
            }
            display.QueueRender();
        }

        private static void OnLookChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Display2D)d).QueueRender();
        }

        private static void OnAspectRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Display2D display = (Display2D)d;
            display.image.Stretch = (AspectRatioModes)e.NewValue == AspectRatioModes.Bars ? Stretch.Uniform : Stretch.Fill;
        }

        /// <summary>
        /// Raised by the proxy on any thread.
        /// </summary>
        private void OnDataUpdated(object sender, EventArgs e)
        {
            this.QueueRender();
        }

        /// <summary>
        /// Posts a render to the dispatcher unless one is already waiting; safe from any thread.
        /// </summary>
        private void QueueRender()
        {
            if (Interlocked.Exchange(ref this.renderQueued, 1) == 0)
            {
                this.Dispatcher.BeginInvoke(new Action(this.Render));
            }
        }

        private Data2D CurrentImage()
        {
            DisplayProxy proxy = this.Data;
            Data2D data = proxy == null ? null : proxy.Image;
            return data != null && data.Width > 0 && data.Height > 0 ? data : null;
        }

        private void Render()
        {
            Interlocked.Exchange(ref this.renderQueued, 0);
            Data2D data = this.CurrentImage();
            if (data == null)
            {
                this.bitmap = null;
                this.image.Source = null;
                return;
            }
            int width = data.Width;
            int height = data.Height;
            SpectralRadarBase.Range range = this.ColorRange;
            double min = range != null ? range.Min : data.Min;
            double span = (range != null ? range.Max : data.Max) - min;
            ColorMap map = this.ColorScheme ?? Grayscale;
            if (this.bitmap == null || this.bitmap.PixelWidth != width || this.bitmap.PixelHeight != height)
            {
                this.bitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgra32, null);
                this.pixels = new uint[width * height];
                this.image.Source = this.bitmap;
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    this.pixels[y * width + x] = map.Map(span > 0.0 ? (data[x, y] - min) / span : 0.0);
                }
            }
            this.bitmap.WritePixels(new Int32Rect(0, 0, width, height), this.pixels, width * 4, 0);
        }

        private void SetRangeFromData()
        {
            Data2D data = this.CurrentImage();
            if (data != null)
            {
                this.ColorRange = new SpectralRadarBase.Range(data.Min, data.Max);
            }
        }

        #endregion
    }

    /// <summary>
    /// Display for 3D data; in this stand-in it shows its data like Display2D.
    /// </summary>
    public class Display3D : Display2D
    {
    }

    /// <summary>
    /// Display for processing results; in this stand-in it shows its data like Display2D.
    /// </summary>
    public class DataDisplay2D : Display2D
    {
    }

    /// <summary>
    /// Display for spectra; in this stand-in it shows its data like Display2D.
    /// </summary>
    public class Display1D : Display2D
    {
        /// <summary>
        /// Fits the colour range to the data, the same as AutoDetermineValueBoundaries.
        /// </summary>
        public ICommand FitToScreen
        {
            get { return this.AutoDetermineValueBoundaries; }
        }
    }
}
