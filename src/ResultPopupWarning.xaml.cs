/*
 * Code-behind for a warning window that loads its XAML layout on construction and closes itself
 * when its button is clicked.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{
    /// <summary>
    /// Interaction logic for ResultPopupWarning.xaml
    /// </summary>
    public partial class ResultPopupWarningControl : Window
    {
        public ResultPopupWarningControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing ends the window's lifetime, so it has to be re-created to be shown again.
            Close();
        }
    }
}
