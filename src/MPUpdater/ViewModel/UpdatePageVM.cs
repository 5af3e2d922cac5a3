/*
 * Runs the update page of a wizard in three stages. It checks that the device is online, then
 * reads its identity and versions over a serial link on a background task, then asks an update
 * resolver what applies. Once the user consents, or consent was recorded in an earlier run, it
 * uploads an embedded update package file by file, posting progress to the UI thread. For OS
 * updates the package is first merged with key files and os_insp.dat is rewritten to match the new
 * numbering; for application updates param.dat is merged with the device's current parameters.
 * Config flags carry the restart-wait and OS-update state across application restarts, and a
 * polling task watches the device mode after an OS upload.
 */
using System;
using System.IO;
using System.Linq;

using MPUpdater.Core.Service.API;

using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Input;
using log4net;
using System.Threading.Tasks;
using MPUpdater.Infrastructure;
using MPUpdater.Properties;
using System.Collections.Generic;

namespace MPUpdater.ViewModel
{
    internal class UpdatePageVM : ViewModelBase
    {
        /// <summary>
        /// Values read by AcquireDeviceInfo on a worker thread and later copied into the resolver's
        /// own DeviceInfo in GetUpdateInformation. OsVersion becomes "0" when it cannot be read,
        /// and OldOsVerificationKey becomes true when its query throws.
        /// </summary>
        private class DeviceInfo
        {
            public Int32 DeviceVID { get; set; }
            public Int32 DevicePID { get; set; }
            public string DeviceSerial { get; set; }
            public string SoftwareVersion { get; set; }
            public string ComPort { get; internal set; }
            public string OsVersion { get; set; }
            public Boolean OldOsVerificationKey { get; set; }
        }

        /// <summary>
        /// One data row of os_insp.dat, holding four pipe-separated fields: mandatory flag, item
        /// number, type code and file name. ToString writes them back in that order with a trailing
        /// pipe.
        /// </summary>
        class OsInspDataRow
        {
            public string IsMandatory { get; }
            public int ItemNumber { get; private set; }
            public string ItemTypeCode { get; }
            public string ItemFileName { get; private set; }

            public OsInspDataRow(string strDataRow)
            {
                // Empty pieces are dropped, so "1|3|AB|AB_03_x|" yields four fields. A row with
                // fewer than four non-empty fields throws IndexOutOfRangeException, and a
                // non-numeric second field throws FormatException.
                string[] temp = strDataRow.Split('|').Where(x => x != "").ToArray();
                IsMandatory = temp[0];
                ItemNumber = Int32.Parse(temp[1]);
                ItemTypeCode = temp[2];
                ItemFileName = temp[3];
            }
            /// <summary>
            /// Builds a new mandatory row from a file name of the form type_number_rest. The number
            /// part must equal itemNumber, so ("AB_05_x", 5) gives type code "AB"; a mismatch
            /// throws.
            /// </summary>
            public OsInspDataRow(int itemNumber, string itemName)
            {
                string[] temp = itemName.Split('_').Where(x => x != "").ToArray();
                if (Int32.Parse(temp[1]) == itemNumber)
                {
                    this.IsMandatory = "1";
                    this.ItemNumber = itemNumber;
                    this.ItemTypeCode = temp[0];
                    this.ItemFileName = itemName;
                }
                else
                {
                    throw new Exception("Unexpected OS update file name: " + itemName);
                }
            }

            /// <summary>
            /// Renumbers an existing row with the same name check as the constructor, keeping its
            /// mandatory flag and type code.
            /// </summary>
            public void UpdateDataRow(int itemNumber, string itemName)
            {
                string[] tempNumber = itemName.Split('_').Where(x => x != "").ToArray();
                if (Int32.Parse(tempNumber[1]) == itemNumber)
                {
                    this.ItemNumber = itemNumber;
                    this.ItemFileName = itemName;
                }
                else
                {
                    throw new Exception("Unexpected OS update file name: " + itemName);
                }
            }

