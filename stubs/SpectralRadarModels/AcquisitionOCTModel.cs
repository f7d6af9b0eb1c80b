// Stand-in for the device models library's OCT model: opens and releases the (simulated) device and its video.
using System.ComponentModel;
using SpectralRadarCS;

namespace SpectralRadarModels
{
    public interface IOCTModel
    {
        string DeviceSeries { get; }

        bool IsSweptSource { get; }
    }

    public interface IAcquisitionOCTModel : IOCTModel
    {
        OCTDevice Device { get; }

        Probe Probe { get; set; }
    }

    public class AcquisitionOCTModel : IAcquisitionOCTModel, INotifyPropertyChanged
    {
        private static readonly AcquisitionOCTModel instance = new AcquisitionOCTModel();

        private OCTDevice device;
        private VideoModel videoModel;

        /// <summary>
        /// Never null; Device and VideoModel are null until Init succeeds.
        /// </summary>
        public static AcquisitionOCTModel Instance
        {
            get { return instance; }
        }

        public static bool IsInitialized
        {
            get { return instance.Device != null; }
        }

        /// <summary>
        /// Whether the device is connected now; asked anew on every call.
        /// </summary>
        public static bool IsAvailable
        {
            get { return OCTDevice.IsConnected; }
        }

        /// <summary>
        /// Opens the device, hands it the global settings and starts its video; throws when no device is connected.
        /// </summary>
        public static void Init()
        {
            lock (instance)
            {
                if (!IsInitialized)
                {
                    OCTDevice newDevice = new OCTDevice();
                    instance.VideoModel = new VideoModel(newDevice);
                    instance.Device = newDevice;
                    GlobalSettings.Apply();
                }
            }
        }

        public static void Restart()
        {
            Clear();
            Init();
        }

        /// <summary>
        /// Stops the video and releases the device.
        /// </summary>
        public static void Clear()
        {
            lock (instance)
            {
                if (instance.VideoModel != null)
                {
                    instance.VideoModel.Dispose();
                }
                instance.VideoModel = null;
                instance.Device = null;
            }
        }

        public OCTDevice Device
        {
            get
            {
                return this.device;
            }
            private set
            {
                this.device = value;
                this.OnPropertyChanged("Device");
            }
        }

        public VideoModel VideoModel
        {
            get
            {
                return this.videoModel;
            }
            private set
            {
                this.videoModel = value;
                this.OnPropertyChanged("VideoModel");
            }
        }

        /// <summary>
        /// The probe in use; set by the probe calibration.
        /// </summary>
        public Probe Probe { get; set; }

        public string DeviceSeries
        {
            get { return this.Device != null ? this.Device.Series : ""; }
        }

        public bool IsSweptSource
        {
            get { return this.Device != null && this.Device.IsSweptSource; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
