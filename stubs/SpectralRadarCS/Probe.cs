// Stand-in for the OCT SDK's probe and objective wrappers over the native SpectralRadar.dll tables.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SpectralRadarCS
{
    public class Probe
    {
        private string objectiveStr = "";

        /// <summary>
        /// Name, objective, scan ranges and optics come from the native tables; an empty (custom) objective
        /// starts from the probe's first compatible one. Calibration values are nominal until calibrated.
        /// </summary>
        public Probe(OCTDevice dev, string probeDef, string objectiveDef)
        {
            this.Name = probeDef ?? "";
            this.ObjectiveStr = objectiveDef;
            string obj = this.ObjectiveStr.Length > 0 ? this.ObjectiveStr : Objective.getCompatibleObjective(0, this.Name);
            this.RangeMaxX = Objective.getObjectivePropertyInt(obj, Objective.ObjectivePropertyInt.OBJP_ScanRangeX);
            this.RangeMaxY = Objective.getObjectivePropertyInt(obj, Objective.ObjectivePropertyInt.OBJP_ScanRangeY);
            this.ObjectiveFocalLength = Objective.getObjectivePropertyInt(obj, Objective.ObjectivePropertyInt.OBJP_FocalLength);
            this.ObjectiveOpticalPathLength = Objective.getObjectivePropertyInt(obj, Objective.ObjectivePropertyInt.OBJP_OpticalPathLength);
        }

        #region Properties

        public int ApodizationCycles { get; set; } = 50;

        public double FlybackTime_Sec { get; set; } = 0.001;

        public MaxScanRangeShapeType MaxScanRangeShape { get; set; } = MaxScanRangeShapeType.MSRST_Rectangular;

        public string Name { get; set; }

        public string SerialNo { get; set; } = "";

        /// <summary>Scan range in mm.</summary>
        public double RangeMaxX { get; set; }
        public double RangeMaxY { get; set; }

        public double ObjectiveFocalLength { get; set; }

        public double ObjectiveOpticalPathLength { get; set; }

        /// <summary>Objective definition, "" for a custom one; never null.</summary>
        public string ObjectiveStr
        {
            get { return this.objectiveStr; }
            set { this.objectiveStr = value ?? ""; }
        }

        public string IniName { get; set; } = "";

        /// <summary>Camera image scale in mm per pixel.</summary>
        public double CameraScalingX { get; set; } = 0.02;
        public double CameraScalingY { get; set; } = 0.02;

        /// <summary>Galvo mirror factors in mm of scan per volt.</summary>
        public double FactorX { get; set; } = 2.0;
        public double FactorY { get; set; } = 2.0;

        #endregion

        #region Methods

        /// <summary>Writes every property to [Probe] of Utils.GetConfigPath()\iniName, replacing an older file.</summary>
        public void Save(string iniName)
        {
            string path = Path.Combine(Utils.GetConfigPath(), iniName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            IniFile ini = new IniFile(path);
            foreach (PropertyInfo property in typeof(Probe).GetProperties())
            {
                ini.WriteValue("Probe", property.Name, property.GetValue(this));
            }
            Global.Log("Probe: saved " + path);
        }

        /// <summary>True when the name is in the native probe table.</summary>
        public bool isValid()
        {
            for (int i = 0; i < getNumberOfAvailableProbes(); i++)
            {
                if (getAvailableProbe(i) == this.Name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Position in mm of a camera pixel, relative to the image centre.</summary>
        public void CameraPixelToPosition(ColoredData img, int px, int py, out double x, out double y)
        {
            x = (px - img.Width / 2.0) * this.CameraScalingX;
            y = (py - img.Height / 2.0) * this.CameraScalingY;
        }

        public static int getNumberOfAvailableProbes()
        {
            return NativeMethods.getNumberOfAvailableProbes();
        }

        public static string getAvailableProbe(int index)
        {
            return NativeMethods.Text((text, length) => NativeMethods.getAvailableProbe(index, text, length));
        }

        #endregion
    }

    public static class Objective
    {
        /// <summary>Values in mm; the order is the native property number.</summary>
        public enum ObjectivePropertyInt
        {
            OBJP_ScanRangeX,
            OBJP_ScanRangeY,
            OBJP_FocalLength,
            OBJP_OpticalPathLength
        }

        public enum ObjectivePropertyString
        {
            OBJP_DisplayName
        }

        /// <summary>0 for an unknown objective.</summary>
        public static int getObjectivePropertyInt(string obj, ObjectivePropertyInt p)
        {
            return NativeMethods.getObjectivePropertyInt(obj ?? "", (int)p);
        }

        public static int getNumberOfCompatibleObjectives(string probe)
        {
            return NativeMethods.getNumberOfCompatibleObjectives(probe ?? "");
        }

        public static string getCompatibleObjective(int i, string probe)
        {
            return NativeMethods.Text((text, length) => NativeMethods.getCompatibleObjective(i, probe ?? "", text, length));
        }

        /// <summary>"" for an unknown objective.</summary>
        public static string getObjectivePropertyString(string obj, ObjectivePropertyString p)
        {
            return p == ObjectivePropertyString.OBJP_DisplayName
                ? NativeMethods.Text((text, length) => NativeMethods.getObjectiveDisplayName(obj ?? "", text, length))
                : "";
        }
    }

    /// <summary>The native entry points; names come back as ANSI text in the caller's buffer.</summary>
    internal static class NativeMethods
    {
        private const string Dll = "SpectralRadar.dll";
        private const CallingConvention Cdecl = CallingConvention.Cdecl;

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int getNumberOfAvailableProbes();

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void getAvailableProbe(int index, StringBuilder probe, int length);

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int getNumberOfCompatibleObjectives(string probe);

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void getCompatibleObjective(int index, string probe, StringBuilder objective, int length);

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void getObjectiveDisplayName(string objective, StringBuilder name, int length);

        [DllImport(Dll, CallingConvention = Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int getObjectivePropertyInt(string objective, int property);

        /// <summary>Runs a call that fills a 128-character buffer, and returns the text.</summary>
        internal static string Text(Action<StringBuilder, int> call)
        {
            StringBuilder text = new StringBuilder(128);
            call(text, text.Capacity);
            return text.ToString();
        }
    }
}
