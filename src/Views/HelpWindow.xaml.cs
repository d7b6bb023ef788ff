/*
 * Code-behind for a help dialog that shows the header and body passed to its constructor, closes
 * through its close handler, and can be dragged by its drag area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvteTo.Agent;

namespace EvteTo.Agent.Views
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow(String header, String body)
        {
            InitializeComponent();

            // The window is its own DataContext, so XAML bindings resolve against its own
            // properties.
            this.DataContext = this;

            this.Header.Text = header;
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
