using System.ComponentModel;
using System.Windows;
using VallaNex;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    /// <summary>
    /// The main window: the system information, the RP1210 check, the J2534 check and the
    /// RP1210 vendor debug settings.
    /// </summary>
    public partial class CCleaner : Window
    {
        public CCleaner()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RP1210UIViewModel.GetViewModel().InitUI();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            RP1210UIViewModel.GetViewModel().SaveSettings();
            Properties.Settings.Default.Save();
        }

        private void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            UpdaterWindow updater = new UpdaterWindow();
            updater.Owner = this;
            updater.ShowDialog();
        }
    }
}
