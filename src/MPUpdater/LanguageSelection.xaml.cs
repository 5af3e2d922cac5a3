/*
 * First window of a normal start: once loaded it hands itself to its view model as the event sink.
 * When a language is chosen, it applies that culture process-wide, saves it to user settings and
 * replaces itself with the update wizard.
 */
using log4net;
using MPUpdater.Infrastructure;
using MPUpdater.ViewModel;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MPUpdater
{
    /// <summary>
    /// Interaction logic for LanguageSelection.xaml
    /// </summary>
    public partial class LanguageSelection : ToplevelWindow, ILanguageSelectionEvents, IUIEventsBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private LanguageSelectionVM viewModel;

        public LanguageSelection()
        {
            log.Debug("Language selection form starting");
            CustomLogger.LogEvent(LogEvents.Info, "Language selection form starting");

            viewModel = App.ResolveService<LanguageSelectionVM>();
            // Set before InitializeComponent so the XAML bindings find the view model as they are
            // created.
            this.DataContext = viewModel;
            InitializeComponent();

            this.Loaded += (s, e) => viewModel.Run(this);
        }

        void ILanguageSelectionEvents.SelectedLanguage(string locale)
        {
            log.DebugFormat("Language selected: {0}", locale);
            CustomLogger.LogEvent(LogEvents.Info, "Language selected: {0}", locale);

            //start update wizard informing locale
            System.Threading.Thread.CurrentThread.CurrentCulture =
                new System.Globalization.CultureInfo(locale);

            System.Threading.Thread.CurrentThread.CurrentUICulture =
                new System.Globalization.CultureInfo(locale);

            // OverrideMetadata for FrameworkElement may be called only once per process, so this
            // handler must not run twice; it makes the chosen culture every element's default
            // Language, which WPF uses when formatting bound values.
            System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
              typeof(System.Windows.FrameworkElement),
              new System.Windows.FrameworkPropertyMetadata(
                  System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            Properties.Settings.Default.ActualAppLang = locale;
            Properties.Settings.Default.Save();

            // Created after the cultures change, so the wizard's resource strings load in the
            // chosen language.
            UpdateWizardWindow mainWindow = new UpdateWizardWindow();
            // Switched before this window closes, so this form is no longer the main window when
            // it goes.
            System.Windows.Application.Current.MainWindow = mainWindow;
            mainWindow.Show();

            Close();
            // From here on the process ends when the last open window, the wizard, is closed.
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
    }
}
