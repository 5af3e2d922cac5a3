/*
 * Boots the WPF updater: the constructor sets up logging, a handler for unhandled UI-thread
 * exceptions, English as the starting UI culture and the Ninject kernel, and OnStartup picks the
 * path from the command line. An "inf <path>" start runs the driver installer and exits, a
 * "/restart <locale>" start opens the update wizard in that culture, and any other start opens
 * language selection.
 */
using log4net;
using MPUpdater.Core.Installer;
using MPUpdater.Core.Service.API;
using MPUpdater.Infrastructure;
using Ninject;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace MPUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private IKernel iocKernel;

        public App()
        {
            CustomLogger.CreateLogger();

            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            log.Info("Application starting");
            CustomLogger.LogEvent(LogEvents.Info, "Application starting");

            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en");
            // The kernel is ready before any window exists, as both windows resolve their view
            // models from it in their constructors.
            RegisterIoC();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // "inf <path>" is the elevated start that HardwareTasksImpl makes to install an INF
            // driver; it opens no window and exits with the installer's result.
            if ((e.Args.Length >= 2) && (e.Args[0] == "inf"))
            {
                Shutdown(InstallDriverHelper.InstallInfDriver(e.Args[1]));
                return;
            }

            if (MPUpdater.Properties.Resources.ResourceManager == null)
            {
                MessageBox.Show("Resource manager internal error", "Error", MessageBoxButton.OK);
                Application.Current.Shutdown(0);
            }

            // check for restart
            if ((e.Args.Length >= 2) && (e.Args[0] == "/restart"))
            {
                // Example: the arguments "/restart de" pass ["de"] on, so the wizard opens in
                // German without the language selection step; the length check above guarantees
                // that element exists.
                ReconfigAfterRestart(e.Args.Skip(1).ToArray());
            }
            else
            {
                // configure language selection form
                StartupUri = new Uri("LanguageSelection.xaml", UriKind.Relative);
            }
        }

        /// <summary>
        /// Prepare application to run after restart
        /// </summary>
        /// <param name="args">restart - parameters following "/restart" command line switch. Contains [locale]</param>
        private void ReconfigAfterRestart(string[] args)
        {
            // Recorded in the application-wide Properties dictionary, marking this run as a
            // restart.
            Properties["mode"] = ProcessLaunchMode.Restart1;
            // Replaces the English UI culture set in the constructor; a locale name that
            // CultureInfo does not recognise makes it throw here.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(args[0]);
            StartupUri = new Uri("UpdateWizardWindow.xaml", UriKind.Relative);
        }

        /// <summary>
        /// System wide service resolution
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T ResolveService<T>() where T : class
        {
            // The cast only works while this App class is the running application; the kernel then
            // builds T from the bindings of both kernel modules.
            App app = (App)Application.Current;
            return app.iocKernel.Get<T>();
        }

        private void RegisterIoC()
        {
            iocKernel = new StandardKernel(new KernelModule(), new Core.KernelModule());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            log.DebugFormat("Application exitting: {0}", e.ApplicationExitCode);

            base.OnExit(e);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // e.Handled is left unset, so after logging the exception still follows WPF's default
            // unhandled path.
            log.Error("Unhandled exception at application level", e.Exception);
            CustomLogger.LogEvent(LogEvents.Error, "Unhandled exception at application level", e.Exception);
        }
    }
}
