using System;
using System.Windows.Input;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// A wizard command, always available; it works on AgentBA.InstallViewModel and
    /// AgentBA.Model.
    /// </summary>
    public abstract class AgentCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);

        /// <summary>
        /// Ends the run: Run, waiting on the dispatcher, restores Windows Update, copies the logs
        /// and quits with the exit code.
        /// </summary>
        protected static void EndRun()
        {
            AgentBA.BootstrapperDispatcher.InvokeShutdown();
        }
    }
}
