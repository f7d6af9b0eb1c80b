// Stand-in for the device base library's acquisition mode description (IModeItem) and its base class.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace SpectralRadarBase
{
    /// <summary>
    /// One entry of the mode list: an acquisition mode offered by a plug-in, or the offline mode.
    /// </summary>
    public interface IModeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Mode key, e.g. "Mode2D"; it matches the acquisition dataset's AcquisitionMode.
        /// </summary>
        String AcquisitionMode { get; }
        String Name { get; }
        String Description { get; }
        ImageSource Icon { get; }
        Boolean IsAcquisitionMode { get; }
        IList<String> SupportedAcquisitionModes { get; }
        IList<String> SupportedOCTSystems { get; }
        Boolean SupportsProcessedData { get; }
        Boolean SupportsRawData { get; }

        /// <summary>
        /// Whether the mode can be selected now; the mode list disables unavailable items.
        /// </summary>
        Boolean IsAvailable { get; set; }
    }

    public abstract class BaseModeItem : IModeItem
    {
        private Boolean isAvailable = true;

        public abstract String AcquisitionMode { get; }
        public abstract String Name { get; }
        public abstract String Description { get; }
        public abstract ImageSource Icon { get; }
        public abstract Boolean IsAcquisitionMode { get; }
        public abstract IList<String> SupportedAcquisitionModes { get; }
        public abstract IList<String> SupportedOCTSystems { get; }
        public abstract Boolean SupportsProcessedData { get; }
        public abstract Boolean SupportsRawData { get; }

        public Boolean IsAvailable
        {
            get
            {
                return this.isAvailable;
            }
            set
            {
                this.isAvailable = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsAvailable"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
