// Stand-in for a mode plug-in's view dictionary; MainWindow merges every "ApplicationResources" export.
using System.ComponentModel.Composition;
using System.Windows;

namespace StandInModePlugin
{
    [Export("ApplicationResources", typeof(ResourceDictionary))]
    public partial class StandInResources : ResourceDictionary
    {
        public StandInResources()
        {
            this.InitializeComponent();
        }
    }
}
