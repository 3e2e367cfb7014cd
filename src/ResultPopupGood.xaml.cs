/*
 * A popup window whose only button closes it; InitializeComponent must run first to build the
 * layout declared in its markup.
 */
using System.Windows;

namespace VDAValidationTool
{
    #region PGGControl
    public partial class ResultPopupGoodControl
    {
        public ResultPopupGoodControl()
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
