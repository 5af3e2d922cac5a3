/*
 * Handle to a delayed action from ScheduleCallback; Cancel stops the action if it has not yet run.
 */
namespace MPUpdater.ViewModel
{
    public interface IScheduledCallback
    {
        void Cancel();
    }
}
