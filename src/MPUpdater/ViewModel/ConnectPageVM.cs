/*
 * Runs the connect page of the update wizard, repeatedly querying the hardware layer for the
 * device mode until the device is online, unsupported, or ready for a driver install. Run stores
 * the events sink and owning wizard view model, then starts the first query. Each query runs on a
 * background task and hands its result to UpdateDeviceConnectionMode on the captured
 * synchronization context. That method updates the status text and image, and schedules the next
 * query one second later when it needs to keep polling. A device seen as Detected for more than
 * three seconds triggers a background driver install, after which the application is restarted or
 * the failure is reported to the owner.
 */
using log4net;
using MPUpdater.Core.Service.API;
using MPUpdater.Infrastructure;
using MPUpdater.Properties;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MPUpdater.ViewModel
{
    class ConnectPageVM : ViewModelBase
    {
        #region Data members

        /// <summary>
        /// Logger shared by all instances, named after the declaring class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string strStatusMessage;
        private IHardwareTasks hardwareTasks;
        private IConfiguration configuration;
        private IConnectPageEvents events;
        /// <summary>
        /// Pending scheduled callback: either the next poll or the post-install restart. It is
        /// cancelled and cleared at the start of each status update, so at most one is outstanding
        /// from this class.
        /// </summary>
        private IScheduledCallback updateCallback;
        private UpdateWizardVM ownerViewModel;
        /// <summary>
        /// Time of the first Detected result in the current unbroken run of Detected results.
        /// DateTime.MinValue means the device is not currently in that state.
        /// </summary>
        private DateTime deviceDetected = DateTime.MinValue;        

        #endregion


        /// <summary>
        /// c-tor
        /// </summary>
        /// <param name="hardwareTasks"></param>
        /// <param name="configuration"></param>
        public ConnectPageVM(IHardwareTasks hardwareTasks, IConfiguration configuration)
        {
            this.hardwareTasks = hardwareTasks;
            this.configuration = configuration;
        }


        #region Properties

        public string StatusMessage
        {
            get
            {
                return strStatusMessage;
            }
            set
            {
                // Every assignment is logged at debug level before it is stored, including repeats
                // of the same text.
                log.DebugFormat("Status message: {0}", value);
                SetValue(value, ref strStatusMessage, () => StatusMessage);
            }
        }


        #endregion


        /// <summary>
        /// Run VM
        /// </summary>
        /// <param name="events"></param>
        /// <param name="ownerViewModel"></param>
        internal void Run(IConnectPageEvents events, UpdateWizardVM ownerViewModel)
        {
            // Both fields must be set before the first query completes, because the status update
            // uses events to schedule polls and ownerViewModel to change the image and report
            // outcomes.
            this.events = events;
            this.ownerViewModel = ownerViewModel;

            StatusMessage = Resources.Connect_ScanningDevice;
            QueryDeviceAndUpdateStatus();
        }

        #region Private methods

        /// <summary>
        /// Get state from hw layer async in other thread
        /// </summary>
        private void QueryDeviceAndUpdateStatus()
        {            
            log.Debug("Querying device, start async task");
            // The device query runs off the calling thread. Any exception from GetDeviceMode is
            // logged and turned into Unsupported, so t.Result in the continuation carries a mode
            // rather than a query error.
            Task.Factory.StartNew<MPDeviceMode>(() =>
            {
                log.Debug("Querying device");
                MPDeviceMode result;
                try
                {
                    result = hardwareTasks.GetDeviceMode();
                    log.InfoFormat("Device result: {0}", result);
                    CustomLogger.LogEvent(LogEvents.Info,"Device result: {0}", result);
                }
                catch (Exception ex)
                {
                    log.Error("Device query failed", ex);
                    CustomLogger.LogEvent(LogEvents.Error,"Device query failed", ex);
                    result = MPDeviceMode.Unsupported;
                }
                return result;
            })
            .ContinueWith((t) =>
            {
                // TaskScheduler.FromCurrentSynchronizationContext captures the context that is
                // current when the query starts. The status update therefore runs there, where it
                // sets bound properties.
                UpdateDeviceConnectionMode(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Update device mode
        /// </summary>
        /// <param name="mpMode"></param>
        private void UpdateDeviceConnectionMode(MPDeviceMode mpMode)
        {
            // A new result replaces any pending poll or restart, so two poll loops cannot run at
            // once.
            if (updateCallback != null)
            {
                updateCallback.Cancel();
                updateCallback = null;
            }

            // The detection timestamp must be updated before the switch, because the Detected case
            // measures elapsed time from it.
            UpdateDetectedFlag(mpMode);

            bool queryForStatus = false;
            // Offline, InstallInProgress and a short Detected state keep polling. Online,
            // Unsupported and a Detected state past the threshold end the loop. A mode not listed
            // here changes nothing and schedules no poll.
            switch (mpMode)
            {
                case MPDeviceMode.Offline:
                    // The first launch asks the user to plug the device in. Later launches only
                    // show that a connection is in progress.
                    if (configuration.GetLaunchMode() == ProcessLaunchMode.Initial)
                    {
                        StatusMessage = Resources.Connect_PlugDevice;
                        ownerViewModel.DisplayedImage = DisplayedImageEnum.ConnectDevice;
                    }
                    else
                    {
                        StatusMessage = Resources.Connect_ConnectingDevice;
                        ownerViewModel.DisplayedImage = DisplayedImageEnum.DetectingDevice;
                    }
                    queryForStatus = true;
                    break;

                case MPDeviceMode.Detected:
                    log.Info("Device detected");
                    CustomLogger.LogEvent(LogEvents.Info,"Device detected");
                    StatusMessage = Resources.Connect_DeviceDetected;
                    ownerViewModel.DisplayedImage = DisplayedImageEnum.DetectingDevice;

                    //the driver is installed once the device has been detected for more than 3 seconds
                    if (DateTime.Now - deviceDetected > TimeSpan.FromSeconds(3))
                    {
                        StatusMessage = Resources.Connect_InstallDriver;
                        ownerViewModel.DisplayedImage = DisplayedImageEnum.InstallingDriver;
                        log.Info("Device detected - installing a driver");
                        CustomLogger.LogEvent(LogEvents.Info,"Device detected - installing a driver");
                        // No poll is scheduled on this path. OnInstallFinished decides what
                        // happens next.
                        InstallDriverIfPossible();
                    }
                    else
                    {
                        queryForStatus = true;
                    }
                    break;

                case MPDeviceMode.InstallInProgress:
                    StatusMessage = Resources.Connect_ConnectingDevice; 
                    ownerViewModel.DisplayedImage = DisplayedImageEnum.DetectingDevice;
                    queryForStatus = true;
                    break;

                case MPDeviceMode.Online:
                    StatusMessage = Resources.Connect_DeviceDetected;
                    ownerViewModel.DisplayedImage = DisplayedImageEnum.ReadingData;
                    // Hands control back to the wizard. Polling stops because queryForStatus stays
                    // false.
                    ownerViewModel.DoDeviceConnected();
                    break;

                case MPDeviceMode.Unsupported:
                    log.Info("Device unsupported");
                    CustomLogger.LogEvent(LogEvents.Info,"Device unsupported");
                    ownerViewModel.DoDeviceNotSupported();
                    break;
            }

            if (queryForStatus)
            {
                // The next query runs one second after this result. The callback handle is kept so
                // the next status update can cancel it.
                updateCallback = events.ScheduleCallback(() =>
                {
                    QueryDeviceAndUpdateStatus();
                }, TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// Do a driver install
        /// </summary>
        private void InstallDriverIfPossible()
        {
            // The install runs on a background task. An exception becomes false, so
            // OnInstallFinished always receives a completion flag on the captured context.
            Task.Factory.StartNew<bool>(() =>
            {
                try
                {
                    hardwareTasks.InstallDriver(); // Driver installation runs in background
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error("Driver installation failed", ex);
                    CustomLogger.LogEvent(LogEvents.Error,"Driver installation failed", ex);
                    return false;
                }
            })
            .ContinueWith((t) =>
            {
                OnInstallFinished(t.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// On driver install finished - restart the application or handle failure
        /// </summary>
        private void OnInstallFinished(bool result)
        {
            log.InfoFormat("Install module finished, result: {0}", result);
            CustomLogger.LogEvent(LogEvents.Info, "Install module finished, result: {0}", result);
            // Clears the detection timer so a later Detected result starts a fresh three-second
            // window.
            deviceDetected = DateTime.MinValue;

            if (!result)
            {
                ownerViewModel.DoInstallationFailed();
            }
            else
            {
                // On success, the restart is delayed three seconds and stored in updateCallback,
                // so a status update arriving first would cancel it.
                updateCallback = events.ScheduleCallback(() => 
                {
                    events.RestartApplication();     
                }, TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// Set / Remove device detected flag to avoid race conditions
        /// </summary>
        /// <param name="mpMode"></param>
        private void UpdateDetectedFlag(MPDeviceMode mpMode)
        {
            // Only the first Detected of a run sets the timestamp. Repeated Detected results keep
            // the original time, so the elapsed time keeps growing.
            if (mpMode == MPDeviceMode.Detected && deviceDetected == DateTime.MinValue)
            {
                deviceDetected = DateTime.Now;
            }
            else if (mpMode != MPDeviceMode.Detected)
            {
                deviceDetected = DateTime.MinValue;
            }
        }


        #endregion
    }
}
