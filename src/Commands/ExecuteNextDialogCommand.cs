namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// The next page of the wizard.
    /// </summary>
    public class ExecuteNextDialogCommand : WizardStepCommand
    {
        public ExecuteNextDialogCommand() : base(1)
        {
        }
    }
}
