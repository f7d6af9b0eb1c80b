/*
 * Code-behind of the dataset list: selecting an entry makes it DatasetManager's active offline
 * dataset and also its active dataset. The Open, Close and Save handlers pass the picked files, or
 * the dataset on screen, on to DatasetManager.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SpectralRadarModels;

namespace RenbeVel
{
    /// <summary>
    /// Lists the open offline datasets; choosing one makes it the active dataset.
    /// </summary>
    public partial class DatasetsViewControl : UserControl
    {
        public DatasetsViewControl()
        {
            InitializeComponent();
        }

        private void lbDatasets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            IOfflineDatasetModel dataset = lbDatasets.SelectedItem as IOfflineDatasetModel;
            // A cleared selection gives null, and reselecting the dataset that is already active
            // changes nothing.
            if (dataset != null && dataset != DatasetManager.ActiveDataset)
            {
                DatasetManager.ActiveOfflineDataset = dataset;
                DatasetManager.ActiveDataset = dataset;
            }
        }

        internal void OpenDatasets(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "RenbeVel frames (*" + OfflineDataset.Extension + ")|*" + OfflineDataset.Extension + "|All files (*.*)|*.*",
                Multiselect = true
            };
            // ShowDialog returns bool?, and cancelling gives false, so nothing is loaded.
            if (dialog.ShowDialog() == true)
            {
                DatasetManager.LoadDatasets(dialog.FileNames, true);
            }
        }

        /// <summary>
        /// Closes the offline dataset on screen, else the active one, offering to save it first when it is unsaved.
        /// </summary>
        internal void CloseDataset(object sender, RoutedEventArgs e)
        {
            IOfflineDatasetModel dataset = ShownOfflineDataset();
            if (dataset != null)
            {
                DatasetManager.CloseDataset(dataset);
            }
        }

        internal void SaveDataset(object sender, RoutedEventArgs e)
        {
            IOfflineDatasetModel dataset = ShownOfflineDataset();
            if (dataset != null)
            {
                DatasetManager.SaveDataset(dataset);
            }
        }

        private static IOfflineDatasetModel ShownOfflineDataset()
        {
            // An active dataset that is offline wins. When the active one is not offline, for
            // example an acquisition dataset, ActiveOfflineDataset is used instead; it may itself
            // be null, which the callers check.
            return DatasetManager.ActiveDataset as IOfflineDatasetModel ?? DatasetManager.ActiveOfflineDataset;
        }
    }
}
