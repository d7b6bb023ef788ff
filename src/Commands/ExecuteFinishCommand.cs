namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Ends the run as it stands.
    /// </summary>
    public class ExecuteFinishCommand : EndRunCommand
    {
        public ExecuteFinishCommand() : base(null)
        {
        }
    }
}
