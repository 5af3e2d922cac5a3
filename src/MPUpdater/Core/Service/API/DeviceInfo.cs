/*
 * Identifiers, serial number and version strings of one device, which
 * IUpdateResolverService.GetUpdateInfo takes as its input.
 */
namespace MPUpdater.Core.Service.API
{
    public class DeviceInfo
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }
        public string OsVersion { get; set; }
    }
}
