// Stand-in for the device models library's global settings, kept in the settings file.
using System;
using System.ComponentModel;
using SpectralRadarBase;

namespace SpectralRadarModels
{
    public static class GlobalSettings
    {
        private const string Section = "GlobalSettings";

        private static bool showMenuBar = true;
        private static bool visualizeRawScanPattern;

        /// <summary>
        /// Change notification for the static properties, which WPF bindings listen to.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        public static bool ShowMenuBar
        {
            get
            {
                return showMenuBar;
            }
            set
            {
                showMenuBar = value;
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("ShowMenuBar"));
            }
        }

        /// <summary>
        /// Whether the device shows the scan pattern on the video; applied at once when the device is up.
        /// </summary>
        public static bool VisualizeRawScanPattern
        {
            get
            {
                return visualizeRawScanPattern;
            }
            set
            {
                visualizeRawScanPattern = value;
                Apply();
            }
        }

        /// <summary>
        /// Whether the probe calibration keeps the camera frames it used.
        /// </summary>
        public static bool SaveProbeCalibrationData { get; private set; }

        public static void Load()
        {
            var settings = FileIO.SettingsFile;
            ShowMenuBar = settings.ReadBoolValue(Section, "ShowMenuBar", true);
            visualizeRawScanPattern = settings.ReadBoolValue(Section, "VisualizeRawScanPattern", false);
            SaveProbeCalibrationData = settings.ReadBoolValue(Section, "SaveProbeCalibrationData", false);
        }

        /// <summary>
        /// Hands the settings to the device; does nothing while it is not initialized.
        /// </summary>
        public static void Apply()
        {
            var device = AcquisitionOCTModel.Instance.Device;
            if (device != null)
            {
                device.SetShowScanPattern(visualizeRawScanPattern);
            }
        }

        public static void Save()
        {
            var settings = FileIO.SettingsFile;
            settings.WriteValue(Section, "ShowMenuBar", ShowMenuBar);
            settings.WriteValue(Section, "VisualizeRawScanPattern", visualizeRawScanPattern);
            settings.WriteValue(Section, "SaveProbeCalibrationData", SaveProbeCalibrationData);
        }
    }
}
