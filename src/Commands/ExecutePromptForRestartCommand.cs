namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Ends the run with the restart that the finish page offers.
    /// </summary>
    public class ExecutePromptForRestartCommand : EndRunCommand
    {
        public ExecutePromptForRestartCommand() : base(true)
        {
        }
    }
}
