/*
 * Starts the WPF application from a custom Main that shows a splash screen before the application
 * loop begins. An executable path containing "DL_" picks a different splash image in Main and sets
 * the static Skin in the constructor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;

namespace VDAValidationTool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only by the constructor, and only when the executable path contains "DL_"; otherwise
        /// it is left unset.
        /// </summary>
        public static Skin Skin { get; set; }
        public App()
        {
            // Both checks test the same condition; an executable path containing "DL_" picks the
            // RallaTro skin.
            if (Process.GetCurrentProcess().MainModule.FileName.Contains("DL_"))
            {
                if (Process.GetCurrentProcess().MainModule.FileName.Contains("DL_"))
                {
                    Skin = Skin.RallaTro;
                }
            }
        }

        [STAThread]
        public static void Main()
        {
            string splashImage = "images/VVT_splash-screen.gif";
            if (Process.GetCurrentProcess().MainModule.FileName.Contains("DL_"))
            {
                splashImage = "images/VVT_splash_RallaTro.jpg";
            }
            SplashScreen splashScreen = new SplashScreen(splashImage);
            // Passing true lets the splash close itself once the application has loaded.
            splashScreen.Show(true);
            App app = new App();
            // Loads the App.xaml definitions before Run starts the message loop.
            app.InitializeComponent();
            app.Run();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }
    }
}
