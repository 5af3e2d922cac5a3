/*
 * Drives UpdatePageVM's private steps through reflection over a TerminalStandIn. The services are
 * built as the kernel builds them: one configuration and one device shared by the page and the
 * resolver. ReadAndResolve reads the terminal and stores the resolved update on the page, and
 * RunUpdate then uploads files into the terminal's Files dictionary. The OS test then simulates a
 * restart through the device file. Stored app settings are reset before and after each test, so a
 * saved agreement or flag never reaches another test.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MPUpdater.Core.Service.API;
using MPUpdater.Core.Service.Impl;
using MPUpdater.Service.Impl;
using MPUpdater.ViewModel;
using Xunit;

namespace MPUpdater.Tests
{
    /// <summary>
    /// The two update jobs through UpdatePageVM's own steps, over the stand-in terminal and the WMI
    /// stand-in's device file, with the services made as the kernel makes them.
    /// </summary>
    public class UpdateJobTests : IDisposable
    {
        /// <summary>
        /// Runs posted work at once on the calling thread. Work that reaches the wizard's view
        /// model, which is null here, fails and is ignored.
        /// </summary>
        private class ImmediateContext : SynchronizationContext
        {
            /// <summary>
            /// The callback runs synchronously inside Post, so the step that posted it sees its
            /// effects as soon as Post returns; only NullReferenceException and TypeLoadException
            /// are swallowed.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    d(state);
                }
                catch (Exception ex) when (ex is NullReferenceException || ex is TypeLoadException)
                {
                    // Mono can't load UpdateWizardVM, whose fields are WPF types.
                }
            }
        }

        /// <summary>
        /// Runs posted work at once and lets its failure through.
        /// </summary>
        private class FailingContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        private class EventsRecorder : IUIEventsBase
        {
            /// <summary>
            /// RestartApplication may run on another thread, so the test blocks on this event
            /// instead of reading a flag.
            /// </summary>
            public readonly ManualResetEventSlim Restarted = new ManualResetEventSlim();

            public void ExitApplication()
            {
            }

            public IScheduledCallback ScheduleCallback(Action action, TimeSpan delay)
            {
                // Any path that schedules a callback fails here.
                throw new NotSupportedException();
            }

            public void ShowConfirmMessageBox(string message, string caption)
            {
            }

            public void RestartApplication()
            {
                this.Restarted.Set();
            }
        }

        /// <summary>
        /// Vendor 1234 and product 0200, a caption carrying COM7, and error code 0, which the
        /// hardware tests map to Online.
        /// </summary>
        private const string AttachedTerminal = "USB\\VID_1234&PID_0200\\5&2F3A&0&1\tUSB Serial Device (COM7)\t0\tusbser";

        private readonly string devicesFile = Path.GetTempFileName();
        private readonly SynchronizationContext ctx = new ImmediateContext();
        private readonly EventsRecorder events = new EventsRecorder();
        private readonly ConfigurationServiceImpl config = new ConfigurationServiceImpl();
        private TerminalStandIn terminal;
        private WnspDeviceImpl device;
        private UpdatePageVM page;

        public UpdateJobTests()
        {
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, this.devicesFile);
            // The terminal is attached from the start of every test.
            File.WriteAllText(this.devicesFile, AttachedTerminal);
            this.config.ResetAppSettings();
        }

        public void Dispose()
        {
            // A test that never creates a device leaves this field null.
            if (this.device != null)
            {
                this.device.Close();
            }
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, null);
            File.Delete(this.devicesFile);
            this.config.ResetAppSettings();
        }

        private object Call(string method, params object[] args)
        {
            // The method is looked up by the runtime types of the arguments, so no argument may be
            // null, and the count of arguments selects the overload.
            Type[] types = args.Select(x => x.GetType()).ToArray();
            return typeof(UpdatePageVM).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, types, null).Invoke(this.page, args);
        }

        /// <summary>
        /// Reads a terminal with application 1.4.0 and the old OS key, and resolves its update as
        /// the page does before Start is offered.
        /// </summary>
        private UpdateInfoType ReadAndResolve(string osVersion)
        {
            // Serial 000123456, application 1.4.0, the given OS version and the old OS key.
            this.terminal = new TerminalStandIn("000123456", "1.4.0", osVersion, true);
            this.device = new WnspDeviceImpl(this.terminal);
            this.page = new UpdatePageVM(new HardwareTasksImpl(this.config), this.device, new UpdateResolverServiceImpl(this.config, this.device), this.config);
            // Gives the page the recorder, so a call to RestartApplication can be observed.
            typeof(UpdatePageVM).GetField("events", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.page, this.events);
            object deviceInfo = this.Call("AcquireDeviceInfo", this.ctx);
            UpdateInfo info = (UpdateInfo)this.Call("GetUpdateInformation", deviceInfo);
            // As OnUpdateInformation keeps it; that method itself reaches the wizard's view model.
            typeof(UpdatePageVM).GetField("updateInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.page, info);
            return info.Info;
        }

        private string[] UploadedFiles()
        {
            // Ordinal sorting makes the comparison independent of dictionary order and culture.
            return this.terminal.Files.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ApplicationUpdateMergesTheOsKeyFilesAndTheTerminalsParamDat()
        {
            // OS 2.1.0 leads to an application update, while OS 2.0.0 in the OS test leads to an
            // OS update.
            Assert.Equal(UpdateInfoType.UpdateAppAvailable, this.ReadAndResolve("2.1.0"));
            // Replacing param.dat before the update makes the merge visible: HOST_TIMEOUT 60 on
            // the terminal ends as 30, RECEIPT_FOOTER is added, and TERMINAL_ID, held only by the
            // terminal, survives.
            this.terminal.Files["param.dat"] = Encoding.Default.GetBytes("; param.dat\r\nHOST_TIMEOUT=60\r\nTERMINAL_ID=T0001\r\n");

            // The second argument is false here and true in the OS update test.
            Assert.True((bool)this.Call("RunUpdate", this.ctx, false));

            Assert.Equal(new[] { "ap_04_app.bin", "ap_05_res.bin", "ky_02_key.bin", "ky_03_key.bin", "os_insp.dat", "param.dat" }, this.UploadedFiles());
            // The file is decoded as UTF-8 and split on both CR and LF with empty entries dropped,
            // so CRLF and LF line endings give the same lines.
            string[] osInsp = new StreamReader(new MemoryStream(this.terminal.Files["os_insp.dat"]), Encoding.UTF8).ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "1;", "1|5|ap|ap_05_res.bin|", "1|4|ap|ap_04_app.bin|", "1|3|ky|ky_03_key.bin|", "1|2|ky|ky_02_key.bin|" }, osInsp);
            var param = this.device.GetParamsDict(Encoding.Default.GetString(this.terminal.Files["param.dat"]));
            Assert.Equal("30", param["HOST_TIMEOUT"]);
            Assert.Equal("Thank you", param["RECEIPT_FOOTER"]);
            Assert.Equal("T0001", param["TERMINAL_ID"]);
        }

        [Fact]
        public void OsUpdateWaitsForTheTerminalsRestartAndRestartsTheApplication()
        {
            Assert.Equal(UpdateInfoType.UpdateOsAvailable, this.ReadAndResolve("2.0.0"));

            Assert.True((bool)this.Call("RunUpdate", this.ctx, true));
            Assert.Equal(new[] { "ky_02_key.bin", "ky_03_key.bin", "os_04_kernel.bin", "os_05_rootfs.bin", "os_insp.dat", "param.dat" }, this.UploadedFiles());

            // The task has already completed with true when the step receives it.
            this.Call("RunOsUpdateFinished", this.ctx, Task.FromResult(true));
            Assert.True(this.config.IsOsUpdating());

            // The terminal restarts: it leaves the device list, then comes back without error.
            File.Delete(this.devicesFile);
            // The pause keeps the device list empty long enough for the page to see the terminal
            // gone before it returns.
            Thread.Sleep(200);
            string attached = Path.GetTempFileName();
            File.WriteAllText(attached, AttachedTerminal);
            // Writing a separate file and moving it into place means the device file never appears
            // half written; the reader catches only a missing file.
            File.Move(attached, this.devicesFile);

            // The page sees the terminal return on another thread; waiting up to five seconds lets
            // that happen.
            Assert.True(this.events.Restarted.Wait(TimeSpan.FromSeconds(5.0)));
            Assert.False(this.config.IsWaitingForRestart());
        }

        [Fact]
        public void AStoredAgreementStartsNothingWhenTheUpdateLookupFailed()
        {
            // No terminal is kept and no events recorder is set, because this test never reaches
            // an upload or a restart.
            this.device = new WnspDeviceImpl(new TerminalStandIn("000123456", "1.4.0", "2.1.0", true));
            this.page = new UpdatePageVM(new HardwareTasksImpl(this.config), this.device, new UpdateResolverServiceImpl(this.config, this.device), this.config);
            this.config.SetOsUpdateAgreement();

            // A failed lookup leaves no update info, and the auto-start check runs after it all the same.
            this.Call("RunUpdate", new FailingContext());
            // A disabled Start command shows that the stored agreement started no update.
            Assert.False(this.page.CmdStartUpdate.CanExecute(null));
        }
    }
}
