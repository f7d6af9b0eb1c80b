// Stand-in for an acquisition mode plug-in: the 2D mode, which acquires simulated B-scans from the device stand-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using SpectralRadarBase;
using SpectralRadarCS;
using SpectralRadarModels;

namespace StandInModePlugin
{
    [Export(typeof(IDatasetModelAddinContract))]
    public class Mode2DAddin : IDatasetModelAddinContract
    {
        private Mode2DDataset dataset;

        public IModeItem ModeItem { get; } = new Mode2DModeItem();

        public string MenuEntry
        {
            get { return "2D Acquisition"; }
        }

        public KeyGesture Gesture { get; } = new KeyGesture(Key.D2, ModifierKeys.Control);

        /// <summary>
        /// Made on first use for the device that is open then.
        /// </summary>
        public IAcquisitionDatasetModel AcquisitionDataset
        {
            get { return this.dataset ?? (this.dataset = new Mode2DDataset()); }
        }

        public void Reset()
        {
            if (this.dataset != null)
            {
                // Frames still being recorded are handed over before the dataset goes.
                this.dataset.Recording = false;
                this.dataset.Dispose();
                this.dataset = null;
            }
        }
    }

    public class Mode2DModeItem : BaseModeItem
    {
        public override String AcquisitionMode
        {
            get { return "Mode2D"; }
        }

        public override String Name
        {
            get { return "2D Acquisition"; }
        }

        public override String Description
        {
            get { return "Acquires cross-sectional images (B-scans)."; }
        }

        public override ImageSource Icon
        {
            get { return null; }
        }

        public override Boolean IsAcquisitionMode
        {
            get { return true; }
        }

        public override IList<String> SupportedAcquisitionModes
        {
            get { return new List<String> { "Mode2D" }; }
        }

        /// <summary>
        /// Empty: the mode runs on any device.
        /// </summary>
        public override IList<String> SupportedOCTSystems
        {
            get { return new List<String>(); }
        }

        public override Boolean SupportsProcessedData
        {
            get { return true; }
        }

        public override Boolean SupportsRawData
        {
            get { return false; }
        }
    }

    /// <summary>
    /// While Running, a worker thread measures B-scans into Display; while Recording, it also keeps them.
    /// </summary>
    public class Mode2DDataset : IAcquisitionDatasetModel, INotifyPropertyChanged
    {
        private readonly object framesLock = new object();
        private List<Data2D> recordedFrames = new List<Data2D>();
        private Thread acquisitionThread;
        private volatile bool running;
        private bool recording;

        public Mode2DDataset()
        {
            this.Display = new DisplayProxy();
        }

        #region Properties

        public string AcquisitionMode
        {
            get { return "Mode2D"; }
        }

        public DatasetModeType DatasetMode
        {
            get { return DatasetModeType.Acquisition; }
        }

        public bool IsAcquisitionDataset
        {
            get { return true; }
        }

        public IList<string> DataTemplateDisplay
        {
            get { return new List<string> { "Mode2DDataset_Display" }; }
        }

        public DisplayProxy Display { get; private set; }

        public int FramesAcquired { get; private set; }

        public int FramesRecorded
        {
            get
            {
                lock (this.framesLock)
                {
                    return this.recordedFrames.Count;
                }
            }
        }

        public long UsedMemory
        {
            get { return (long)this.FramesRecorded * (this.Display.Image != null ? this.Display.Image.Values.Length : 0) * sizeof(float); }
        }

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
                    this.acquisitionThread = new Thread(this.AcquisitionLoop) { IsBackground = true };
                    this.acquisitionThread.Start();
                }
                else if (!value && this.running)
                {
                    this.running = false;
                    if (this.acquisitionThread != Thread.CurrentThread)
                    {
                        this.acquisitionThread.Join();
                    }
                }
                this.OnPropertyChanged("Running");
            }
        }

        /// <summary>
        /// Switching it off hands the kept frames to DatasetManager as a new, unsaved offline dataset.
        /// </summary>
        public bool Recording
        {
            get
            {
                return this.recording;
            }
            set
            {
                List<Data2D> frames;
                lock (this.framesLock)
                {
                    this.recording = value;
                    frames = this.recordedFrames;
                    this.recordedFrames = new List<Data2D>();
                }
                if (!value && frames.Count > 0)
                {
                    DatasetManager.AddOfflineDataset(new OfflineDataset(frames));
                }
                this.OnPropertyChanged("Recording");
                this.OnPropertyChanged("FramesRecorded");
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Prepares the mode on the current device: shows one B-scan.
        /// </summary>
        public void Initialize()
        {
            this.Display.Image = AcquisitionOCTModel.Instance.Device.MeasureBScan(0.0);
            this.Display.ImageUpdated();
        }

        private void AcquisitionLoop()
        {
            while (this.running)
            {
                OCTDevice device = AcquisitionOCTModel.Instance.Device;
                if (device == null || !OCTDevice.IsConnected)
                {
                    // The device was released or unplugged; the acquisition stops.
                    this.Running = false;
                    return;
                }
                Data2D frame = device.MeasureBScan(0.0);
                this.Display.Image = frame;
                this.Display.ImageUpdated();
                this.FramesAcquired++;
                lock (this.framesLock)
                {
                    if (this.recording)
                    {
                        this.recordedFrames.Add(frame);
                    }
                }
                this.OnPropertyChanged("FramesAcquired");
                this.OnPropertyChanged("FramesRecorded");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            this.Running = false;
            lock (this.framesLock)
            {
                this.recordedFrames.Clear();
            }
        }
    }
}
