/*
 * Hosts the update step of the wizard. It resolves UpdatePageVM from the application's service
 * container, binds it as the data context, and passes the page itself to the view model as both
 * the UI events sink and the dialog provider. IUIEventsBase calls are forwarded to the owning
 * window. The view model runs on Loaded and shuts down on Unloaded. The progress bar is shown only
 * while ProgressMax is positive, and a multi-select file dialog returns the picked files keyed by
 * name.
 */
using MPUpdater.Properties;
using MPUpdater.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MPUpdater.WizardPages
{
    /// <summary>
    /// Interaction logic for UpdatePage.xaml
    /// </summary>
    public partial class UpdatePage : UserControl, IUIEventsBase, IDialogEvent
    {
        private UpdateWizardWindow updateWizardWindow;
        private UpdatePageVM viewModel;

        /// <summary>
        /// c-tor
        /// </summary>
        /// <param name="ownerWindow"></param>
        /// <param name="ownerViewModel"></param>
        public UpdatePage(UpdateWizardWindow ownerWindow, UpdateWizardVM ownerViewModel)
        {
            updateWizardWindow = ownerWindow;
            viewModel = App.ResolveService<UpdatePageVM>();
            DataContext = viewModel;
            // Subscribes before InitializeComponent. The handler uses the progress element, which
            // exists only after it.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            InitializeComponent();

            Loaded += delegate
            {
                // Runs each time the page is loaded. The page is passed as both of the first two
                // arguments.
                viewModel.Run(this, this, ownerViewModel);
            };

            Unloaded += delegate
            {
                viewModel.Shutdown();
            };
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "ProgressMax")
            {
                // Example: ProgressMax 0 collapses the bar, while 5 shows it. Only this property
                // name is handled.
                progress.Visibility = viewModel.ProgressMax > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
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


        /// <summary>
        /// Browse file(s) for update - must be done on background thread
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, string> OpenFilesSelectionDialog()
        {
            var ret = new Dictionary<string, string>();
            // The current apartment state is saved so it can be restored after the dialog.
            System.Threading.ApartmentState state = System.Threading.Thread.CurrentThread.GetApartmentState();
            bool apartmentStateSet = System.Threading.Thread.CurrentThread.TrySetApartmentState(System.Threading.ApartmentState.STA);
            // If the thread cannot be switched to STA, no dialog is shown and an empty dictionary
            // is returned.
            if (apartmentStateSet)
            {
                using (var fileDialog = new System.Windows.Forms.OpenFileDialog()
                {
                    Title = "Select update resource files",
                    Multiselect = true,
                })
                {
                    System.Windows.Forms.DialogResult userClickedOK = fileDialog.ShowDialog();
                    if (userClickedOK == System.Windows.Forms.DialogResult.OK)
                    {
                        for (int i = 0; i < fileDialog.FileNames.Length; i++)
                        {
                            ret.Add(fileDialog.SafeFileNames[i], fileDialog.FileNames[i]);
                        }
                    }
                }
                System.Threading.Thread.CurrentThread.SetApartmentState(state);
            }

            return ret;
        }
    }
}
