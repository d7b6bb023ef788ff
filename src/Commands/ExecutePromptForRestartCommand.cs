using EvteTo.Agent.Views;

namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// The finish page's restart link: asks whether to restart now, and the answer ends the run
    /// with or without the restart (see RebootPromptWindow).
    /// </summary>
    public class ExecutePromptForRestartCommand : AgentCommand
    {
        public override void Execute(object parameter)
        {
            new RebootPromptWindow().ShowDialog();
        }
    }
}
