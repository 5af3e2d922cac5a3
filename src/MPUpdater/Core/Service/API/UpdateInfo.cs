/*
 * Result of GetUpdateInfo: the device name, a version, which kind of update applies, and the
 * OldOsVerificationKey flag.
 */
namespace MPUpdater.Core.Service.API
{
    public class UpdateInfo
    {
        public string DeviceName { get; set; }
        public string Version { get; set; }
        public UpdateInfoType Info { get; set; }
        public bool OldOsVerificationKey { get; set; }
    }
}
