using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MPUpdater.ViewModel;

namespace MPUpdater
{
    /// <summary>
    /// Base of the program's windows: the IUIEventsBase services that their view models call.
    /// Calls that may come from a worker thread run through the window's dispatcher.
    /// </summary>
    public class ToplevelWindow : Window, IUIEventsBase
    {
        /// <summary>
        /// Runs its action once on the dispatcher after the delay, unless cancelled first.
        /// </summary>
        private class ScheduledCallback : IScheduledCallback
        {
            private DispatcherTimer timer;

            public ScheduledCallback(Dispatcher dispatcher, Action action, TimeSpan delay)
            {
                timer = new DispatcherTimer(delay, DispatcherPriority.Normal, (s, e) =>
                {
                    timer.Stop();
                    action();
                }, dispatcher);
            }

            public void Cancel()
            {
                timer.Stop();
            }
        }

        void IUIEventsBase.ExitApplication()
        {
            Application.Current.Shutdown();
        }

        IScheduledCallback IUIEventsBase.ScheduleCallback(Action action, TimeSpan delay)
        {
            return new ScheduledCallback(this.Dispatcher, action, delay);
        }

        void IUIEventsBase.ShowConfirmMessageBox(string message, string caption)
        {
            this.Dispatcher.Invoke(new Action(() => MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Information)));
        }

        void IUIEventsBase.RestartApplication()
        {
            this.Dispatcher.Invoke(new Action(this.RestartApplication));
        }

        /// <summary>
        /// Starts the program again as "/restart &lt;UI culture&gt;", which App.OnStartup reads, and
        /// shuts this instance down.
        /// </summary>
        protected virtual void RestartApplication()
        {
            Process.Start(Assembly.GetEntryAssembly().Location, "/restart " + Thread.CurrentThread.CurrentUICulture.Name);
            Application.Current.Shutdown();
        }
    }
}
