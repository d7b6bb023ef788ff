using System.Windows;
using System.Windows.Input;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Asks whether to restart now. Restart runs RebootPromptRebootCommand, declining runs
    /// RebootPromptCancelCommand; either ends the run. Closed otherwise, it leaves the finish page
    /// as it was.
    /// </summary>
    public partial class RebootPromptWindow : Window
    {
        public RebootPromptWindow()
        {
            InitializeComponent();

            this.DataContext = AgentBA.InstallViewModel;
            this.Body.Text = Properties.Resources.RebootPrompt;
        }

        /// <summary>
        /// The window closes before the button's command ends the run.
        /// </summary>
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
