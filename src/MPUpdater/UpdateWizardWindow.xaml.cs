/*
 * Hosts the update wizard: its view model, started on Loaded, calls the Navigate methods to swap
 * the single page shown in pnlWizardStep. The finished flag decides whether closing the window
 * first asks for confirmation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MPUpdater.ViewModel;
using MPUpdater.WizardPages;
using System.Threading;

namespace MPUpdater
{
    /// <summary>
    /// Interaction logic for UpdateWizardWindow.xaml
    /// </summary>
    public partial class UpdateWizardWindow : ToplevelWindow, IUpateWizardEvents, IUIEventsBase
    {
        private UpdateWizardVM viewModel;

        /// <summary>
        /// Set false by the connect page and true by either results page or a restart;
        /// NavigateUpdate leaves it as it is.
        /// </summary>
        private bool finished = false;

        public UpdateWizardWindow()
        {
            viewModel = App.ResolveService<UpdateWizardVM>();
            this.DataContext = viewModel;

            InitializeComponent();
            this.Loaded += (s, e) => viewModel.Run(this);
        }

        void IUIEventsBase.ExitApplication()
        {
            // Shutdown without an argument ends the application with exit code 0.
            Application.Current.Shutdown();
        }

        void IUpateWizardEvents.NavigateConnect()
        {
            ConnectPage page = new ConnectPage(this, viewModel);
            // Clearing first keeps exactly one page in the panel.
            pnlWizardStep.Children.Clear();
            pnlWizardStep.Children.Add(page);
            finished = false;
        }

        void IUpateWizardEvents.NavigateResults(WizardResult result)
        {
            ResultsPage page = new ResultsPage(this, viewModel, result);
            pnlWizardStep.Children.Clear();
            pnlWizardStep.Children.Add(page);
            finished = true;
        }

        void IUpateWizardEvents.NavigateResults(WizardResult result, CancellationTokenSource cts)
        {
            ResultsPage page = new ResultsPage(this, viewModel, result);
            page.InitCancellationTokenSource(cts);
            pnlWizardStep.Children.Clear();
            pnlWizardStep.Children.Add(page);
            finished = true;
        }

        void IUpateWizardEvents.NavigateUpdate()
        {
            UpdatePage page = new UpdatePage(this, viewModel);
            pnlWizardStep.Children.Clear();
            pnlWizardStep.Children.Add(page);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void ToplevelWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!finished)
            {
                // No is the default button, so pressing Enter keeps the window open; answering No
                // cancels the close.
                bool cancel = MessageBox.Show(this, Properties.Resources.Msg_ConfirmExit, Properties.Resources.MainWindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No;

                if (cancel)
                    e.Cancel = true;
                else
                {
                    // request core services to finish - if that is the case
                    viewModel.ResetAppSettings();
                }
            }
        }

        protected override void RestartApplication()
        {
            // Set before the base restart, so any close it causes is not held up by the exit
            // prompt.
            finished = true;
            base.RestartApplication();
        }
    }
}
