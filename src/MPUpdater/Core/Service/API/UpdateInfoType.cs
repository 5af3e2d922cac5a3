/*
 * Outcome of an update check: an unknown device, an OS update, an app update, or nothing to do.
 */
namespace MPUpdater.Core.Service.API
{
    public enum UpdateInfoType
    {
        UnknownDevice,
        UpdateOsAvailable,
        UpdateAppAvailable,
        AppUpToDate
    }
}
