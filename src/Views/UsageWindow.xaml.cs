/*
 * Fills the window's header and body from resource strings, closes it from its button, and lets
 * the user drag it by its drag area through ViewUtilities.SafeDragMove.
 */
using System.Windows;
using System.Windows.Input;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Shows the command-line usage for /help.
    /// </summary>
    public partial class UsageWindow : Window
    {
        public UsageWindow()
        {
            InitializeComponent();

            this.Header.Text = Properties.Resources.Usage_Header;
            this.Body.Text = Properties.Resources.Usage_Body;
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DragRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewUtilities.SafeDragMove(this);
        }
    }
}
