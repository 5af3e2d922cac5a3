/*
 * Connect page of the update wizard. It resolves its ConnectPageVM from the application's
 * services, binds it as the DataContext, and starts it once the page has loaded, passing itself as
 * the view model's IConnectPageEvents. Each IUIEventsBase call is forwarded to the owning
 * UpdateWizardWindow, which does the actual exiting, restarting, scheduling and message box
 * display.
 */
using MPUpdater.ViewModel;
using System;
using System.Windows.Controls;

namespace MPUpdater.WizardPages
{
    /// <summary>
    /// Interaction logic for ConnectPage.xaml
    /// </summary>
    public partial class ConnectPage : UserControl, IConnectPageEvents
    {
        /// <summary>
        /// Target of every forwarded IUIEventsBase call; the explicit interface casts throw at run
        /// time if the window does not implement IUIEventsBase.
        /// </summary>
        private UpdateWizardWindow updateWizardWindow;
        private ConnectPageVM viewModel;

        /// <summary>
        /// c-tor
        /// </summary>
        /// <param name="ownerWindow"></param>
        /// <param name="ownerViewModel"></param>
        public ConnectPage(UpdateWizardWindow ownerWindow, UpdateWizardVM ownerViewModel)
        {
            updateWizardWindow = ownerWindow;
            // The view model comes from App.ResolveService, not from ownerViewModel; the owner is
            // only handed to Run.
            viewModel = App.ResolveService<ConnectPageVM>();
            DataContext = viewModel;

            InitializeComponent();

            // Run waits for Loaded, so the device polling starts once the page is shown.
            Loaded += delegate
            {
                viewModel.Run(this, ownerViewModel);
            };
        }

        void IUIEventsBase.ExitApplication()
        {
            ((IUIEventsBase)updateWizardWindow).ExitApplication();
        }

        IScheduledCallback IUIEventsBase.ScheduleCallback(Action action, TimeSpan delay)
        {
            return ((IUIEventsBase)updateWizardWindow).ScheduleCallback(action, delay);
        }

        void IUIEventsBase.ShowConfirmMessageBox(string message, string caption)
        {
            ((IUIEventsBase)updateWizardWindow).ShowConfirmMessageBox(message, caption);
        }

        void IUIEventsBase.RestartApplication()
        {
            ((IUIEventsBase)updateWizardWindow).RestartApplication();
        }
    }
}
