// Stand-in for the OCT SDK's visual probe calibration: finds the target's holes and the beam in camera frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SpectralRadarCS
{
    public class VisualCalibration : IDisposable
    {
        #region Fields

        /// <summary>Known centre distance of neighbouring target holes in mm; the LSM04 target is larger.</summary>
        private const double HoleSpacing = 2.5, HoleSpacingLSM04 = 3.75;

        /// <summary>Pixel areas of dark blobs that count as holes.</summary>
        private const int MinHoleArea = 50, MaxHoleArea = 2000;

        /// <summary>Brightening of a pixel, when the scan pattern is shown, that counts as beam.</summary>
        private const double BeamThreshold = 60.0;

        /// <summary>Ring light level the galvo step dims to at most, so the beam stands out; not restored.</summary>
        private const double GalvoRingLight = 20.0;

        private readonly OCTDevice device;
        private readonly int holeCount;
        private readonly bool isLSM04, saveData;
        private Point[] found = new Point[0];

        #endregion

        public VisualCalibration(OCTDevice dev, int holeCount, bool isLSM04, bool saveData)
        {
            this.device = dev;
            this.holeCount = holeCount;
            this.isLSM04 = isLSM04;
            this.saveData = saveData;
        }

        public string Status { get; private set; } = "Looking for the calibration target.";

        /// <summary>Hole centres in pixels, from the last frame with all holes: the L's corner, along x, along y.</summary>
        public Point P0 => this.found.ElementAtOrDefault(0);

        public Point P1 => this.found.ElementAtOrDefault(1);

        public Point P2 => this.found.ElementAtOrDefault(2);

        #region Calibration steps

        /// <summary>Grabs a frame into image and rings the holes; true when all holeCount holes are found.</summary>
        public bool GetPreviewImage(ColoredData image)
        {
            bool ok = this.Grab(image);
            if (ok)
            {
                this.Mark(image);
            }
            return ok;
        }

        /// <summary>Sets the probe's camera scaling: known hole spacing over the holes' pixel distances.</summary>
        public bool Calibrate1st_CameraScaling(Probe probe, ColoredData image)
        {
            this.device.SetShowScanPattern(false);
            if (!this.Grab(image) || this.found.Length < 3)
            {
                this.Status += " Camera scaling failed.";
                return false;
            }
            double spacing = this.isLSM04 ? HoleSpacingLSM04 : HoleSpacing;
            probe.CameraScalingX = spacing / (this.P1 - this.P0).Length;
            probe.CameraScalingY = spacing / (this.P2 - this.P0).Length;
            this.Mark(image);
            this.SaveFrame(image, "CameraScaling");
            this.Status = string.Format(CultureInfo.InvariantCulture, "Camera scaling: {0:F4} x {1:F4} mm/pixel.", probe.CameraScalingX, probe.CameraScalingY);
            Global.Log("VisualCalibration: " + this.Status);
            return true;
        }

        /// <summary>
        /// Shows the scan pattern and takes the pixels that brighten as the beam cross; the probe's mirror
        /// factors are the cross's extents (in mm through the camera scaling) over twice the drive.
        /// </summary>
        public bool Calibrate2nd_Galvo(Probe probe, ColoredData image)
        {
            this.device.RingLight = Math.Min(this.device.RingLight, GalvoRingLight);
            this.device.SetShowScanPattern(false);
            this.device.GetCameraImage(image);
            uint[] dark = (uint[])image.Pixels.Clone();
            this.device.SetShowScanPattern(true);
            this.device.GetCameraImage(image);
            this.device.SetShowScanPattern(false);
            this.SaveFrame(image, "Galvo");
            int w = image.Width;
            List<int> beam = Enumerable.Range(0, dark.Length).Where(i => Brightness(image.Pixels[i]) - Brightness(dark[i]) > BeamThreshold).ToList();
            int spanX = beam.Count > 0 ? beam.Max(i => i % w) - beam.Min(i => i % w) : 0;
            int spanY = beam.Count > 0 ? beam.Max(i => i / w) - beam.Min(i => i / w) : 0;
            if (spanX < 10 || spanY < 10)
            {
                this.Status = "The OCT beam was not detected in the camera image.";
                return false;
            }
            probe.FactorX = spanX * probe.CameraScalingX / (2.0 * OCTDevice.PatternAmplitude_V);
            probe.FactorY = spanY * probe.CameraScalingY / (2.0 * OCTDevice.PatternAmplitude_V);
            this.Status = string.Format(CultureInfo.InvariantCulture, "Mirror factors: {0:F3} x {1:F3} mm/V.", probe.FactorX, probe.FactorY);
            Global.Log("VisualCalibration: " + this.Status);
            return true;
        }

        public void Dispose()
        {
            this.device.SetShowScanPattern(false);
            this.found = new Point[0];
        }

        #endregion

        #region Image work

        /// <summary>Grabs a frame and looks for the holes; keeps them as P0..P2 only when all are found.</summary>
        private bool Grab(ColoredData image)
        {
            this.device.GetCameraImage(image);
            List<Point> holes = FindHoles(image);
            if (holes == null || holes.Count != this.holeCount)
            {
                this.Status = holes == null
                    ? "The camera image is too dark. Please increase the ring light."
                    : string.Format("Calibration target not found: {0} of {1} holes visible.", holes.Count, this.holeCount);
                return false;
            }
            this.found = Order(holes);
            this.Status = string.Format("Calibration target found: all {0} holes visible.", this.holeCount);
            return true;
        }

        /// <summary>
        /// Centroids of the hole-sized dark blobs (below half the mean brightness, 4-connected); null when
        /// the frame is too dark.
        /// </summary>
        private static List<Point> FindHoles(ColoredData image)
        {
            int w = image.Width, n = image.Pixels.Length;
            double[] gray = image.Pixels.Select(Brightness).ToArray();
            double limit = n > 0 ? gray.Average() / 2.0 : 0.0;
            if (limit < 10.0)
            {
                return null;
            }
            List<Point> blobs = new List<Point>();
            bool[] seen = new bool[n];
            Stack<int> stack = new Stack<int>();
            void Visit(int j)
            {
                if (!seen[j] && gray[j] < limit)
                {
                    seen[j] = true;
                    stack.Push(j);
                }
            }
            for (int start = 0; start < n; start++)
            {
                Visit(start);
                double sx = 0.0, sy = 0.0;
                int area = 0;
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), x = i % w, y = i / w;
                    sx += x;
                    sy += y;
                    area++;
                    if (x > 0) { Visit(i - 1); }
                    if (x < w - 1) { Visit(i + 1); }
                    if (y > 0) { Visit(i - w); }
                    if (i + w < n) { Visit(i + w); }
                }
                if (area >= MinHoleArea && area <= MaxHoleArea)
                {
                    blobs.Add(new Point(sx / area, sy / area));
                }
            }
            return blobs;
        }

        /// <summary>
        /// Three holes as the target's L: the corner (opposite the longest side), then the one farther from it
        /// in x, then the other. Other counts go top to bottom.
        /// </summary>
        private static Point[] Order(List<Point> holes)
        {
            if (holes.Count != 3)
            {
                return holes.OrderBy(p => p.Y).ToArray();
            }
            int corner = Enumerable.Range(0, 3).OrderByDescending(i => (holes[(i + 1) % 3] - holes[(i + 2) % 3]).Length).First();
            Point p0 = holes[corner], a = holes[(corner + 1) % 3], b = holes[(corner + 2) % 3];
            bool aAlongX = Math.Abs(a.X - p0.X) > Math.Abs(b.X - p0.X);
            return new[] { p0, aAlongX ? a : b, aAlongX ? b : a };
        }

        /// <summary>Draws a green ring around each hole found.</summary>
        private void Mark(ColoredData image)
        {
            foreach (Point p in this.found)
            {
                for (double angle = 0.0; angle < 2.0 * Math.PI; angle += 0.02)
                {
                    int x = (int)(p.X + 16.0 * Math.Cos(angle)), y = (int)(p.Y + 16.0 * Math.Sin(angle));
                    if (x >= 0 && y >= 0 && x < image.Width && y < image.Height)
                    {
                        image.Pixels[y * image.Width + x] = 0xFF00FF00u;
                    }
                }
            }
        }

        /// <summary>With saveData, saves the frame as Utils.GetConfigPath()\VisualCalibration_step_time.png.</summary>
        private void SaveFrame(ColoredData image, string step)
        {
            if (!this.saveData)
            {
                return;
            }
            Directory.CreateDirectory(Utils.GetConfigPath());
            string file = Path.Combine(Utils.GetConfigPath(), string.Format("VisualCalibration_{0}_{1:yyyyMMdd_HHmmss}.png", step, DateTime.Now));
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image.ToBitmap(true)));
            using (FileStream stream = File.Create(file))
            {
                encoder.Save(stream);
            }
        }

        private static double Brightness(uint pixel)
        {
            return (((pixel >> 16) & 255) + ((pixel >> 8) & 255) + (pixel & 255)) / 3.0;
        }

        #endregion
    }
}
