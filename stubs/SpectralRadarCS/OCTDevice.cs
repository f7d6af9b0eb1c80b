// Stand-in for the OCT SDK's device: a simulated OCT device with video camera, ring light, SLD and B-scans.
using System;
using System.IO;

namespace SpectralRadarCS
{
    public class OCTDevice
    {
        #region Simulation

        /// <summary>Camera frame in pixels; true camera scale in mm per pixel.</summary>
        private const int FrameWidth = 400, FrameHeight = 300;
        private const double CameraScale = 0.025;

        /// <summary>Target hole centres in pixels, an L: corner, +100 px in x, -100 px in y.</summary>
        private static readonly int[,] holes = { { 150, 190 }, { 250, 190 }, { 150, 90 } };
        private const int HoleRadius = 12;

        /// <summary>Drive of each arm of the scan pattern cross (V) and the mirrors' true gains (mm per V).</summary>
        internal const double PatternAmplitude_V = 1.0;
        private const double GainX = 2.2, GainY = 2.05;

        /// <summary>B-scan: A-scans over the scan length in x, centred on 0, depth pixels over ZRange.</summary>
        private const int AScans = 256, DepthPixels = 256;

        #endregion

        private readonly object sync = new object();
        private readonly Random noise = new Random();
        private double ringLight = 50.0;
        private bool showScanPattern;

        /// <summary>Opens the device; throws InvalidOperationException when it is not connected.</summary>
        public OCTDevice()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("No OCT device is connected.");
            }
            this.Series = DeviceIni().ReadValue("Device", "Series", "StandIn");
            this.IsSweptSource = DeviceIni().ReadBoolValue("Device", "SweptSource", false);
            this.SLD_On = true;
            Global.Log("OCTDevice: opened " + this.HardwareConfig + (this.IsSweptSource ? ", swept source" : ""));
        }

        private static bool connected = true;
        private static bool beamVisible = true;

        /// <summary>Read on every call from [Device] Connected in StandInDevice.ini (installation folder).</summary>
        public static bool IsConnected
        {
            get { return ReadSwitch("Connected", ref connected); }
        }

        public static void ResetCamera()
        {
            if (!IsConnected)
            {
                throw new SRVideoInitException("The video camera is not present.");
            }
            Global.Log("OCTDevice: camera reset");
        }

        public string Series { get; }

        public bool IsSweptSource { get; }

        /// <summary>"model_rev".</summary>
        public string HardwareConfig => this.Series + "_A";

        /// <summary>0..100; the camera brightness follows it.</summary>
        public double RingLight
        {
            get { return this.ringLight; }
            set { this.ringLight = Math.Max(0.0, Math.Min(100.0, value)); }
        }

        public bool SLD_On { get; set; }

        public void SetShowScanPattern(bool show)
        {
            this.showScanPattern = show;
        }

        /// <summary>
        /// A grey frame of the target: background 10 + 2.3 * RingLight, holes at 8 % of it, noise +-6; with the
        /// pattern shown, the SLD on and [Device] BeamVisible (default true), a bright cross at the centre with arms
        /// of gain * drive / scale pixels.
        /// </summary>
        public void GetCameraImage(ColoredData image)
        {
            lock (this.sync)
            {
                image.Resize(FrameWidth, FrameHeight);
                double background = 10.0 + 2.3 * this.ringLight;
                bool beam = this.showScanPattern && this.SLD_On && ReadSwitch("BeamVisible", ref beamVisible);
                int armX = (int)Math.Round(GainX * PatternAmplitude_V / CameraScale);
                int armY = (int)Math.Round(GainY * PatternAmplitude_V / CameraScale);
                for (int y = 0; y < FrameHeight; y++)
                {
                    for (int x = 0; x < FrameWidth; x++)
                    {
                        int dx = Math.Abs(x - FrameWidth / 2), dy = Math.Abs(y - FrameHeight / 2);
                        double value = (IsInHole(x, y) ? 0.08 * background : background) + this.noise.Next(-6, 7);
                        uint g = (uint)Math.Max(0.0, Math.Min(255.0, value));
                        bool lit = beam && ((dy <= 1 && dx <= armX) || (dx <= 1 && dy <= armY));
                        image.Pixels[y * FrameWidth + x] = lit ? 0xFFFFEBFFu : 0xFF000000u | (g << 16) | (g << 8) | g;
                    }
                }
            }
        }

        /// <summary>Diameter in mm of the simulated target's holes.</summary>
        public double TargetHoleDiameter => 2 * HoleRadius * CameraScale;

        /// <summary>Depth range of a B-scan in mm.</summary>
        public double ZRange => 2.8;

        public double SignalAmplitudeLow_dB => 0.0;

        public double SignalAmplitudeHigh_dB => 70.0;

        /// <summary>
        /// A B-scan in dB at posY mm, lengthX mm long: noise floor 12..18, surface 60..66 at SurfaceDepth, below it
        /// scattering from 48..54 fading by 25 dB per mm. Only noise while the SLD is off.
        /// </summary>
        public Data2D MeasureBScan(double posY, double lengthX = 10.0)
        {
            Data2D scan = new Data2D(AScans, DepthPixels);
            double dz = this.ZRange / DepthPixels;
            lock (this.sync)
            {
                for (int i = 0; i < AScans; i++)
                {
                    double surface = SurfaceDepth(lengthX * (i / (AScans - 1.0) - 0.5), posY) / dz;
                    for (int j = 0; j < DepthPixels; j++)
                    {
                        double depth = (j - surface) * dz, dB = 12.0 + 6.0 * this.noise.NextDouble();
                        if (this.SLD_On && depth > -2.0 * dz)
                        {
                            dB += depth < 2.0 * dz ? 48.0 : Math.Max(0.0, 36.0 - 25.0 * depth);
                        }
                        scan[i, j] = (float)Math.Max(this.SignalAmplitudeLow_dB, Math.Min(this.SignalAmplitudeHigh_dB, dB));
                    }
                }
            }
            return scan;
        }

        /// <summary>Sample surface depth in mm: 1 mm at the centre, bowed by field curvature, tilted in x.</summary>
        private static double SurfaceDepth(double x, double y)
        {
            return 1.0 + 0.012 * (x * x + y * y) + 0.02 * x;
        }

        private static bool IsInHole(int x, int y)
        {
            for (int i = 0; i < holes.GetLength(0); i++)
            {
                int dx = x - holes[i, 0], dy = y - holes[i, 1];
                if (dx * dx + dy * dy <= HoleRadius * HoleRadius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A [Device] switch of StandInDevice.ini (default true), read anew; while the file can't be read, e.g. as
        /// an editor saves it, the last value read.
        /// </summary>
        private static bool ReadSwitch(string key, ref bool value)
        {
            try
            {
                value = DeviceIni().ReadBoolValue("Device", key, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            return value;
        }

        private static IniFile DeviceIni()
        {
            return new IniFile(Path.Combine(Utils.GetInstallationPath(), "StandInDevice.ini"));
        }
    }
}
