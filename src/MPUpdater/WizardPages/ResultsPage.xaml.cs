/*
 * Shows the final wizard screen for a WizardResult chosen before the page was created. The
 * constructor maps that result to a message, an image on the shared wizard view model, the Done
 * button caption and whether Retry is shown. Done moves AskForRestart into WaitForRestart in
 * place. For every other result, Done cancels and disposes any token source handed in through
 * InitCancellationTokenSource, resets three persisted settings and exits the application. Retry
 * restarts the application.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MPUpdater.ViewModel;
using System.Threading;

namespace MPUpdater.WizardPages
{
    /// <summary>
    /// Interaction logic for ResultsPage.xaml
    /// </summary>
    public partial class ResultsPage : UserControl
    {

        /// <summary>
        /// Current result. Done changes it from AskForRestart to WaitForRestart.
        /// </summary>
        private WizardResult result;
        private IUpateWizardEvents updateWizardWindow;
        private UpdateWizardVM viewModel;
        private CancellationTokenSource cts = null;


        /// <summary>
        /// c-tor
        /// </summary>
        /// <param name="updateWizardWindow"></param>
        /// <param name="viewModel"></param>
        /// <param name="result"></param>
        public ResultsPage(IUpateWizardEvents updateWizardWindow, UpdateWizardVM viewModel, WizardResult result)
        {
            this.updateWizardWindow = updateWizardWindow;
            this.viewModel = viewModel;
            this.result = result;

            // Must run before the switch, because txtMessage, cmdDone and cmdRetry are created by
            // it.
            InitializeComponent();

            // set result from viewModel - decision based on device and update conditions
            cmdDone.Content = Properties.Resources.Btn_Done;

            // Retry is made visible only for Cancelled and Failed. Other results leave it as the
            // markup defines it. Done keeps its default caption unless one of the restart cases
            // replaces it.
            switch (result)
            {
                case WizardResult.Cancelled:
                    txtMessage.Text = Properties.Resources.Result_Cancelled;
                    viewModel.DisplayedImage = DisplayedImageEnum.UpdateFailed;
                    cmdRetry.Visibility = Visibility.Visible;
                    break;

                case WizardResult.Updated:
                    txtMessage.Text = Properties.Resources.Result_Succeeded;
                    viewModel.DisplayedImage = DisplayedImageEnum.UpdateSucceeded;
                    break;

                case WizardResult.DeviceUpToDate:
                    txtMessage.Text = Properties.Resources.Update_NoUpdateNeeded;
                    viewModel.DisplayedImage = DisplayedImageEnum.UpdateSucceeded;
                    break;

                case WizardResult.Failed:
                    txtMessage.Text = Properties.Resources.Result_Failed;
                    viewModel.DisplayedImage = DisplayedImageEnum.UpdateFailed;
                    cmdRetry.Visibility = Visibility.Visible;
                    break;

                case WizardResult.Unsupported:
                    txtMessage.Text = Properties.Resources.Result_Unsupported;
                    viewModel.DisplayedImage = DisplayedImageEnum.UpdateUnsupported;
                    break;

                case WizardResult.AskForRestart:
                    txtMessage.Text = Properties.Resources.Result_TerminalRestartAsk;
                    viewModel.DisplayedImage = DisplayedImageEnum.ReadingData;
                    cmdDone.Content = Properties.Resources.Btn_Continue;
                    break;

                case WizardResult.WaitForRestart:
                    txtMessage.Text = Properties.Resources.Result_TerminalRestartWait;
                    viewModel.DisplayedImage = DisplayedImageEnum.ReadingData;
                    cmdDone.Content = Properties.Resources.Btn_Cancel;
                    break;
            }
        }

        /// <summary>
        /// Optional. When this is never called, cts stays null and Done skips cancellation.
        /// </summary>
        public void InitCancellationTokenSource(CancellationTokenSource cts)
        {            
            this.cts = cts;
        }


        /// <summary>
        /// Done button clicked - Cancel the Loop and close the app
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdDone_Click(object sender, RoutedEventArgs e)
        {
            // Example: starting from AskForRestart, the first click shows the wait text, captions
            // the button Cancel and sets result to WaitForRestart without exiting. A second click
            // then takes the else branch and exits.
            if (result == WizardResult.AskForRestart)
            {
                txtMessage.Text = Properties.Resources.Result_TerminalRestartWait;
                cmdDone.Content = Properties.Resources.Btn_Cancel;
                result = WizardResult.WaitForRestart;
            }
            else
            {
                // The token source is cancelled before exit, then disposed. The thread pauses 500
                // ms before the settings are reset.
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                    Thread.Sleep(500);
                }

                ResetApplicationSettings();
                updateWizardWindow.ExitApplication();
            }
        }


        private void ResetApplicationSettings()
        {
            // Restores the update count to 3 and clears both OS-update flags. Save persists them,
            // so the next launch starts from these values.
            Properties.Settings.Default.OsUpdateAllowedRequestCount = 3;
            Properties.Settings.Default.OsUpdateAgreement = false;
            Properties.Settings.Default.OsUpdatingInNextRun = false;
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// User wants to retry device update - restart the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cmdRetry_Click(object sender, RoutedEventArgs e)
        {
            updateWizardWindow.RestartApplication();
        }
    }
}
