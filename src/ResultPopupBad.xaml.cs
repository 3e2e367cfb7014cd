/*
 * Dialog shown for a failed result; its single button closes the window.
 */
using System.Windows;

namespace VDAValidationTool
{
    #region PBGControl
    public partial class ResultPopupBadControl
    {
        public ResultPopupBadControl()
        {
            InitializeComponent();
        }

        #region Private Functionality

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
    #endregion
}
