/*
 * Window services that view models call: exiting, restarting, scheduling a delayed callback, and
 * showing an information message box.
 */
using System;

namespace MPUpdater.ViewModel
{
    public interface IUIEventsBase
    {
        void ExitApplication();
        IScheduledCallback ScheduleCallback(Action action, TimeSpan delay);
        void ShowConfirmMessageBox(string message, string caption);
        void RestartApplication();
    }
}
