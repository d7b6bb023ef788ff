using System;
using System.Windows;
using System.Windows.Input;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Asks to retry, cancel or ignore; the choice is in result, Cancel when the window is closed
    /// otherwise.
    /// </summary>
    public partial class RetryWindow : Window
    {
        public System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;

        public RetryWindow(String message) : this(message, false)
        {
        }

        /// <summary>
        /// hideIgnore leaves only Retry and Cancel, where going on regardless is no choice.
        /// </summary>
        public RetryWindow(String message, bool hideIgnore)
        {
            InitializeComponent();

            this.Body.Text = message;
            if (hideIgnore)
            {
                this.btn_Ignore.Visibility = Visibility.Collapsed;
            }
        }

        private void Choose(System.Windows.Forms.DialogResult choice)
        {
            result = choice;
            this.Close();
        }

        private void Retry(object sender, RoutedEventArgs e)
        {
            Choose(System.Windows.Forms.DialogResult.Retry);
        }

        private void Ignore(object sender, RoutedEventArgs e)
        {
            Choose(System.Windows.Forms.DialogResult.Ignore);
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Choose(System.Windows.Forms.DialogResult.Cancel);
        }

        private void DragRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewUtilities.SafeDragMove(this);
        }
    }
}
