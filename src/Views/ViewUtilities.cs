using System.Windows;
using System.Windows.Input;

namespace EvteTo.Agent.Views
{
    public static class ViewUtilities
    {
        /// <summary>
        /// Drags the window while the left mouse button is down. Window.DragMove throws when the
        /// button is already up, so nothing happens then.
        /// </summary>
        public static void SafeDragMove(Window window)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                window.DragMove();
            }
        }

        public static void ShowWarningMessage(string message)
        {
            MessageBox.Show(message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
