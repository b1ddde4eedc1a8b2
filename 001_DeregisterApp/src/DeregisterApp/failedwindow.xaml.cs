/*
 * Shows a failure message in a draggable window; its close button closes only this window, not the
 * application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DeregisterApp {
	public partial class FailedWindow : Window {
		public FailedWindow() {
			InitializeComponent();
		}

		internal void setMessage(string pMessage) {
			this.messageTextBox.Text = pMessage;
		}

		public void DragWindow(object sender, MouseButtonEventArgs args) {
			DragMove();
		}

		private void closeButton_Click(object sender, RoutedEventArgs e) {
			Close();
		}
	}
}
