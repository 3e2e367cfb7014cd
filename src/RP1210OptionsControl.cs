/*
 * Handles the vendor settings panel. When the vendor combo changes, it takes the vendor ID from
 * the selected item's text and closes any connection. It then unloads the loaded RP1210 library
 * and reads that vendor's INI file. On failure it reports the INI state and error, and on success
 * it stores the vendor ID. Save and Cancel either push the panel's debug settings for the vendor
 * or reload them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VDAValidationTool.RP1210;
using VDAValidationTool.ViewModels;

namespace VDAValidationTool
{

    #region RP1210OptionsControl
    public partial class RP1210OptionsControl
    {
        public RP1210OptionsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns "" when nothing is selected or the selection is a ComboBoxItem, whose ToString
        /// includes its type name. Otherwise it returns the text before the first space, e.g.
        /// "XYZ12 Some Adapter" gives "XYZ12".
        /// </summary>
        string GetVendorID()
        {
            if (null != SettingsVendorCombo && SettingsVendorCombo.Items.Count > 0 && null != SettingsVendorCombo.SelectedItem)
            {
                string vendor = SettingsVendorCombo.SelectedItem.ToString();

                if (!vendor.Contains("ComboBoxItem"))
                {
                    return (vendor.Split(' '))[0];
                }
            }
            return "";
        }

        private void SettingsVendorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string vendorID = GetVendorID();
            if ("" != vendorID)
            {
                try
                {
                    // The connection is closed before the library is freed, so no open session is
                    // left using a DLL that is being unloaded.
                    RP1210StatusViewModel.GetViewModel().RP1210Disconnect();

                    RP1210Api.FreeLibrary();

                    RP1210VendorIniFile ini = new RP1210VendorIniFile(vendorID);
                    if (ini.IsError)
                    {
                        RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                        RP1210StatusViewModel.GetViewModel().VendorInfo = ini.Error;
                    }
                    else
                    {
                        RP1210StatusViewModel.GetViewModel().RP1210Vendor = vendorID;
                    }
                }
                catch (Exception)
                {
                    RP1210StatusViewModel.GetViewModel().VendorIniFileState(false);
                }

            }
        }

        private void VendorDetailsHyperLink_Click(object sender, RoutedEventArgs e)
        {
            VendorDetailsPopup.IsOpen = true;
        }


        private void SaveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            RP1210StatusViewModel.GetViewModel().SetDebugInfoForVendor();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel drops unsaved edits by reloading the debug info for the vendor currently
            // stored in the status view model.
            RP1210StatusViewModel.GetViewModel().GetDebugInfoForVendor(RP1210StatusViewModel.GetViewModel().RP1210Vendor);
        }
    }
    #endregion
}
