// Stand-in for the device models library's dataset manager: the active dataset, the acquisition datasets of the
// modes and the offline datasets that are open.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SpectralRadarBase;

namespace SpectralRadarModels
{
    public static class DatasetManager
    {
        private const string Section = "DatasetManager";

        private static IDatasetModel activeDataset;

        #region Properties

        public static AcquisitionModeCollection AcquisitionModeList { get; } = new AcquisitionModeCollection();

        /// <summary>
        /// Changed on the UI thread only.
        /// </summary>
        public static ObservableCollection<IOfflineDatasetModel> OfflineDatasets { get; } = new ObservableCollection<IOfflineDatasetModel>();

        /// <summary>
        /// Acquisition datasets by acquisition mode.
        /// </summary>
        public static Dictionary<string, IAcquisitionDatasetModel> AcquisitionDatasets { get; } = new Dictionary<string, IAcquisitionDatasetModel>();

        /// <summary>
        /// Every mode plug-in by acquisition mode, whether or not the device supports it.
        /// </summary>
        public static Dictionary<string, IDatasetModelAddinContract> DatasetModelAddins { get; } = new Dictionary<string, IDatasetModelAddinContract>();

        /// <summary>
        /// Raises ActiveDatasetChanged on every set, null included.
        /// </summary>
        public static IDatasetModel ActiveDataset
        {
            get
            {
                return activeDataset;
            }
            set
            {
                activeDataset = value;
                ActiveDatasetChanged?.Invoke(null, new DatasetChangedEventArgs(value));
            }
        }

        /// <summary>
        /// The offline dataset that the Data Viewing mode shows.
        /// </summary>
        public static IOfflineDatasetModel ActiveOfflineDataset { get; set; }

        /// <summary>
        /// Bytes the datasets may hold in all, from the settings file.
        /// </summary>
        public static ulong TotalVideoMemory { get; private set; } = 2048UL * 1024 * 1024;

        /// <summary>
        /// Bytes that the acquisition and offline datasets hold now.
        /// </summary>
        public static long TotalUsedMemory
        {
            get
            {
                return AcquisitionDatasets.Values.ToList().Sum(d => d.UsedMemory) + OfflineDatasets.ToList().Sum(d => d.UsedMemory);
            }
        }

        public static bool MemoryAvailable
        {
            get { return (ulong)TotalUsedMemory < TotalVideoMemory; }
        }

        #endregion

        #region Events

        public static event EventHandler<SpectralRadarBase.ErrorEventArgs> ErrorOccurred;

        public static event EventHandler<DatasetChangedEventArgs> ActiveDatasetChanged;

        #endregion

        #region Settings

        public static void LoadSettings()
        {
            TotalVideoMemory = (ulong)(FileIO.SettingsFile.ReadDoubleValue(Section, "MemoryLimitMB", 2048) * 1024 * 1024);
        }

        public static void SaveSettings()
        {
            FileIO.SettingsFile.WriteValue(Section, "MemoryLimitMB", TotalVideoMemory / (1024 * 1024));
        }

        #endregion

        #region Offline datasets

        public static void LoadDataset(string file, bool inBackground)
        {
            LoadDatasets(new[] { file }, inBackground);
        }

        /// <summary>
        /// Opens the files as offline datasets and makes the last one active. A file that can't be read is reported
        /// through ErrorOccurred. With inBackground the files are read on a worker thread.
        /// </summary>
        public static void LoadDatasets(IEnumerable<string> files, bool inBackground)
        {
            List<string> list = files.ToList();
            if (inBackground)
            {
                Task.Run(() => Load(list));
            }
            else
            {
                Load(list);
            }
        }

        private static void Load(List<string> files)
        {
            foreach (string file in files)
            {
                try
                {
                    OfflineDataset dataset = OfflineDataset.Load(file);
                    FileIO.AddRecentFile(file);
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        AddOfflineDataset(dataset);
                        ActiveDataset = dataset;
                    }));
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
                {
                    ErrorOccurred?.Invoke(null, new SpectralRadarBase.ErrorEventArgs("Could not open " + file + ".", e.Message));
                }
            }
        }

        /// <summary>
        /// Adds the dataset to the open ones, on the UI thread, and makes it the active offline dataset.
        /// </summary>
        public static void AddOfflineDataset(IOfflineDatasetModel dataset)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                OfflineDatasets.Add(dataset);
                ActiveOfflineDataset = dataset;
            }));
        }

        /// <summary>
        /// Saves the dataset to its file, asking for one when it has none. False when the user cancels or saving fails.
        /// </summary>
        public static bool SaveDataset(IOfflineDatasetModel dataset)
        {
            string file = dataset.FileName;
            if (file == null)
            {
                SaveFileDialog dialog = new SaveFileDialog { Filter = "RenbeVel frames (*" + OfflineDataset.Extension + ")|*" + OfflineDataset.Extension, FileName = dataset.Name.Replace(':', '-') };
                if (dialog.ShowDialog() != true)
                {
                    return false;
                }
                file = dialog.FileName;
            }
            try
            {
                dataset.Save(file);
                FileIO.AddRecentFile(file);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                ErrorOccurred?.Invoke(null, new SpectralRadarBase.ErrorEventArgs("Could not save " + file + ".", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Closes the dataset; an unsaved one is offered for saving first. False when the user cancels.
        /// </summary>
        public static bool CloseDataset(IOfflineDatasetModel dataset)
        {
            if (!dataset.IsSaved)
            {
                MessageBoxResult answer = MessageBox.Show("Save " + dataset.Name + " before closing it?", "RenbeVel", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel || (answer == MessageBoxResult.Yes && !SaveDataset(dataset)))
                {
                    return false;
                }
            }
            OfflineDatasets.Remove(dataset);
            if (ActiveOfflineDataset == dataset)
            {
                ActiveOfflineDataset = OfflineDatasets.LastOrDefault();
            }
            if (ActiveDataset == dataset)
            {
                ActiveDataset = (IDatasetModel)ActiveOfflineDataset ?? AcquisitionDatasets.Values.FirstOrDefault();
            }
            return true;
        }

        /// <summary>
        /// Closes every offline dataset; false as soon as the user cancels one.
        /// </summary>
        public static Task<bool> RemoveAllOfflineDatasets()
        {
            foreach (IOfflineDatasetModel dataset in OfflineDatasets.ToList())
            {
                if (!CloseDataset(dataset))
                {
                    return Task.FromResult(false);
                }
            }
            return Task.FromResult(true);
        }

        #endregion
    }
}
