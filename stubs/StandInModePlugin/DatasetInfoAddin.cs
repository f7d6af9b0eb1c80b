// Stand-in for a simple add-in plug-in: reports what the dataset it is handed holds.
using System.ComponentModel.Composition;
using System.Windows;
using SpectralRadarModels;

namespace StandInModePlugin
{
    [Export(typeof(ISimpleAddinContract))]
    public class DatasetInfoAddin : ISimpleAddinContract
    {
        public string MenuEntry
        {
            get { return "Dataset Information"; }
        }

        public void Execute(IDatasetModel dataset)
        {
            string text = dataset == null
                ? "No dataset is active."
                : string.Format("{0} dataset, {1:0.0} MB of frames.", dataset.DatasetMode, dataset.UsedMemory / 1048576.0);
            MessageBox.Show(text, this.MenuEntry);
        }
    }
}
