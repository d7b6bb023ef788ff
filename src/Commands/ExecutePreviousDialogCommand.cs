namespace EvteTo.Agent.Commands
{
    /// <summary>
    /// The previous page of the wizard.
    /// </summary>
    public class ExecutePreviousDialogCommand : WizardStepCommand
    {
        public ExecutePreviousDialogCommand() : base(-1)
        {
        }
    }
}
