/*
 * Works out which update applies to a device and unpacks update bytes into file items.
 */
namespace MPUpdater.Core.Service.API
{
    public interface IUpdateResolverService
    {
        UpdateInfo GetUpdateInfo(DeviceInfo device);
        IUpdateFileItems UnzipFromBytes(byte[] fileSource);
    }
}
