using System.Windows;

namespace RenbeVel
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog(Window owner)
        {
            InitializeComponent();
            Owner = owner;
        }
    }
}
