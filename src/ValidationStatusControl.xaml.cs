/*
 * Code-behind for a status panel with four hyperlink handlers, each opening its own popup declared
 * in the XAML, and a summary button that passes the work to the RP1210 status view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VDAValidationTool.ViewModels;
using Microsoft.Win32;


namespace VDAValidationTool
{
    /// <summary>
    /// Interaction logic for ValidationStatusControl.xaml
    /// </summary>
    public partial class ValidationStatusControl : UserControl
    {
        public ValidationStatusControl()
        {
            InitializeComponent();
        }
        private void PCToVDADetailsHyperLink_Click(System.Object sender, RoutedEventArgs e)
        {
            // Setting IsOpen to true only opens the popup; no handler here sets it back to false.
            this.PCToVDADetailsPopup.IsOpen = true;
        }
        private void VDAToPCDetailsHyperLink_Click(System.Object sender, RoutedEventArgs e)
        {
            this.VDAToPCDetailsPopup.IsOpen = true;
        }

        private void VDAToVehicleDetailsHyperlink_Click(System.Object sender, RoutedEventArgs e)
        {
            this.VDAToVehicleDetailsPopup.IsOpen = true;
        }

        private void VehicleToVDADetailsHyperLink_Click(System.Object sender, RoutedEventArgs e)
        {
            this.VehicleToVDADetailsPopup.IsOpen = true;
        }

        private void ViewSummary_Click(object sender, RoutedEventArgs e)
        {
            // The view model comes from the static GetViewModel call, not from this control's
            // DataContext.
            RP1210StatusViewModel.GetViewModel().DisplayTestResults();
        }
    }
}
