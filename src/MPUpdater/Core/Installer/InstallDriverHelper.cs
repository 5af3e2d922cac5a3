using log4net;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MPUpdater.Core.Installer
{
    /// <summary>
    /// Installs an INF driver package with Windows' driver installation API. HardwareTasksImpl
    /// starts the program elevated as "inf &lt;path&gt;" to run it.
    /// </summary>
    public static class InstallDriverHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DiInstallDriver(IntPtr hwndParent, string infPath, uint flags, out bool needReboot);

        /// <summary>
        /// Gives 0 when the driver is installed, otherwise the Windows error code.
        /// </summary>
        public static int InstallInfDriver(string infPath)
        {
            bool needReboot;
            if (DiInstallDriver(IntPtr.Zero, infPath, 0, out needReboot))
            {
                log.InfoFormat("Driver installed: {0}, reboot needed: {1}", infPath, needReboot);
                return 0;
            }
            int error = Marshal.GetLastWin32Error();
            log.ErrorFormat("Driver installation failed: {0}, error {1}", infPath, error);
            return error;
        }
    }
}
