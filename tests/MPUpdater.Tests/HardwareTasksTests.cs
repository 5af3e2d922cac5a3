/*
 * Tests IHardwareTasks against Plug and Play devices listed in a temporary file whose path goes
 * into MPUPDATER_PNP_DEVICES. The WMI searcher reads that file again on each query, so Attach can
 * rewrite the device list between calls within one test. Most tests resolve IHardwareTasks from a
 * kernel loaded with both modules; the driver test builds HardwareTasksImpl directly over a
 * configuration that swaps each terminal's driver for a relative installer path. Dispose clears
 * the variable and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using MPUpdater.Core.Service.API;
using MPUpdater.Core.Service.Impl;
using MPUpdater.Service.Impl;
using Ninject;
using Xunit;

namespace MPUpdater.Tests
{
    public class HardwareTasksTests : IDisposable
    {
        /// <summary>
        /// The program's configuration, with each terminal's driver an installer at a path relative
        /// to the application folder.
        /// </summary>
        private class RelativeDriverConfiguration : IConfiguration
        {
            /// <summary>
            /// Every member except GetKnownDevices passes straight through to this instance.
            /// </summary>
            private readonly IConfiguration config = new ConfigurationServiceImpl();
            public string Installer;

            public IEnumerable<KnownDevice> GetKnownDevices()
            {
                // Select runs lazily, so each KnownDevice gets its new driver only when the result
                // is enumerated, and Installer is read at that moment. The lambda changes the
                // device object itself before returning it.
                return this.config.GetKnownDevices().Select(x => { x.Driver = new DriverInfo { DriverType = DriverType.ExeFile, Path = this.Installer }; return x; });
            }

            public string GetFullPath(string path) => this.config.GetFullPath(path);
            public XElement GetDeviceConfigurationData() => this.config.GetDeviceConfigurationData();
            public ProcessLaunchMode GetLaunchMode() => this.config.GetLaunchMode();
            public IList<ISupportedUILanguage> GetSupportedLanguages() => this.config.GetSupportedLanguages();
            public bool CanOsUpdate() => this.config.CanOsUpdate();
            public void DecreaseOsUpdateRequestCount() => this.config.DecreaseOsUpdateRequestCount();
            public void SetOsUpdateAgreement() => this.config.SetOsUpdateAgreement();
            public bool GetOsUpdateAgreement() => this.config.GetOsUpdateAgreement();
            public void SetOsUpdateInNextRun(bool state) => this.config.SetOsUpdateInNextRun(state);
            public void SetWaitForRestartInNextRun(bool state) => this.config.SetWaitForRestartInNextRun(state);
            public bool IsOsUpdating() => this.config.IsOsUpdating();
            public bool IsWaitingForRestart() => this.config.IsWaitingForRestart();
            public void ResetAppSettings() => this.config.ResetAppSettings();
        }

        /// <summary>
        /// GetTempFileName creates an empty file, so until Attach writes to it the device list
        /// holds no devices.
        /// </summary>
        private readonly string devicesFile = Path.GetTempFileName();
        private readonly IHardwareTasks hardwareTasks;

        public HardwareTasksTests()
        {
            // The variable is process-wide, and the searcher reads it on each query, so it only
            // has to be set before the first hardware call.
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, this.devicesFile);
            this.hardwareTasks = new StandardKernel(new KernelModule(), new Core.KernelModule()).Get<IHardwareTasks>();
        }

        public void Dispose()
        {
            // With the variable cleared, any later query finds no devices, even before the file is
            // deleted.
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, null);
            File.Delete(this.devicesFile);
        }

        private void Attach(params string[] devices)
        {
            // WriteAllLines overwrites the whole file, so each Attach replaces the device list
            // instead of adding to it.
            File.WriteAllLines(this.devicesFile, devices);
        }

        private static string Device(string vidPid, string caption, int errorCode)
        {
            // Device("VID_1234&PID_0200", "Terminal (COM7)", 0) gives
            // USB\VID_1234&PID_0200\5&2F3A&0&1, a tab, Terminal (COM7), a tab, 0, a tab and
            // usbser. The error code is parsed as uint, so it must not be negative.
            return string.Format("USB\\{0}\\5&2F3A&0&1\t{1}\t{2}\tusbser", vidPid, caption, errorCode);
        }

        private HardwareTasksErrorReason Failure(Action action)
        {
            // Returning the reason lets each test compare which failure happened, not only that
            // one did.
            return Assert.Throws<HardwareTasksException>(action).Reason;
        }

        [Fact]
        public void NoKnownDeviceIsOfflineAndDisconnected()
        {
            // Vendor 046D is not the configured vendor 0x1234, so no known device is attached.
            this.Attach(Device("VID_046D&PID_C077", "USB Input Device", 0));

            Assert.Equal(MPDeviceMode.Offline, this.hardwareTasks.GetDeviceMode());
            Assert.Equal(HardwareTasksErrorReason.DeviceDisconnected, this.Failure(() => this.hardwareTasks.GetHardwareId()));
            Assert.Equal(HardwareTasksErrorReason.DeviceDisconnected, this.Failure(() => this.hardwareTasks.InstallDriver()));
        }

        [Fact]
        public void ModeFollowsTheConfigManagerErrorCode()
        {
            // Each pair is a ConfigManagerErrorCode and the expected mode: 0 gives Online, 1, 25
            // and 26 give InstallInProgress, and 28 gives Detected. Each pass rewrites the device
            // file before querying.
            foreach (var expected in new[] { Tuple.Create(0, MPDeviceMode.Online), Tuple.Create(1, MPDeviceMode.InstallInProgress), Tuple.Create(25, MPDeviceMode.InstallInProgress), Tuple.Create(26, MPDeviceMode.InstallInProgress), Tuple.Create(28, MPDeviceMode.Detected) })
            {
                this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", expected.Item1));
                Assert.Equal(expected.Item2, this.hardwareTasks.GetDeviceMode());
            }
        }

        [Fact]
        public void MoreThanOneTerminalIsRefused()
        {
            // Two known terminals with different product ids fail with MoreThanOneDevice. Two with
            // the same product id fail with MoreThanOneDeviceIdentical.
            this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", 0), Device("VID_1234&PID_0210", "Terminal (COM8)", 0));
            Assert.Equal(HardwareTasksErrorReason.MoreThanOneDevice, this.Failure(() => this.hardwareTasks.GetDeviceMode()));

            this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", 0), Device("VID_1234&PID_0200", "Terminal (COM8)", 0));
            Assert.Equal(HardwareTasksErrorReason.MoreThanOneDeviceIdentical, this.Failure(() => this.hardwareTasks.GetDeviceMode()));
        }

        [Fact]
        public void HardwareIdAndPortComeFromTheDevice()
        {
            this.Attach(Device("VID_1234&PID_0200", "USB Serial Device (COM7)", 0));

            // Vendor and product ids are read from the VID_ and PID_ parts of the DeviceID as
            // hexadecimal.
            ProductVendorIdPair id = this.hardwareTasks.GetHardwareId();
            Assert.Equal(0x1234, id.VendorId);
            Assert.Equal(0x0200, id.ProductId);
            Assert.Equal("COM7", this.hardwareTasks.GetAssociatedCOMPortName());

            // The port name comes from the caption: "(COM7)" yields COM7, while a caption with no
            // port in it fails with ComPortNotFound.
            this.Attach(Device("VID_1234&PID_0200", "USB Serial Device", 0));
            Assert.Equal(HardwareTasksErrorReason.ComPortNotFound, this.Failure(() => this.hardwareTasks.GetAssociatedCOMPortName()));
        }

        [Fact]
        public void InstallDriverFindsARelativeDriverPathInTheApplicationFolder()
        {
            // Error code 28 is the case the mode test maps to Detected.
            this.Attach(Device("VID_1234&PID_0200", "USB Serial Device", 28));
            // An installer that exits with 0, in the application folder, which is not the working
            // directory here.
            var config = new RelativeDriverConfiguration { Installer = "driver_setup_" + Guid.NewGuid().ToString("N") };
            // /bin/true exits with 0, so the copy acts as an installer that succeeds. The GUID in
            // the name keeps File.Copy from failing on a file that already exists.
            File.Copy("/bin/true", config.GetFullPath(config.Installer));
            try
            {
                // The relative name does not resolve from the working directory, so InstallDriver
                // can only find the installer through the application folder.
                Assert.False(File.Exists(config.Installer));
                new HardwareTasksImpl(config).InstallDriver();
            }
            finally
            {
                // The copy is deleted whether InstallDriver succeeds or throws.
                File.Delete(config.GetFullPath(config.Installer));
            }
        }
    }
}
