namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// Ends the run from the finish and failure pages. With a restart choice, that choice is what
    /// IsRebootPlanned, the Shutdown handler and the exit code then act on.
    /// </summary>
    public abstract class EndRunCommand : AgentCommand
    {
        private readonly bool? restart;

        protected EndRunCommand(bool? restart)
        {
            this.restart = restart;
        }

        public override void Execute(object parameter)
        {
            if (restart.HasValue)
            {
                AgentBA.InstallViewModel.RestartRequired = restart.Value;
            }
            EndRun();
        }
    }
}
