/*
 * Settings the program reads and writes: device configuration XML, launch mode, UI languages,
 * known devices, and the OS update and restart flags that are carried into the next run.
 * KernelModule binds it to ConfigurationServiceImpl as one shared instance, so every user sees the
 * same state.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace MPUpdater.Core.Service.API
{
    public interface IConfiguration
    {
        XElement GetDeviceConfigurationData();
        ProcessLaunchMode GetLaunchMode();
        IList<ISupportedUILanguage> GetSupportedLanguages();
        bool CanOsUpdate();
        void DecreaseOsUpdateRequestCount();
        void SetOsUpdateAgreement();
        bool GetOsUpdateAgreement();
        void SetOsUpdateInNextRun(bool state);
        void SetWaitForRestartInNextRun(bool state);
        bool IsOsUpdating();
        bool IsWaitingForRestart();
        void ResetAppSettings();
        IEnumerable<KnownDevice> GetKnownDevices();
        string GetFullPath(string path);
    }
}
