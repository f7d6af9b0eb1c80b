using System.Windows;

namespace RenbeVel
{
    /// <summary>
    /// Asks for the name under which a calibrated probe is saved.
    /// </summary>
    public partial class ProbeSaveDialog : Window
    {
        public ProbeSaveDialog()
        {
            InitializeComponent();
        }

        public string ProbeName
        {
            get { return tbProbeName.Text; }
            set { tbProbeName.Text = value; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
