using System;
using System.Windows;
using SpectralRadarModels;

namespace RenbeVel
{
    /// <summary>
    /// Device settings: restart and reset of the OCT device, which the main window carries out, and the probe
    /// calibration.
    /// </summary>
    public partial class SettingsDialog : Window
    {
        private readonly AcquisitionOCTModel model;

        public event EventHandler RestartOCTEngine;

        public event EventHandler ResetOCTEngine;

        public SettingsDialog(AcquisitionOCTModel model)
        {
            this.model = model;
            InitializeComponent();
            // The calibration needs the device; offline only restart and reset are offered.
            btnProbeCalibration.IsEnabled = AcquisitionOCTModel.IsInitialized;
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            RestartOCTEngine?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ResetOCTEngine?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void ProbeCalibration_Click(object sender, RoutedEventArgs e)
        {
            string activeProbeConfig = this.model.Probe != null ? this.model.Probe.IniName : "";
            using (ProbeCalibration calibration = new ProbeCalibration(this.model, activeProbeConfig) { Owner = this })
            {
                calibration.ShowDialog();
            }
        }
    }
}
