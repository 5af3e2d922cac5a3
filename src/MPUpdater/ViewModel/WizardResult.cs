/*
 * Outcomes passed to NavigateResults, ranging from cancelled or failed to updated or a pending
 * restart.
 */
namespace MPUpdater.ViewModel
{
    public enum WizardResult
    {
        Cancelled,
        Updated,
        DeviceUpToDate,
        Failed,
        Unsupported,
        AskForRestart,
        WaitForRestart
    }
}
