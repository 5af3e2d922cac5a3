/*
 * Device states that IHardwareTasks.GetDeviceMode reports.
 */
namespace MPUpdater.Core.Service.API
{
    public enum MPDeviceMode
    {
        Offline,
        Detected,
        InstallInProgress,
        Online,
        Unsupported
    }
}
