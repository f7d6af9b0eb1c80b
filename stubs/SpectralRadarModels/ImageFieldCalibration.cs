// Stand-in for the device models library's image field calibration: measures the sample surface over the scan field.
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using SpectralRadarCS;

namespace SpectralRadarModels
{
    /// <summary>
    /// Finds the sample surface in B-scans of the device: a live preview along one line, and a full measurement over
    /// the field, which should be flat enough to lie inside the depth window.
    /// </summary>
    public class ImageFieldCalibration : IDisposable
    {
        private const int LineCount = 64;

        private readonly IAcquisitionOCTModel model;
        private Thread previewThread;
        private volatile bool running;

        public ImageFieldCalibration(IAcquisitionOCTModel model)
        {
            this.model = model;
            this.HolePosX = new double[3];
            this.HolePosY = new double[3];
            this.HoleDiameter = model.Device.TargetHoleDiameter;
            this.Status = "";
            this.PreviewSurfaceData = new double[0];
        }

        #region Properties

        public DisplayProxy PreviewDisplayData { get; set; }

        /// <summary>
        /// Called after each preview frame, on the preview thread.
        /// </summary>
        public Action PreviewDrawSurface { get; set; }

        /// <summary>
        /// The probe's real scan range shape; only surface points inside it are checked.
        /// </summary>
        public SpectralRadarCS.MaxScanRangeShapeType BorderShape { get; set; }

        public string Status { get; private set; }

        /// <summary>
        /// Depth window in mm that the surface must lie in.
        /// </summary>
        public double WindowHeight
        {
            get { return this.model.Device.ZRange / 2.0; }
        }

        /// <summary>
        /// Surface depth in mm of each A-scan of the last preview frame; -1 where none was found.
        /// </summary>
        public double[] PreviewSurfaceData { get; private set; }

        /// <summary>
        /// Surface depth in mm over the field, Y along the width and X along the height.
        /// </summary>
        public Data2D SurfaceData { get; private set; }

        /// <summary>
        /// Hole centres of the calibration sample in mm, set by the caller from the camera calibration.
        /// </summary>
        public double[] HolePosX { get; private set; }

        public double[] HolePosY { get; private set; }

        /// <summary>
        /// Hole diameter of the calibration sample in mm.
        /// </summary>
        public double HoleDiameter { get; private set; }

        /// <summary>
        /// Setting it true starts the preview loop; false lets it end (JoinPreview waits for it).
        /// </summary>
        public bool Running
        {
            get
            {
                return this.running;
            }
            set
            {
                if (value && !this.running)
                {
                    this.running = true;
                    this.previewThread = new Thread(this.PreviewLoop) { IsBackground = true };
                    this.previewThread.Start();
                }
                this.running = value;
            }
        }

        #endregion

        #region Methods

        public void JoinPreview()
        {
            if (this.previewThread != null)
            {
                this.previewThread.Join();
            }
        }

        /// <summary>
        /// Measures the surface over the field on a worker thread, then calls onDone on the UI thread.
        /// </summary>
        public void ExecuteAsync(Action onDone)
        {
            new Thread(() =>
            {
                double rangeY = this.model.Probe.RangeMaxY;
                Data2D surface = null;
                for (int y = 0; y < LineCount; ++y)
                {
                    double[] line = this.FindSurface(this.model.Device.MeasureBScan(rangeY * ((double)y / (LineCount - 1) - 0.5), this.model.Probe.RangeMaxX));
                    if (surface == null)
                    {
                        surface = new Data2D(LineCount, line.Length);
                    }
                    for (int x = 0; x < line.Length; ++x)
                    {
                        surface[y, x] = (float)line[x];
                    }
                }
                this.SurfaceData = surface;
                Application.Current.Dispatcher.BeginInvoke(onDone);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// True when the measured surface was found inside the border everywhere and lies inside the depth window.
        /// </summary>
        public bool ConsistencyCheck()
        {
            Data2D surface = this.SurfaceData;
            var inside = Enumerable.Range(0, surface.Width * surface.Height)
                .Where(i => this.IsInsideBorder(2.0 * (i % surface.Width) / (surface.Width - 1) - 1.0, 2.0 * (i / surface.Width) / (surface.Height - 1) - 1.0))
                .Select(i => (double)surface.Values[i]).ToArray();
            return this.Check(inside, "Image field calibrated.");
        }

        /// <summary>
        /// The same test for the last preview line.
        /// </summary>
        public bool ConsistencyCheckPreview()
        {
            return this.Check(this.PreviewSurfaceData, "The surface is inside the depth window.");
        }

        private bool Check(double[] depths, string success)
        {
            if (depths.Length == 0 || depths.Any(d => d < 0.0))
            {
                this.Status = "The sample surface was not found everywhere. Please check the sample position.";
                return false;
            }
            if (depths.Max() - depths.Min() > this.WindowHeight)
            {
                this.Status = "The sample surface is too tilted. Please align the sample.";
                return false;
            }
            this.Status = success;
            return true;
        }

        /// <summary>
        /// For a circular border only points in the unit circle count; x and y run from -1 to 1.
        /// </summary>
        private bool IsInsideBorder(double x, double y)
        {
            return this.BorderShape != SpectralRadarCS.MaxScanRangeShapeType.MSRST_Circular || x * x + y * y <= 1.0;
        }

        /// <summary>
        /// The depth in mm of the brightest pixel of each A-scan, when it stands out from the noise.
        /// </summary>
        private double[] FindSurface(Data2D bscan)
        {
            double low = this.model.Device.SignalAmplitudeLow_dB;
            double threshold = low + (this.model.Device.SignalAmplitudeHigh_dB - low) / 2.0;
            double[] depths = new double[bscan.Width];
            for (int x = 0; x < bscan.Width; ++x)
            {
                int best = 0;
                for (int z = 1; z < bscan.Height; ++z)
                {
                    if (bscan[x, z] > bscan[x, best])
                    {
                        best = z;
                    }
                }
                depths[x] = bscan[x, best] > threshold ? best * this.model.Device.ZRange / bscan.Height : -1.0;
            }
            return depths;
        }

        private void PreviewLoop()
        {
            while (this.running)
            {
                Data2D bscan = this.model.Device.MeasureBScan(0.0, this.model.Probe.RangeMaxX);
                this.PreviewSurfaceData = this.FindSurface(bscan);
                if (this.PreviewDisplayData != null)
                {
                    this.PreviewDisplayData.Image = bscan;
                    this.PreviewDisplayData.ImageUpdated();
                }
                this.PreviewDrawSurface?.Invoke();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            this.Running = false;
            this.JoinPreview();
        }

        #endregion
    }
}
