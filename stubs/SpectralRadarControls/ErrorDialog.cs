// Stand-in for the OCT dialog library's error dialog: a message, optional details and an OK button.
using System.Windows;
using System.Windows.Controls;

namespace SpectralRadarDialogs
{
    /// <summary>
    /// Modal error message built in code; sized to its content and centred on its owner.
    /// </summary>
    public class ErrorDialog : Window
    {
        /// <summary>
        /// Shows text; details go into an Expander, open when showDetails is true and left out when details are empty.
        /// </summary>
        public ErrorDialog(string text, string details, bool showDetails)
        {
            // Errors also go to the UI log, which is the console or RenbeVel_UILog.txt.
            System.Console.WriteLine("Error: " + text + " " + details);
            this.Title = "Error";
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.MaxWidth = 600.0;
            this.ResizeMode = ResizeMode.NoResize;
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel panel = new StackPanel { Margin = new Thickness(12.0) };
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            TextBox detailsBox = new TextBox
            {
                Text = details,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 200.0,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(new Expander
            {
                Header = "Details",
                Content = detailsBox,
                IsExpanded = showDetails,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                Visibility = string.IsNullOrEmpty(details) ? Visibility.Collapsed : Visibility.Visible
            });
            Button ok = new Button
            {
                Content = "OK",
                IsDefault = true,
                MinWidth = 80.0,
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            ok.Click += (s, e) => this.Close();
            panel.Children.Add(ok);
            this.Content = panel;
        }
    }
}
