/*
 * Preference data holder whose one field is the main window size.
 */
using System.IO.Ports;
using VDAValidationTool.RP1210;

namespace VDAValidationTool
{
    public class Preferences
    {
        public System.Windows.Size mainWindowSize;
        public Preferences()
        {
        }
    }
}
