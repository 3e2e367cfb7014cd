using System.Windows;

namespace VallaNex
{
    /// <summary>
    /// Checks for a newer VVT at the UpdateCheckUrl setting as it opens, and offers its download.
    /// </summary>
    public partial class UpdaterWindow : Window
    {
        private readonly UpdaterViewModel viewModel;

        public UpdaterWindow()
        {
            InitializeComponent();
            viewModel = new UpdaterViewModel("VVT", VDAValidationTool.Properties.Settings.Default.UpdateCheckUrl);
            viewModel.CloseAction = Close;
            DataContext = viewModel;
            viewModel.CheckForUpdate();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.DoDownload();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CancelDownload();
        }
    }
}
