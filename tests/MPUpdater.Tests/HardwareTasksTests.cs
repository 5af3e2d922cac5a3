using System;
using System.IO;
using System.Management;
using MPUpdater.Core.Service.API;
using Ninject;
using Xunit;

namespace MPUpdater.Tests
{
    public class HardwareTasksTests : IDisposable
    {
        private readonly string devicesFile = Path.GetTempFileName();
        private readonly IHardwareTasks hardwareTasks;

        public HardwareTasksTests()
        {
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, this.devicesFile);
            this.hardwareTasks = new StandardKernel(new KernelModule(), new Core.KernelModule()).Get<IHardwareTasks>();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ManagementObjectSearcher.DevicesVariable, null);
            File.Delete(this.devicesFile);
        }

        private void Attach(params string[] devices)
        {
            File.WriteAllLines(this.devicesFile, devices);
        }

        private static string Device(string vidPid, string caption, int errorCode)
        {
            return string.Format("USB\\{0}\\5&2F3A&0&1\t{1}\t{2}\tusbser", vidPid, caption, errorCode);
        }

        private HardwareTasksErrorReason Failure(Action action)
        {
            return Assert.Throws<HardwareTasksException>(action).Reason;
        }

        [Fact]
        public void NoKnownDeviceIsOfflineAndDisconnected()
        {
            this.Attach(Device("VID_046D&PID_C077", "USB Input Device", 0));

            Assert.Equal(MPDeviceMode.Offline, this.hardwareTasks.GetDeviceMode());
            Assert.Equal(HardwareTasksErrorReason.DeviceDisconnected, this.Failure(() => this.hardwareTasks.GetHardwareId()));
            Assert.Equal(HardwareTasksErrorReason.DeviceDisconnected, this.Failure(() => this.hardwareTasks.InstallDriver()));
        }

        [Fact]
        public void ModeFollowsTheConfigManagerErrorCode()
        {
            foreach (var expected in new[] { Tuple.Create(0, MPDeviceMode.Online), Tuple.Create(1, MPDeviceMode.InstallInProgress), Tuple.Create(25, MPDeviceMode.InstallInProgress), Tuple.Create(26, MPDeviceMode.InstallInProgress), Tuple.Create(28, MPDeviceMode.Detected) })
            {
                this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", expected.Item1));
                Assert.Equal(expected.Item2, this.hardwareTasks.GetDeviceMode());
            }
        }

        [Fact]
        public void MoreThanOneTerminalIsRefused()
        {
            this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", 0), Device("VID_1234&PID_0210", "Terminal (COM8)", 0));
            Assert.Equal(HardwareTasksErrorReason.MoreThanOneDevice, this.Failure(() => this.hardwareTasks.GetDeviceMode()));

            this.Attach(Device("VID_1234&PID_0200", "Terminal (COM7)", 0), Device("VID_1234&PID_0200", "Terminal (COM8)", 0));
            Assert.Equal(HardwareTasksErrorReason.MoreThanOneDeviceIdentical, this.Failure(() => this.hardwareTasks.GetDeviceMode()));
        }

        [Fact]
        public void HardwareIdAndPortComeFromTheDevice()
        {
            this.Attach(Device("VID_1234&PID_0200", "USB Serial Device (COM7)", 0));

            ProductVendorIdPair id = this.hardwareTasks.GetHardwareId();
            Assert.Equal(0x1234, id.VendorId);
            Assert.Equal(0x0200, id.ProductId);
            Assert.Equal("COM7", this.hardwareTasks.GetAssociatedCOMPortName());

            this.Attach(Device("VID_1234&PID_0200", "USB Serial Device", 0));
            Assert.Equal(HardwareTasksErrorReason.ComPortNotFound, this.Failure(() => this.hardwareTasks.GetAssociatedCOMPortName()));
        }
    }
}
