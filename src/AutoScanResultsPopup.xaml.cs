using System.Windows;

namespace VDAValidationTool
{
    /// <summary>
    /// Lists the rows of RP1210AutoScanResultsViewModel: protocol, channel, speed and status.
    /// </summary>
    public partial class AutoScanResultsPopup : Window
    {
        public AutoScanResultsPopup()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
