/*
 * Reports the device's mode, hardware IDs and COM port name, and installs its driver.
 */
namespace MPUpdater.Core.Service.API
{
    public interface IHardwareTasks
    {
        MPDeviceMode GetDeviceMode();
        void InstallDriver();
        ProductVendorIdPair GetHardwareId();
        string GetAssociatedCOMPortName();
    }
}