            public override string ToString()
            {
                return String.Format("{0}|{1}|{2}|{3}|", IsMandatory, ItemNumber, ItemTypeCode, ItemFileName);
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Handed to WriteFile, whose callbacks arrive on the upload thread. Each call is posted to
        /// the UI context, so ProgressCurrent and ProgressMax change only there. Progress always
        /// returns true.
        /// </summary>
        private class SyncProgressReport : IProgressReport
        {
            private SynchronizationContext ctx;
            private UpdatePageVM vm;
            public SyncProgressReport(UpdatePageVM vm, SynchronizationContext ctx)
            {
                this.ctx = ctx;
                this.vm = vm;
            }
            public Boolean Progress(int index)
            {
                ctx.Post(delegate { vm.OnFileProgressSetCurrent(index); }, null);
                return true;
            }

            public void SetTotalCount(int totalCount)
            {
                ctx.Post(delegate { vm.OnFileProgressSetTotalCount(totalCount); }, null);
            }
        }

        /// <summary>
        /// Services injected by the constructor. wnspDevice is the serial session that
        /// AcquireDeviceInfo opens and Shutdown closes.
        /// </summary>
        private IHardwareTasks hardwareTasks;
        private IWnspDevice wnspDevice;
        private IUpdateResolverService updateResolver;
        private IConfiguration config;

        private string strStatusMessage;
        private string strSerialNumber;
        private string strDeviceName;

        /// <summary>
        /// Set by OnUpdateInformation. RunUpdate reads it for the auto-start decision and for
        /// OldOsVerificationKey, so an upload must not start before the lookup has finished.
        /// </summary>
        UpdateInfo updateInfo;

        private Boolean bReadyToUpdate;
        private Boolean bUpdateConsent;
        private RelayCommand cmdStartUpdate;

        private Double progressMax;
        private Double progressCurrent;

        /// <summary>
        /// True only until the first open attempt in AcquireDeviceInfo. Only an open failure on
        /// that first attempt shows the reboot prompt and requests an application restart.
        /// </summary>
        private Boolean firstCommunicationAttempt;

        private IUIEventsBase events;
        private IDialogEvent dialogEvents;
        private UpdateWizardVM ownerViewModel;
        /// <summary>
        /// Chosen by OnUpdateInformation. DoUpdate uses it to pick the package and the completion
        /// handler.
        /// </summary>
        private Boolean isOsUpdate;
        private String updateConsentMessage;

        public UpdatePageVM(IHardwareTasks hardwareTasks, IWnspDevice wnspDevice, IUpdateResolverService updateResolver
            , IConfiguration config)
        {
            this.hardwareTasks = hardwareTasks;
            this.wnspDevice = wnspDevice;
            this.updateResolver = updateResolver;
            this.config = config;

            this.firstCommunicationAttempt = true;

            this.isOsUpdate = false;

            // The command starts disabled. It is enabled when the consent box is ticked
            // (OnUpdateConsentChanged) or by the auto-start path in
            // RunUpdate(SynchronizationContext).
            this.cmdStartUpdate = RelayCommand.Create(() => { DoUpdate(); })
                .SetCanExecute(false);
        }

        /// <summary>
        /// Must be called on the UI thread, because it captures SynchronizationContext.Current and
        /// schedules continuations on it. There are three outcomes: offline with a restart expected
        /// starts the restart wait; offline otherwise sends the wizard back to the connect step;
        /// online starts reading device info.
        /// </summary>
        internal void Run(IUIEventsBase updatePage, IDialogEvent dialogEvents, UpdateWizardVM ownerViewModel)
        {
            this.events = updatePage;
            this.dialogEvents = dialogEvents;
            this.ownerViewModel = ownerViewModel;

            // Check if we are expecting the device to restart
            log.Debug("Validate device online");
            CustomLogger.LogEvent(LogEvents.Info, "Validate device online");
            MPDeviceMode deviceMode = this.hardwareTasks.GetDeviceMode();
            if (deviceMode != MPDeviceMode.Online)
            {
                // The flag is set by RunRestartWaitFinished when the previous wait ended by
                // timeout.
                if (config.IsWaitingForRestart())
                {
                    this.RunWaitForRestart(SynchronizationContext.Current, deviceMode);
                }
                else
                {
                    log.WarnFormat("Unexpected device state {0}", deviceMode);
                    CustomLogger.LogEvent(LogEvents.Warn, "Unexpected device state {0}", deviceMode);
                    this.ownerViewModel.DoConnectDevice();
                }
            }
            else
            {
                // The device is online, so any pending restart wait is over. Clearing the flag
                // stops the next run from entering the wait again.
                config.SetWaitForRestartInNextRun(false);
                StatusMessage = config.IsOsUpdating() ? Properties.Resources.Update_OsUpdating : Properties.Resources.Update_ReadingStatus;
                this.ownerViewModel.DisplayedImage = DisplayedImageEnum.ReadingData;

                SynchronizationContext syncUi = SynchronizationContext.Current;
                // AcquireDeviceInfo blocks on serial I/O, so it runs on the thread pool.
                // OnDeviceInfo runs back on the UI thread and learns of any exception through the
                // task's faulted state.
                Task.Factory.StartNew<DeviceInfo>(() =>
                {
                    return AcquireDeviceInfo(syncUi);
                }).ContinueWith(t => OnDeviceInfo(t, syncUi), TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        internal void Shutdown()
        {
            wnspDevice.Close();
        }

        #region Device status detecting
        /// <summary>
        /// Runs on a worker thread and reaches the UI only through syncUI.Send, which blocks until
        /// the delegate has run, so a reboot prompt is dismissed before work continues. The order
        /// is: hardware id and port, open, service mode, serial number, application version, OS
        /// version, key check, then clearing the OS-update flag. An exception thrown here faults
        /// the task and leads to DoInstallationFailed.
        /// </summary>
        private DeviceInfo AcquireDeviceInfo(SynchronizationContext syncUI)
        {
            DeviceInfo di = new DeviceInfo();

            ProductVendorIdPair deviceId = this.hardwareTasks.GetHardwareId();
            di.DeviceVID = deviceId.VendorId;
            di.DevicePID = deviceId.ProductId;
            log.DebugFormat("HW detected as {0:X04}, {1:X04}", di.DeviceVID, di.DevicePID);
            CustomLogger.LogEvent(LogEvents.Info, "HW detected as {0:X04}, {1:X04}", di.DeviceVID, di.DevicePID);

            di.ComPort = this.hardwareTasks.GetAssociatedCOMPortName();
            log.DebugFormat("COM port name: {0}", di.ComPort);
            CustomLogger.LogEvent(LogEvents.Info, "COM port name: {0}", di.ComPort);

            try
            {
                this.wnspDevice.Open(di.ComPort);
            }
            catch (Exception ex)
            {
                log.Warn("Unable to open the port", ex);
                CustomLogger.LogEvent(LogEvents.Warn, "Unable to open the port", ex);

                if (this.firstCommunicationAttempt)
                {
                    syncUI.Send(delegate (Object _) { RequestDeviceReboot(); }, null);
                    this.events.RestartApplication();
                }
            }
            this.firstCommunicationAttempt = false;

            log.Debug("WNSP device opened");
            CustomLogger.LogEvent(LogEvents.Info, "WNSP device opened");
            // Service mode is requested with a 30-second timeout. What happens on failure depends
            // on whether config says an OS update is in progress.
            Boolean bServiceModeSetRes = this.wnspDevice.EnableServiceMode(TimeSpan.FromSeconds(30.0));
            if (!bServiceModeSetRes)
            {
                // While an OS update is in progress, a failure only requests an application
                // restart, with no prompt.
                if (config.IsOsUpdating())
                {
                    this.events.RestartApplication();
                }
                else
                {
                    log.Error("Unable to set service mode, try to reboot the device");
                    CustomLogger.LogEvent(LogEvents.Error, "Unable to set service mode, try to reboot the device");

                    log.Debug("Trying to close the COM port");
                    CustomLogger.LogEvent(LogEvents.Info, "Trying to close the COM port");
                    // The port is closed before the reboot prompt and reopened after it. The
                    // second service-mode attempt allows 120 seconds, and if that fails too an
                    // ApplicationException faults the task.
                    this.wnspDevice.Close();
                    log.Debug("COM port closed");
                    CustomLogger.LogEvent(LogEvents.Info, "COM port closed");

                    syncUI.Send(delegate (Object _) { RequestDeviceReboot(); }, null);
                    this.events.RestartApplication();

                    // Try to open the port and set service mode again
                    this.wnspDevice.Open(di.ComPort);
                    bServiceModeSetRes = this.wnspDevice.EnableServiceMode(TimeSpan.FromSeconds(120.0));
                    if (!bServiceModeSetRes)
                    {
                        log.Error("Unable to set service mode, even after the reboot");
                        CustomLogger.LogEvent(LogEvents.Error, "Unable to set service mode, even after the reboot");
                        throw new ApplicationException();
                    }
                }
            }
            // The status text is set on the UI thread through a blocking Send before the serial
            // number is read.
            syncUI.Send(delegate (Object _) { StatusMessage = Properties.Resources.Update_ReadingStatus; }, null);
            log.Debug("WNSP device switched to service mode");
            CustomLogger.LogEvent(LogEvents.Info, "WNSP device switched to service mode");

            // Up to 10 reads 0.2 s apart, about 2 s in all. If every read comes back empty, the
            // serial stays empty, and OnDeviceInfo copes through its null-conditional trim.
            for (int i = 0; i < 10; ++i)
            {
                di.DeviceSerial = this.wnspDevice.GetDeviceSerialNumber();
                log.DebugFormat("Serial number acquired: {0}", di.DeviceSerial);
                CustomLogger.LogEvent(LogEvents.Info, "Serial number acquired: {0}", di.DeviceSerial);
                if (!string.IsNullOrEmpty(di.DeviceSerial)) break;
                Thread.Sleep(TimeSpan.FromSeconds(0.2));
            }

            try
            {
                XElement xSysInfo = this.wnspDevice.GetDeviceSysInfo();
                if (xSysInfo != null)
                {
                    // The version is the text of Application/Version under the sysinfo element,
                    // trimmed. "UNKNOWN" is used when no sysinfo is returned or the read throws.
                    string sVersion = (string)xSysInfo.XPathEvaluate("string(Application/Version)") ?? "NOT_SPECIFIED";
                    di.SoftwareVersion = sVersion.Trim();
                }
                else
                {
                    di.SoftwareVersion = "UNKNOWN";
                }
            }
            catch (Exception ex)
            {
                log.Warn("Unable to get software version", ex);
                CustomLogger.LogEvent(LogEvents.Warn, "Unable to get software version", ex);
                di.SoftwareVersion = "UNKNOWN";
            }

            // Get and save OS version
            try
            {
                di.OsVersion = this.wnspDevice.GetDeviceOsVersion();
            }
            catch (Exception ex)
            {
                log.Warn("Unable to get device OS version", ex);
                CustomLogger.LogEvent(LogEvents.Warn, "Unable to get device OS version", ex);
            }

            // A null OS version, from a thrown call or a null result, becomes "0", so the resolver
            // always receives a value.
            if (di.OsVersion == null)
            {
                di.OsVersion = "0";
            }

            try
            {
                di.OldOsVerificationKey = this.wnspDevice.IsOldOsKeyValid();
            }
            catch (Exception ex)
            {
                log.Warn("Unable to get device OS old key", ex);
                CustomLogger.LogEvent(LogEvents.Warn, "Unable to get device OS old key", ex);
                // If the check throws, the old key is assumed valid, which makes RunUpdate merge
                // the key files into the upload.
                di.OldOsVerificationKey = true;
            }

            // Reaching this point means the device answered in service mode, so the flag set
            // before the last restart wait is cleared.
            config.SetOsUpdateInNextRun(false);
            return di;
        }

        /// <summary>
        /// Shows the reconnect prompt only when no OS update is in progress. It runs inside
        /// syncUI.Send, so the calling worker waits for the message box to close.
        /// </summary>
        private void RequestDeviceReboot()
        {
            if (!config.IsOsUpdating())
            {
                this.events.ShowConfirmMessageBox(Properties.Resources.Update_Reconnect, Properties.Resources.Update_Reconnect_Caption);
                return;
            }
        }

        /// <summary>
        /// Runs on the UI thread. A faulted or cancelled read ends the page with an installation
        /// failure; otherwise it chains the resolver lookup in the background, OnUpdateInformation
        /// on the UI thread, and then the auto-start check.
        /// </summary>
        private void OnDeviceInfo(Task<DeviceInfo> t, SynchronizationContext syncUi)
        {
            if (t.IsFaulted || t.IsCanceled)
            {
                this.ownerViewModel.DoInstallationFailed();
                return;
            }

            DeviceInfo di = t.Result;

            // Leading zeros are removed for display, so "000123" shows as "123". A null serial
            // stays null.
            this.SerialNumber = di.DeviceSerial?.TrimStart('0');
            StatusMessage = Properties.Resources.Update_OnlineUpdateLookup;

            this.ownerViewModel.DisplayedImage = DisplayedImageEnum.LookingForUpdate;

            // The final continuation has no options, so the auto-start check runs even if
            // OnUpdateInformation returned early; it then finds updateInfo null, or with no
            // available update, and does nothing.
            Task.Factory.StartNew(() => { return GetUpdateInformation(di); })
                .ContinueWith(tui => OnUpdateInformation(di, tui), TaskScheduler.FromCurrentSynchronizationContext())
                .ContinueWith(tui => RunUpdate(syncUi), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Posted to the UI context. It auto-starts only when the OS update agreement was stored in
        /// config earlier (DoUpdate does this for OS updates) and an OS or application update is
        /// available. In that case it enables the command and executes it without waiting for the
        /// consent box.
        /// </summary>
        private void RunUpdate(SynchronizationContext syncUi)
        {
            syncUi.Post(delegate
            {
                bool autoStart = config.GetOsUpdateAgreement() && updateInfo != null
                && (updateInfo.Info == UpdateInfoType.UpdateOsAvailable || updateInfo.Info == UpdateInfoType.UpdateAppAvailable);

                if (autoStart)
                {
                    this.cmdStartUpdate.SetCanExecute(true);
                    this.CmdStartUpdate.Execute(null);
                }

            }, null);
        }

        /// <summary>
        /// Maps the local device info to the resolver's DeviceInfo type. The old-key flag is copied
        /// onto the result, because RunUpdate reads it from updateInfo. A resolver exception faults
        /// the task, which OnUpdateInformation reports as an online failure.
        /// </summary>
        private UpdateInfo GetUpdateInformation(DeviceInfo di)
        {
            log.Debug("Retrieving update info");
            CustomLogger.LogEvent(LogEvents.Info, "Retrieving update info");
            UpdateInfo ui = this.updateResolver.GetUpdateInfo(new MPUpdater.Core.Service.API.DeviceInfo()
            {
                VendorId = di.DeviceVID,
                ProductId = di.DevicePID,
                SerialNumber = di.DeviceSerial,
                Version = di.SoftwareVersion,
                OsVersion = di.OsVersion,
            });
            // The old-key flag is a device property that is not sent to the resolver, so it is
            // attached to the result here.
            ui.OldOsVerificationKey = di.OldOsVerificationKey;
            log.DebugFormat("Update info of {0}:  {1}", ui.DeviceName, ui.Info);
            CustomLogger.LogEvent(LogEvents.Info, "Update info of {0}:  {1}", ui.DeviceName, ui.Info);
            return ui;
        }

        /// <summary>
        /// Runs on the UI thread and sets the page text, the consent wording and ReadyToUpdate from
        /// the lookup result. UnknownDevice leaves ReadyToUpdate false, and any Info value not
        /// listed changes nothing.
        /// </summary>
        private void OnUpdateInformation(DeviceInfo di, Task<UpdateInfo> t)
        {
            if (t.IsFaulted || t.IsCanceled)
            {
                this.ownerViewModel.DoOnlineFunctionFailed();
                return;
            }

            this.updateInfo = t.Result;
            switch (this.updateInfo.Info)
            {
                // Unsupported devices leave the page through the wizard, and updateInfo is still
                // stored.
                case UpdateInfoType.UnknownDevice:
                    this.ownerViewModel.DoDeviceNotSupported();
                    break;
                case UpdateInfoType.UpdateOsAvailable:
                    this.isOsUpdate = true;
                    this.DeviceName = this.updateInfo.DeviceName;
                    StatusMessage = Properties.Resources.Update_UpdateAvailable;
                    UpdateConsentMessage = Properties.Resources.Chkbox_UpdateConsent;
                    this.ReadyToUpdate = true;
                    break;
                case UpdateInfoType.AppUpToDate:
                case UpdateInfoType.UpdateAppAvailable:
                    this.isOsUpdate = false;
                    this.DeviceName = this.updateInfo.DeviceName;
                    if (this.updateInfo.Info == UpdateInfoType.UpdateAppAvailable)
                    {
                        StatusMessage = Properties.Resources.Update_UpdateAvailable;
                        UpdateConsentMessage = Properties.Resources.Chkbox_UpdateConsent;
                    }
                    else
                    {
                        // When the app is up to date, the same upload is offered as a reinstall,
                        // so ReadyToUpdate is still set to true below.
                        StatusMessage = Properties.Resources.Update_NoUpdateNeeded;
                        UpdateConsentMessage = Properties.Resources.Update_Reinstall;

                        // Stored application settings are reset when no update is needed;
                        // RunAppUpdateFinished does the same after a successful install.
                        config.ResetAppSettings();
                    }
                    this.ReadyToUpdate = true;
                    break;
            }
        }
        #endregion

        #region Public properties
        public string StatusMessage
        {
            get { return this.strStatusMessage; }
            set { this.SetValue(value, ref strStatusMessage, () => StatusMessage); }
        }
        public string SerialNumber
        {
            get { return this.strSerialNumber; }
            set { this.SetValue(value, ref strSerialNumber, () => SerialNumber); }
        }
        public string DeviceName
        {
            get { return this.strDeviceName; }
            set { this.SetValue(value, ref strDeviceName, () => DeviceName); }
        }
        public Boolean ReadyToUpdate
        {
            get { return this.bReadyToUpdate; }
            set { this.SetValue(value, ref bReadyToUpdate, () => ReadyToUpdate); }
        }
        public Boolean UpdateConsent
        {
            get { return this.bUpdateConsent; }
            set
            {
                // The command's enabled state follows the consent box only when SetValue reports
                // that the value changed.
                if (this.SetValue(value, ref bUpdateConsent, () => UpdateConsent))
                {
                    OnUpdateConsentChanged();
                }
            }
        }

        public double ProgressMax
        {
            get { return this.progressMax; }
            set { this.SetValue(value, ref progressMax, () => ProgressMax); }
        }
        public Double ProgressCurrent
        {
            get { return this.progressCurrent; }
            set { this.SetValue(value, ref progressCurrent, () => ProgressCurrent); }
        }

        public string UpdateConsentMessage
        {
            get { return updateConsentMessage; }
            set
            {
                this.SetValue(value, ref updateConsentMessage, () => UpdateConsentMessage);
            }
        }
        #endregion

        #region Commands
        public ICommand CmdStartUpdate { get { return this.cmdStartUpdate; } }

        private void OnUpdateConsentChanged()
        {
            this.cmdStartUpdate.SetCanExecute(this.bUpdateConsent);
        }

        /// <summary>
        /// Runs on the UI thread from the command. It disables the command and clears ReadyToUpdate
        /// before the background upload starts, so the command is disabled while the upload runs.
        /// </summary>
        private void DoUpdate()
        {
            this.cmdStartUpdate.SetCanExecute(false);
            this.ReadyToUpdate = false;

            SynchronizationContext ctx = SynchronizationContext.Current;

            StatusMessage = Properties.Resources.Update_Downloading;
            this.ownerViewModel.DisplayedImage = DisplayedImageEnum.LookingForUpdate;

            if (this.isOsUpdate)
            {
                this.config.SetOsUpdateAgreement();
                // The OS completion handler is given no scheduler, so it runs on the thread pool
                // and posts its UI work through ctx itself.
                Task.Factory.StartNew<Boolean>(() => RunUpdate(ctx, true))
                    .ContinueWith(t => RunOsUpdateFinished(ctx, t));
            }
            else
            {
                // The application completion handler runs on the UI scheduler captured here.
                Task.Factory.StartNew<Boolean>(() => RunUpdate(ctx, false))
                    .ContinueWith(t => RunAppUpdateFinished(t), TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Runs on a worker thread. It unpacks the embedded package, merges the key package if
        /// needed, prepares merged param.dat content for application updates, and then uploads each
        /// item in order. Each file gets up to three retries 3 s apart, four attempts in all; a
        /// fourth failure throws and faults the task. It returns true only after every item has
        /// been handled.
        /// </summary>
        private Boolean RunUpdate(SynchronizationContext ctx, Boolean isOsUpdate)
        {
            log.Debug("Runnung the application update");
            CustomLogger.LogEvent(LogEvents.Info, isOsUpdate ? "Runnung OS update" : "Runnung the application update");
            // The package entry whose content is merged with the device's param.dat. It is written
            // to the device as "param.dat" and never under its own name.
            String paramFileName = "param.dat.update";

            byte[] bytes = isOsUpdate ? Resources.OS_UPDATE_CASTLES_MP200 : Resources.APP_UPDATE_CASTLES_MP200;
            IUpdateFileItems updateFileItems = this.updateResolver.UnzipFromBytes(bytes);
            // The key flag comes from the device through GetUpdateInformation. If it is set, the
            // OS package list is renumbered and os_insp.dat is rewritten on disk before the
            // upload.
            if (this.updateInfo.OldOsVerificationKey)
            {
                IUpdateFileItems fileOsKeyItems = this.updateResolver.UnzipFromBytes(Resources.OS_KEY_CASTLES_MP200);
                updateFileItems = AddOsKeyFileUpdateItems(updateFileItems, fileOsKeyItems);
            }

            // Merging is only done for application packages that contain param.dat.update. If
            // CorrectParamDatFile returns null, that entry is skipped in the loop below.
            String paramdatFileContent = null;
            // If this is software update, check for whether to re-write the update file
            if (!isOsUpdate && updateFileItems.Items.Any(x => x.Name == paramFileName))
            {
                paramdatFileContent = CorrectParamDatFile(updateFileItems);
            }

            int cnt = updateFileItems.Items.Count();
            int idx = 0;

            foreach (IUpdateFileItem uf in updateFileItems.Items)
            {
                string fileName = uf.Name;
                string fileNameFull = uf.FileName;

                log.DebugFormat("Uploading: {0} from {1}", fileName, fileNameFull);
                CustomLogger.LogEvent(LogEvents.Info, "Uploading: {0} from {1}", fileName, fileNameFull);

                // The index is copied because idx changes before the posted delegate runs on the
                // UI thread.
                int fileIdx = idx;
                ctx.Post(delegate { this.OnUpdateFileStart(fileName, fileIdx, cnt); }, null);


                if (uf.Name == paramFileName)
                {
                    // With no merged content, nothing is written for this entry, but idx still
                    // advances, so the progress numbering counts it.
                    if (!String.IsNullOrEmpty(paramdatFileContent))
                    {
                        // Disposing the StreamWriter closes this MemoryStream. ToArray still works
                        // on a closed MemoryStream, so its bytes are copied into a new read-only
                        // stream for the upload.
                        MemoryStream inFile = new MemoryStream();
                        using (StreamWriter sw = new StreamWriter(inFile, Encoding.Default))
                        {
                            sw.Write(paramdatFileContent);
                        }

                        inFile = new MemoryStream(inFile.ToArray(), false);
                        Int32 count = 0;
                        Boolean res;
                        do
                        {
                            res = this.wnspDevice.WriteFile(inFile, "param.dat", new SyncProgressReport(this, ctx));
                            if (!res)
                            {
                                string strError = "File upload failed for param.dat";
                                log.Warn(strError);
                                CustomLogger.LogEvent(LogEvents.Warn, strError);
                                // count goes 0, 1 and 2 on the first three failures, which retry;
                                // on the fourth failure count is 3 and the upload throws.
                                if (count++ < 3)
                                {
                                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3d));
                                    log.Info("Retrying ...");
                                }
                                else
                                {
                                    log.Error("Too many retries.");
                                    CustomLogger.LogEvent(LogEvents.Error, "Too many retries.");
                                    throw new ApplicationException(strError);
                                }
                            }
                        } while (!res);
                        inFile.Close();
                        inFile.Dispose();
                    }
                }
                else
                {
                    // Every other entry is streamed from its unpacked file path and written under
                    // its entry name.
                    using (FileStream inFile = new FileStream(fileNameFull, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        Int32 count = 0;
                        Boolean res;
                        do
                        {
                            res = this.wnspDevice.WriteFile(inFile, fileName, new SyncProgressReport(this, ctx));
                            if (!res)
                            {
                                string strError = String.Format("File upload failed for {0}", fileName);
                                log.Warn(strError);
                                CustomLogger.LogEvent(LogEvents.Warn, strError);
                                if (count++ < 3)
                                {
                                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(3d));
                                    log.Info("Retrying ...");
                                }
                                else
                                {
                                    log.Error("Too many retries.");
                                    CustomLogger.LogEvent(LogEvents.Error, "Too many retries.");
                                    throw new ApplicationException(strError);
                                }
                            }
                        } while (!res);
                    }
                }
                ++idx;
            }
            return true;
        }

        /// <summary>
        /// Merges the key package into the OS package. Numbered items, named type_NN_rest, are
        /// renumbered so that key items come first from 2 upward, followed by OS items with higher
        /// numbers. Unnumbered items are appended after them. os_insp.dat is then rewritten to
        /// match. The OS package must contain os_insp.dat, because First throws otherwise.
        /// </summary>
        private IUpdateFileItems AddOsKeyFileUpdateItems(IUpdateFileItems updateFileItems, IUpdateFileItems fileOsKeyItems)
        {
            Dictionary<Int32, UpdateFileItem> updateItemsDict = new Dictionary<int, UpdateFileItem>();

            Dictionary<Int32, IUpdateFileItem> iUpdateItemsDict = ParseUpdateFileNumbers(updateFileItems);
            Dictionary<Int32, IUpdateFileItem> iOsKeyItemsDict = ParseUpdateFileNumbers(fileOsKeyItems);

            // Merging os_key file items with respect to number of them
            Int32 max = 2;
            // Key items are taken in ascending order, and max is the next slot, starting at 2. An
            // item numbered below max is renamed into that slot; one at or above it keeps its own
            // number. For example, key items 0 and 1 become _02_ and _03_.
            foreach (KeyValuePair<Int32, IUpdateFileItem> itemPair in iOsKeyItemsDict.OrderBy(x => x.Key))
            {
                if (itemPair.Key < max)
                {
                    string itemName = UpdateItemNameCorrection(itemPair.Value.Name, max);
                    updateItemsDict.Add(max, new UpdateFileItem(itemName, itemPair.Value.FileName));
                }
                else
                {
                    updateItemsDict.Add(itemPair.Key, new UpdateFileItem(itemPair.Value.Name, itemPair.Value.FileName));
                }
                max += 1;
            }

            // Merging update file items with respect to number of them
            foreach (KeyValuePair<Int32, IUpdateFileItem> itemPair in iUpdateItemsDict.Where(x => x.Key > 0).OrderBy(x => x.Key))
            {
                // An OS item whose number is above the last added key is kept as it is; otherwise
                // it is renamed to the next number. With last key 3, OS item 01 becomes 04 and a
                // following 05 stays 05. Only OS items with numbers above zero are placed here.
                Int32 lastNumber = updateItemsDict.Last().Key;

                if (lastNumber < itemPair.Key)
                {
                    updateItemsDict.Add(itemPair.Key, new UpdateFileItem(itemPair.Value.Name, itemPair.Value.FileName));
                }
                else
                {
                    Int32 itemNumber = lastNumber + 1;
                    string itemName = UpdateItemNameCorrection(itemPair.Value.Name, itemNumber);
                    updateItemsDict.Add(itemNumber, new UpdateFileItem(itemName, itemPair.Value.FileName));
                }
            }

            // Corrects the os_insp.dat file after fine merge of file updates
            CorrectOsInspItem(updateItemsDict, updateFileItems.Items.First(x => x.Name == "os_insp.dat"));

            // Create full list of file items by merging itemUpdateList and updateFileItems with negative key
            List<IUpdateFileItem> userUpdateFileItems = new List<IUpdateFileItem>(updateItemsDict.Select(x => x.Value));
            // Unnumbered items, which have negative keys, come after all numbered ones, in the
            // order of those keys.
            userUpdateFileItems.AddRange(iUpdateItemsDict.Where(x => x.Key < 0).Select(x => x.Value));

            return new UpdateFileItems(userUpdateFileItems);
        }

        /// <summary>
        /// Keys each item by the number in its name. A name that splits on '_' into exactly three
        /// parts with a numeric middle uses that number, so "AB_03_x" gets 3. Any other name, such
        /// as "os_insp.dat" (two parts), gets the first free key from -1 down to -9. Two items with
        /// the same number make Add throw.
        /// </summary>
        private Dictionary<Int32, IUpdateFileItem> ParseUpdateFileNumbers(IUpdateFileItems updateFileItems)
        {
            Dictionary<Int32, IUpdateFileItem> dictIUpdateItems = new Dictionary<int, IUpdateFileItem>();
            // Analyze of each item from OS update file
            foreach (IUpdateFileItem item in updateFileItems.Items)
            {
                Int32 number;
                string[] temp = item.Name.Split('_');
                if (temp.Length == 3 && int.TryParse(temp[1], out number))
                {
                    dictIUpdateItems.Add(number, item);
                }
                // files with specific names, such as param.dat.update etc
                else
                {
                    // The loop stops at -9, so at most nine unnumbered items receive a key.
                    Int32 newKey = -1;
                    while (newKey > -10)
                    {
                        if (!dictIUpdateItems.ContainsKey(newKey))
                        {
                            dictIUpdateItems.Add(newKey, item);
                            break;
                        }
                        newKey -= 1;
                    }
                }
            }
            return dictIUpdateItems;
        }

        /// <summary>
        /// Replaces the middle number of a type_number_rest name with itemNumber, padded to two
        /// digits: ("AB_01_x", 4) gives "AB_04_x", and 12 stays "12". A name of any other shape
        /// throws.
        /// </summary>
        private string UpdateItemNameCorrection(string itemName, Int32 itemNumber)
        {
            string resultName;
            string[] temp = itemName.Split('_');

            int number;
            if (temp.Length == 3 && int.TryParse(temp[1], out number))
            {
                string strNumber = itemNumber < 10 ? "0" + itemNumber : itemNumber.ToString();
                resultName = String.Join("_", temp[0], strNumber, temp[2]);
            }
            else
            {
                throw new Exception("Unexpected OS update file name: " + itemName);
            }
            return resultName;
        }

        /// <summary>
        /// Reads os_insp.dat as UTF-8, skips its first line, and parses the remaining lines into
        /// rows. It then pairs them in order with the merged items sorted by descending number: row
        /// i takes the i-th highest number and is renumbered when the number or name differs. Items
        /// beyond the existing rows become new mandatory rows, and rows beyond the items stay
        /// unchanged. The file is overwritten in place.
        /// </summary>
        private void CorrectOsInspItem(Dictionary<Int32, UpdateFileItem> correctedUpdateItems, IUpdateFileItem osInspItem)
        {
            IEnumerable<KeyValuePair<Int32, UpdateFileItem>> updateItems = correctedUpdateItems.OrderByDescending(x => x.Key);
            List<OsInspDataRow> osInspDataRows = new List<OsInspDataRow>();
            string strFromOsInspFile;
            using (StreamReader osInspReader = new StreamReader(osInspItem.FileName, Encoding.UTF8))
            {
                strFromOsInspFile = osInspReader.ReadToEnd();
            }

            // Splitting on both CR and LF with RemoveEmptyEntries accepts CRLF and LF files and
            // drops blank lines.
            string[] osInspSource = strFromOsInspFile.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Index 0 is the header line, which is rebuilt below rather than parsed.
            for (int i = 1; i < osInspSource.Length; ++i)
            {
                osInspDataRows.Add(new OsInspDataRow(osInspSource[i]));
            }

            // updateItems is in descending key order, so the first row pairs with the highest
            // number.
            for (int i = 0; i < updateItems.Count(); ++i)
            {
                KeyValuePair<Int32, UpdateFileItem> newItem = updateItems.ElementAt(i);
                if (osInspDataRows.Count > i)
                {
                    OsInspDataRow osInspRow = osInspDataRows.ElementAt(i);
                    if (newItem.Key != osInspRow.ItemNumber || newItem.Value.Name != osInspRow.ItemFileName)
                    {
                        osInspRow.UpdateDataRow(newItem.Key, newItem.Value.Name);
                    }
                }
                else
                {
                    osInspDataRows.Add(new OsInspDataRow(newItem.Key, newItem.Value.Name));
                }
            }
            StringBuilder sb = new StringBuilder();
            // The last entry in descending order has the smallest key, so keys 2 to 7 give the
            // header "1;".
            string firstRowValue = (updateItems.Last().Key - 1) + ";";
            sb.AppendLine(firstRowValue);
            for (int i = 0; i < osInspDataRows.Count; ++i)
            {
                if (i < osInspDataRows.Count - 1)
                {
                    sb.AppendLine(osInspDataRows.ElementAt(i).ToString());
                }
                else
                {
                    sb.Append(osInspDataRows.ElementAt(i).ToString());
                }
            }

            // WriteLine adds a line break after the last row, which was appended without one.
            using (StreamWriter osInspWriter = new StreamWriter(osInspItem.FileName, false, Encoding.UTF8))
            {
                osInspWriter.WriteLine(sb.ToString());
            }
        }

        /// <summary>
        /// Reads the device's current param.dat over the serial session and the package's
        /// param.dat.update from disk, then parses both with GetParamsDict. Update values overwrite
        /// matching keys and new keys are added, and the result is formatted back to text. It
        /// returns null when the package has no such entry or when any step throws, in which case
        /// the error is logged.
        /// </summary>
        public string CorrectParamDatFile(IUpdateFileItems updateFileItems)
        {
            List<UpdateFileItem> userUpdateFileItems = new List<UpdateFileItem>();
            foreach (IUpdateFileItem item in updateFileItems.Items)
            {
                userUpdateFileItems.Add(new UpdateFileItem(item.Name, item.FileName));
            }

            try
            {
                // The copied list is used only for this lookup by entry name.
                UpdateFileItem paramDatUpdateItem = userUpdateFileItems.FirstOrDefault(x => x.Name == "param.dat.update");
                if (paramDatUpdateItem != null)
                {
                    string strParamDat = wnspDevice.ReadFile("param.dat", null);
                    string strUpdate = File.ReadAllText(paramDatUpdateItem.FileName, Encoding.Default);

                    Dictionary<string, string> dictParamDat = wnspDevice.GetParamsDict(strParamDat);
                    Dictionary<string, string> dictUpdate = wnspDevice.GetParamsDict(strUpdate);


                    // Update values override device values, so if both define a key the device
                    // gets the package's value.
                    foreach (KeyValuePair<string, string> paramUpdate in dictUpdate)
                    {
                        if (dictParamDat.ContainsKey(paramUpdate.Key))
                        {
                            dictParamDat[paramUpdate.Key] = paramUpdate.Value;
                        }
                        else
                        {
                            dictParamDat.Add(paramUpdate.Key, paramUpdate.Value);
                        }
                    }

                    return wnspDevice.FormatParam(dictParamDat, new DateTime(2020, 05, 01));
                }
            }
            catch (Exception ex)
            {
                log.Warn("Read param.dat file error", ex);
                CustomLogger.LogEvent(LogEvents.Warn, "Read param.dat file error", ex);
            }
            return null;
        }

        /// <summary>
        /// Called on the UI thread through SyncProgressReport posts.
        /// </summary>
        private void OnFileProgressSetCurrent(int index)
        {
            ProgressCurrent = index;
        }

        private void OnFileProgressSetTotalCount(int totalCount)
        {
            ProgressMax = totalCount;
        }

        private void OnUpdateViewModelStyle(string message, DisplayedImageEnum displayedImage)
        {
            StatusMessage = message;
            this.ownerViewModel.DisplayedImage = displayedImage;
        }

        /// <summary>
        /// Runs on the UI thread for each file. idx is zero-based, so the first of five files is
        /// shown as 1 and 5.
        /// </summary>
        private void OnUpdateFileStart(string fileName, int idx, int cnt)
        {
            this.ownerViewModel.DisplayedImage = DisplayedImageEnum.Updating;
            StatusMessage = string.Format(Properties.Resources.Update_Progress, (idx + 1), cnt);
        }

        /// <summary>
        /// Runs on the UI thread through the scheduler passed in DoUpdate. On success it resets the
        /// application settings before reporting success.
        /// </summary>
        private void RunAppUpdateFinished(Task<Boolean> t)
        {
            if (t.IsCanceled || t.IsFaulted)
            {
                this.ownerViewModel.DoInstallationFailed();
            }
            else
            {
                config.ResetAppSettings();
                this.ownerViewModel.DoInstallationSucceeded();
            }
        }

        /// <summary>
        /// Runs on a pool thread, so UI actions go through ctx. On success it sets the OS-update
        /// flag for the next run and starts the restart wait. The wizard receives the cancel
        /// source, so it can stop the wait, and the serial port is closed.
        /// </summary>
        private void RunOsUpdateFinished(SynchronizationContext ctx, Task<Boolean> t)
        {
            if (t.IsCanceled || t.IsFaulted)
            {
                ctx.Post(delegate { this.ownerViewModel.DoInstallationFailed(); }, null);
            }
            else
            {
                // The flag is cleared again at the end of the next successful AcquireDeviceInfo.
                this.config.SetOsUpdateInNextRun(true);

                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;

                // No initial mode is passed, so the wait assumes the device is still online and
                // starts its timer only at the first mode change.
                Task.Factory.StartNew(() => RunRestartWait(token)
                    , token)
                    .ContinueWith(r => RunRestartWaitFinished(ctx, r));

                // Shutdown runs after the wizard has been switched to the restart prompt,
                // releasing the port while the device restarts.
                ctx.Post(delegate
                {
                    this.ownerViewModel.DoAskForRestart(cts);
                    this.Shutdown();
                }, null);
            }
        }

        /// <summary>
        /// Used when Run finds the device offline and a restart is expected. It follows the same
        /// pattern as after an OS upload but passes the last seen mode, so the timeout starts at
        /// once.
        /// </summary>
        private void RunWaitForRestart(SynchronizationContext ctx, MPDeviceMode deviceLastMode)
        {
            this.config.SetOsUpdateInNextRun(true);

            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;

            // Passing the current mode means a device that never comes back online leads to
            // RestartApp after one minute.
            Task.Factory.StartNew(() => RunRestartWait(token, deviceLastMode)
                , token)
                .ContinueWith(r => RunRestartWaitFinished(ctx, r));

            ctx.Post(delegate
            {
                this.ownerViewModel.DoWaitForRestart(cts);
                this.Shutdown();
            }, null);
        }

        /// <summary>
        /// Cancelled or faulted waits do nothing. The fault checks come first because reading
        /// Result of a faulted task throws. A timeout sets the restart-wait flag so the next run
        /// waits again, a Success clears it, and both request an application restart.
        /// </summary>
        private void RunRestartWaitFinished(SynchronizationContext ctx, Task<RestartWaitEnum> r)
        {
            if (r.IsCanceled || r.IsFaulted || r.Result == RestartWaitEnum.Cancelled)
            {
                return;
            }

            // RestartApp means the wait timed out.
            if (r.Result == RestartWaitEnum.RestartApp)
            {
                config.SetWaitForRestartInNextRun(true);
            }
            else
            {
                config.SetWaitForRestartInNextRun(false);
            }

            ctx.Post(delegate { this.events.RestartApplication(); }, null);
        }

        private enum UpdateStateEnum
        {
            Initial,
            DetectingDevice,
            ReadyToUpdate,
            Updating
        }

        /// <summary>
        /// Polls the device mode until it is cancelled, the device changes to Online, or a timeout
        /// fires. Without initialMode the device is taken to start Online and the one-minute timer
        /// starts at the first change. With initialMode the timer starts immediately. For example,
        /// after an upload, Online changing to another mode starts the timer; a return to Online
        /// inside a minute gives Success, and staying away longer gives RestartApp.
        /// </summary>
        private RestartWaitEnum RunRestartWait(CancellationToken token, MPDeviceMode? initialMode = null)
        {
            CustomLogger.LogEvent(LogEvents.Info, "Waiting for restart...");
            TimeSpan timeOut = TimeSpan.FromMinutes(1.0);
            DateTime? timeStart = null;

            // No initial mode means the device was online when the wait began.
            if (initialMode == null)
            {
                initialMode = MPDeviceMode.Online;
            }
            else
            {
                timeStart = DateTime.Now;
            }

            // Holds the last seen mode so that only changes are acted on.
            MPDeviceMode deviceLastMode = initialMode.Value;
            while (true)
            {
                MPDeviceMode deviceMode = this.hardwareTasks.GetDeviceMode();

                // Cancellation is checked after each poll, so a cancelled wait still makes one
                // GetDeviceMode call first.
                if (token.IsCancellationRequested)
                {
                    return RestartWaitEnum.Cancelled;
                }

                // device is Online and was Online => assume no mode switch yet
                if ((initialMode != MPDeviceMode.Online || deviceLastMode != MPDeviceMode.Online || deviceMode != MPDeviceMode.Online) &&
                    timeStart != null && (DateTime.Now - timeStart > timeOut))
                {
                    // The timeout counts only after the timer has started, so a device that never
                    // leaves Online keeps being polled until it is cancelled.
                    return RestartWaitEnum.RestartApp;
                }

                // Any change starts the timer if it has not started yet. A change to Online ends
                // the wait as a success, and any other change is logged and remembered.
                if (deviceLastMode != deviceMode)
                {
                    if (timeStart == null)
                    {
                        timeStart = DateTime.Now;
                    }

                    if (deviceMode == MPDeviceMode.Online)
                    {
                        return RestartWaitEnum.Success;
                    }

                    log.InfoFormat("RestartWait: device mode change from {0} to {1}"
                      , Enum.GetName(typeof(MPDeviceMode), deviceLastMode)
                      , Enum.GetName(typeof(MPDeviceMode), deviceMode));
                    deviceLastMode = deviceMode;
                }
            }
        }

        /// <summary>
        /// Outcomes of RunRestartWait, handled in RunRestartWaitFinished.
        /// </summary>
        private enum RestartWaitEnum
        {
            Cancelled,
            Success,
            RestartApp
        }
        #endregion
    }
}
