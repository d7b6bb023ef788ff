/*
 * Code-behind for a modal error dialog: the constructor fills in the body text, a handler closes
 * it, and a mouse-down on the drag area moves the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvteTo.Agent;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        public ErrorWindow(String body)
        {
            
            InitializeComponent();

            // The window is its own DataContext, so XAML bindings resolve against its own
            // properties.
            this.DataContext = this;

            this.Body.Text = body;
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
