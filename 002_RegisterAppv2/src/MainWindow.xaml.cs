/*
 * Hosts the main registration window. The constructor builds a MainApp, hands it this window and
 * copies the command-line arguments into it. The buttons start a registration or close the
 * application, and MainApp calls back into setProgress, hideProgressBar and displayRegDetails to
 * show progress and the result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RegisterApp_v2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainApp app;

        public MainWindow()
        {
            InitializeComponent();
            
            string[] args = App.mArgs;
            app = new MainApp();
            app.Initialise(this);

            // When arguments exist there must be at least four of them. More than four needs at
            // least six, and more than six needs at least eight, because each branch reads its
            // indices directly.
            if (args != null)
            {
                app.PlatformId = args[0];
                app.PlatformVersion = args[1];
                app.SoftwareId = args[2];
                app.SoftwareVersion = args[3];
                // NA marks a missing bundle id or alternate id, and the registration check rejects
                // a bundle license while BundleId is still NA.
                app.BundleId = "NA";
                app.AltPlatformId = "NA";
                app.AltSoftwareId = "NA";

                if (args.Length > 4)
                {
                    app.BundleId = args[4];
                    app.BundleVersion = args[5];

                }

                if(args.Length > 6)
                {
                    // (probably) OSX only args
                    app.AltPlatformId = args[6];
                    app.AltSoftwareId = args[7];
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            DragMove();
        }

        private void loadButton_Click(object sender, RoutedEventArgs e)
        {
            // register returns at once because the work runs on a background worker, and the
            // completion handler hides the bar again.
            progressBar.Visibility = Visibility.Visible;
            app.register();
        }

        /// <summary>
        /// Shows the name and company parsed from the registration file, and is called only after a
        /// successful run.
        /// </summary>
        internal void displayRegDetails()
        {
            nameTextBox.Text = app.RegName;
               companyTextBox.Text = app.RegCompany;
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            app.CloseApp();
        }

        internal void hideProgressBar()
        {
            progressBar.Visibility = Visibility.Hidden;
        }

        internal void setProgress(int pProgress)
        {
            progressBar.Value = pProgress;
        }
    }
}
