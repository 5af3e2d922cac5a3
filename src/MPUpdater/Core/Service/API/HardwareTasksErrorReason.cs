/*
 * Reasons a hardware task can fail, covering device presence, driver installation, COM port lookup
 * and WMI queries.
 */
namespace MPUpdater.Core.Service.API
{
    public enum HardwareTasksErrorReason
    {
        Unknown,
        DeviceDisconnected,
        DriverInstallFailed,
        DriverFileNotFound,
        ComPortNotFound,
        MoreThanOneDevice,
        MoreThanOneDeviceIdentical,
        WmiError
    }
}
