namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Ends the run with a restart.
    /// </summary>
    public class ExecuteRebootPromptRebootCommand : EndRunCommand
    {
        public ExecuteRebootPromptRebootCommand() : base(true)
        {
        }
    }
}
