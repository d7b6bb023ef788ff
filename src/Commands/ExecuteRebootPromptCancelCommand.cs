namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Ends the run without a restart.
    /// </summary>
    public class ExecuteRebootPromptCancelCommand : EndRunCommand
    {
        public ExecuteRebootPromptCancelCommand() : base(false)
        {
        }
    }
}
