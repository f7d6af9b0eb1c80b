// Stand-in for the device models library's toolbar button model: the auto threshold command.
using System.Windows.Input;
using Microsoft.TeamFoundation.MVVM;

namespace SpectralRadarModels
{
    /// <summary>
    /// Sets a display's colour range from its data; the main window implements it.
    /// </summary>
    public interface IAutoThresholder
    {
        void AutosetSignalThreashold();
    }

    public static class ButtonsModel
    {
        private static readonly ICommand autoThreshold = new RelayCommand(param =>
        {
            if (AutoThresholder != null)
            {
                AutoThresholder.AutosetSignalThreashold();
            }
        });

        public static IAutoThresholder AutoThresholder { get; set; }

        /// <summary>
        /// Bound by the dataset toolbars; runs the auto threshold of AutoThresholder.
        /// </summary>
        public static ICommand AutoThreshold
        {
            get { return autoThreshold; }
        }
    }
}
