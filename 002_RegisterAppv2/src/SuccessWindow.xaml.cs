/*
 * Small confirmation window: MainApp fills its text box through setMessage after a successful
 * registration, the user can drag it with the mouse, and its close button closes only this window
 * and leaves the application running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RegisterApp_v2
{
    /// <summary>
    /// Interaction logic for SuccessWindow.xaml
    /// </summary>
    public partial class SuccessWindow : Window
    {
        public SuccessWindow()
        {
            InitializeComponent();
        }

        internal void setMessage(String pMessage)
        {
            messageTextBox.Text = pMessage;
        }

        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            DragMove();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
