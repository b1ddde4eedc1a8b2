/*
 * Main window code-behind: creates a MainApp bound to this window, forwards the deregister and
 * close buttons to it, and exposes the progress bar setters that the worker's handlers call back
 * into. The deregister button shows the bar before a run starts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DeregisterApp {
	public partial class MainWindow : Window {
		private MainApp app;
		public MainWindow() {
			InitializeComponent();
			this.app = new MainApp();
			this.app.Initialise(this);
		}
		private void Window_Loaded(object sender, RoutedEventArgs e) {}
		public void DragWindow(object sender, MouseButtonEventArgs args) {
			DragMove();
		}

		private void loadButton_Click(object sender, RoutedEventArgs e) {
			this.progressBar.Visibility = System.Windows.Visibility.Visible;
			app.deregister();
		}

		private void closeButton_Click(object sender, RoutedEventArgs e) {
			app.CloseApp();
		}

		internal void hideProgressBar() {
			this.progressBar.Visibility = System.Windows.Visibility.Hidden;
		}
		internal void setProgress(int pProgress) {
			this.progressBar.Value = pProgress;
		}
	}
}
