// Stand-in for the device models library's dataset interfaces, mode list and plug-in contracts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SpectralRadarBase;

namespace SpectralRadarModels
{
    public enum DatasetModeType
    {
        Acquisition,
        Offline
    }

    public interface IDatasetModel
    {
        DatasetModeType DatasetMode { get; }

        bool IsAcquisitionDataset { get; }

        /// <summary>
        /// Resource keys of the data templates that show the dataset; the first one is the main display.
        /// </summary>
        IList<string> DataTemplateDisplay { get; }

        /// <summary>
        /// Bytes of frame data the dataset holds.
        /// </summary>
        long UsedMemory { get; }
    }

    public interface IAcquisitionDatasetModel : IDatasetModel, IDisposable
    {
        string AcquisitionMode { get; }

        bool Running { get; set; }

        /// <summary>
        /// While true the acquired frames are kept; switching it off hands them to DatasetManager as an offline dataset.
        /// </summary>
        bool Recording { get; set; }

        void Initialize();
    }

    public interface IOfflineDatasetModel : IDatasetModel
    {
        event EventHandler<ErrorEventArgs> ErrorOccurred;

        string Name { get; }

        /// <summary>
        /// The file the dataset was loaded from or saved to; null for a new recording.
        /// </summary>
        string FileName { get; }

        bool IsSaved { get; }

        ICommand ExportFile { get; }

        void Save(string file);
    }

    public class DatasetChangedEventArgs : EventArgs
    {
        public DatasetChangedEventArgs(IDatasetModel newDatasetModel)
        {
            this.NewDatasetModel = newDatasetModel;
        }

        public IDatasetModel NewDatasetModel { get; private set; }
    }

    public class AcquisitionModeCollection : ObservableCollection<IModeItem>
    {
        /// <summary>
        /// The mode with the given AcquisitionMode key, or null.
        /// </summary>
        public IModeItem FindByType(string acquisitionMode)
        {
            return this.FirstOrDefault(item => item.AcquisitionMode == acquisitionMode);
        }
    }

    /// <summary>
    /// A plug-in that offers an acquisition mode (MEF contract).
    /// </summary>
    public interface IDatasetModelAddinContract
    {
        IModeItem ModeItem { get; }

        string MenuEntry { get; }

        KeyGesture Gesture { get; }

        IAcquisitionDatasetModel AcquisitionDataset { get; }

        /// <summary>
        /// Drops the acquisition dataset, so the next AcquisitionDataset call makes a new one for the current device.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// A plug-in that appears in the Add-ins menu and acts on the active dataset (MEF contract).
    /// </summary>
    public interface ISimpleAddinContract
    {
        string MenuEntry { get; }

        void Execute(IDatasetModel dataset);
    }
}
