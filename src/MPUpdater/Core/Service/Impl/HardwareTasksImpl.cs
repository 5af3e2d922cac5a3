/*
 * Finds which configured USB device is attached by querying WMI's Win32_PnPEntity for each known
 * vendor/product pair. On that lookup it builds four operations: reporting the device state,
 * installing its driver, returning its IDs and finding its COM port. Each public method starts
 * with FindDevice, which returns null when no known device is present and throws when two
 * different known devices are present. Driver installation either runs the driver's own executable
 * or runs this program's installer assembly with an "inf" argument, and treats any exit code other
 * than 0 as failure. Each public method rethrows HardwareTasksException and wraps any other
 * exception as reason Unknown.
 */
using log4net;
using MPUpdater.Core.Installer;
using MPUpdater.Core.Service.API;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MPUpdater.Core.Service.Impl
{
    public class HardwareTasksImpl : IHardwareTasks
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the list of known devices that FindDevice scans and resolves a driver's
        /// relative path into a full path.
        /// </summary>
        private IConfiguration config;

        public HardwareTasksImpl(IConfiguration config)
        {
            this.config = config;
        }

        /// <summary>
        /// Maps the WMI ConfigManagerErrorCode of the single attached known device to a mode. With
        /// no device the result is Offline, with 0 it is Online, and with 1, 25 or 26 it is
        /// InstallInProgress. Any other code gives Unsupported for a Win10-only device on an OS
        /// whose major version is below 10, and Detected otherwise. For example, code 28 gives
        /// Unsupported on Windows 8 and Detected on Windows 10.
        /// </summary>
        public MPDeviceMode GetDeviceMode()
        {
            try
            {
                var device = FindDevice();
                if (device == null)
                {
                    return MPDeviceMode.Offline;
                }

                // A missing error code becomes an exception rather than a mode, so callers never
                // get a guess.
                if (device.ErrorCode == null) throw new HardwareTasksException(HardwareTasksErrorReason.Unknown, "Device.ErrorCode is null");
                log.Debug("Device.ErrorCode = " + device.ErrorCode.Value + "; " + device.HardwareId);

                if (device.ErrorCode.Value == 0)
                {
                    return MPDeviceMode.Online;
                }
                if ((device.ErrorCode.Value == 1) || (device.ErrorCode.Value == 25) || (device.ErrorCode.Value == 26))
                {
                    return MPDeviceMode.InstallInProgress;
                }

                // The device's IDs were taken from a known-device entry, so a match exists here;
                // if the configuration lists the same pair twice, the first entry is used.
                var knownDevice = config.GetKnownDevices().First(x => x.ProductId == device.ProductId && x.VendorId == device.VendorId);
                if ((knownDevice.SupportedOS == SupportedOS.Win10) && (Environment.OSVersion.Version.Major < 10))
                {
                    return MPDeviceMode.Unsupported;
                }

                return MPDeviceMode.Detected;
            }
            catch (HardwareTasksException ex)
            {
                log.Error("Exception:", ex); // log it, just in case it hasn't been thrown up (as self managed exception - rethrowing this would duplicate trace in log
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error("Exception:", ex);
                // Any non-domain failure, including a WMI error surfaced differently, reaches
                // callers only as reason Unknown with the original as inner exception.
                throw new HardwareTasksException(HardwareTasksErrorReason.Unknown, "Unexpected exception", ex);
            }
        }

        /// <summary>
        /// Installs the driver configured for the attached device and blocks until the installer
        /// process exits. Failures are reported as HardwareTasksException: DeviceDisconnected,
        /// DriverInstallFailed (no driver entry or nonzero exit code), DriverFileNotFound, or
        /// Unknown.
        /// </summary>
        public void InstallDriver()
        {
            try
            {
                var device = FindDevice();
                if (device == null)
                {
                    throw new HardwareTasksException(HardwareTasksErrorReason.DeviceDisconnected);
                }

                var knownDevice = config.GetKnownDevices().First(x => x.ProductId == device.ProductId && x.VendorId == device.VendorId);
                var deviceDriver = knownDevice.Driver;
                if (deviceDriver == null)
                {
                    log.Warn("No driver included");
                    throw new HardwareTasksException(HardwareTasksErrorReason.DriverInstallFailed, "Driver for this device is not included");
                }

                // An empty or missing Path yields null, and File.Exists(null) returns false, so
                // that case is reported as DriverFileNotFound.
                string driverPath = !String.IsNullOrEmpty(deviceDriver.Path) ? config.GetFullPath(deviceDriver.Path) : null;
                log.DebugFormat("Driver path: {0}", driverPath);

                if (!File.Exists(driverPath))
                {
                    log.Warn("Driver path not found");
                    throw new HardwareTasksException(HardwareTasksErrorReason.DriverFileNotFound);
                }

                if (deviceDriver.DriverType == DriverType.ExeFile)
                {
                    log.Debug("Install driver, EXE file");

                    using (var driverInstaller = new Process())
                    {
                        // The runas verb asks the shell to start the driver executable with
                        // elevated rights.
                        driverInstaller.StartInfo = new ProcessStartInfo()
                        {
                             FileName = driverPath,
                             Verb = "runas",
                        };
                        log.DebugFormat("Running {0}", driverPath);
                        driverInstaller.Start();
                        // WaitForExit has no timeout here, so this call waits as long as the
                        // installer runs.
                        driverInstaller.WaitForExit();

                        log.DebugFormat("Process exit code: {0}", driverInstaller.ExitCode);
                        if (driverInstaller.ExitCode != 0)
                        {
                            throw new HardwareTasksException(HardwareTasksErrorReason.DriverInstallFailed);
                        }
                    }
                }
                else if (deviceDriver.DriverType == DriverType.InfFile)
                {
                    log.Debug("Install driver, INF file");

                    const string actionInf = "inf";
                    // For a driver at C:\Drivers\My Dev.inf the arguments become: inf
                    // "C:\Drivers\My Dev.inf". The quotes keep a path with spaces as one argument.
                    string cmdLine = string.Format("{0} \"{1}\"", actionInf, driverPath);

                    using (var driverInstaller = new Process())
                    {
                        // The executable started is the assembly file that contains
                        // InstallDriverHelper. It runs as a separate elevated process, and its
                        // exit code decides success.
                        string installerLocation = GetInstallerLocation();

                        log.DebugFormat("Running installer: {0} {1}", installerLocation, cmdLine);

                        driverInstaller.StartInfo = new ProcessStartInfo(installerLocation, cmdLine)
                        {
                            Verb = "runas",
                        };
                        driverInstaller.Start();
                        driverInstaller.WaitForExit();

                        log.DebugFormat("Process exit code: {0}", driverInstaller.ExitCode);

                        if (driverInstaller.ExitCode != 0)
                        {
                            throw new HardwareTasksException(HardwareTasksErrorReason.DriverInstallFailed, "");
                        }
                    }
                }
                else
                {
                    // This plain Exception is caught just below and turned into reason Unknown.
                    throw new Exception("Unknown DriverType");
                }
            }
            catch (HardwareTasksException ex)
            {
                log.Error("Exception", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error("Exception", ex);
                throw new HardwareTasksException(HardwareTasksErrorReason.Unknown, "Unexpected exception", ex);
            }
        }

        /// <summary>
        /// Returns the vendor and product IDs of the attached known device, taken from the
        /// configured entry that matched. Throws DeviceDisconnected when none is attached.
        /// </summary>
        public ProductVendorIdPair GetHardwareId()
        {
            try
            {
                var device = FindDevice();
                if (device == null)
                {
                    throw new HardwareTasksException(HardwareTasksErrorReason.DeviceDisconnected);
                }

                var result = new ProductVendorIdPair()
                {
                    ProductId = device.ProductId,
                    VendorId = device.VendorId,
                };
                return result;
            }
            catch (HardwareTasksException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new HardwareTasksException(HardwareTasksErrorReason.Unknown, "Unexpected exception", ex);
            }
        }

        /// <summary>
        /// Runs both COM port lookups; a failure in either one is logged and swallowed so the other
        /// can still answer. The caption result wins over the registry result. For example, the
        /// caption "USB Serial Device (COM5)" returns COM5 even when the registry gives another
        /// name. If both lookups give null or empty, the method throws ComPortNotFound.
        /// </summary>
        public String GetAssociatedCOMPortName()
        {
            try
            {
                String assignedCOMPortUsingRegistry = null;
                String assignedCOMPortUsingDeviceName = null;

                var device = FindDevice();
                if (device == null)
                {
                    log.Error("Device not found. Device has been disconnected during process?");
                    throw new HardwareTasksException(HardwareTasksErrorReason.DeviceDisconnected);
                }

                try
                {
                    assignedCOMPortUsingRegistry = GetComPortUsingRegistry(device.VendorId, device.ProductId);
                }
                catch (Exception ex)
                {
                    log.Error("GetComPortUsingRegistry failed", ex);
                }
                
                try
                {
                    assignedCOMPortUsingDeviceName = GetComPortUsingDeviceName(device);
                }
                catch (Exception ex)
                {
                    log.Error("GetComPortUsingDeviceName failed", ex);
                }

                log.DebugFormat("GetComPortUsingRegistry: {0}", assignedCOMPortUsingRegistry);
                log.DebugFormat("GetComPortUsingDeviceName: {0}", assignedCOMPortUsingDeviceName);

                if (!String.IsNullOrEmpty(assignedCOMPortUsingDeviceName))
                {
                    return assignedCOMPortUsingDeviceName;
                }

                if (!String.IsNullOrEmpty(assignedCOMPortUsingRegistry))
                {
                    return assignedCOMPortUsingRegistry;
                }

                throw new HardwareTasksException(HardwareTasksErrorReason.ComPortNotFound);
            }
            catch (HardwareTasksException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new HardwareTasksException(HardwareTasksErrorReason.Unknown, "Unexpected exception", ex);
            }
        }

        private String GetInstallerLocation()
        {
            // Location is the full path of the loaded assembly file, which InstallDriver runs as
            // the INF installer.
            return Assembly.GetAssembly(typeof(InstallDriverHelper)).Location;
        }

        private string GetComPortUsingRegistry(int vendorId, int productId)
        {
            // For vendor 4660 and product 10 the pattern is ^VID_1234.PID_000A. The dot matches
            // any single separator, and the match ignores case.
            String pattern = String.Format("^VID_{0:X4}.PID_{1:X4}", vendorId, productId);
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);

            // Walks Enum\<enumerator>\<device>\<instance>\Device Parameters, checking only device
            // key names that match the pattern.
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
            {
                foreach (String enumeratorName in key.GetSubKeyNames())
                {
                    using (var enumeratorKey = key.OpenSubKey(enumeratorName))
                    {
                        foreach (String deviceName in enumeratorKey.GetSubKeyNames())
                        {
                            if (regex.Match(deviceName).Success)
                            {
                                using (var deviceKey = enumeratorKey.OpenSubKey(deviceName))
                                {
                                    foreach (String instanceName in deviceKey.GetSubKeyNames())
                                    {
                                        using (var instanceKey = deviceKey.OpenSubKey(instanceName))
                                        {
                                            using (var parametersKey = instanceKey.OpenSubKey("Device Parameters"))
                                            {
                                                // Returns the PortName of the first instance under the
                                                // first matching key, and the search ends there. A
                                                // missing Device Parameters key makes parametersKey null
                                                // and this method throws, which the caller logs before
                                                // it falls back.
                                                return (String)parametersKey.GetValue("PortName");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached only when no device key under any enumerator matches the pattern.
            return null;
        }

        /// <summary>
        /// Asks WMI once for each known device. Returns null when none is attached. Throws
        /// MoreThanOneDevice as soon as a second known device is found, even if its IDs differ from
        /// the first.
        /// </summary>
        private UsbDeviceInfo FindDevice()
        {
            UsbDeviceInfo result = null;
            foreach (KnownDevice knownDevice in config.GetKnownDevices())
            {
                UsbDeviceInfo deviceInfo = GetDevice(knownDevice.VendorId, knownDevice.ProductId);
                if (deviceInfo != null)
                {
                    if (result != null)
                    {
                        throw new HardwareTasksException(HardwareTasksErrorReason.MoreThanOneDevice);
                    }
                    else
                    {
                        result = deviceInfo;
                    }
                }
            }
            if (result == null)
            {
                log.Debug("Device not found");
            }
            else
            {
                log.Debug("Found: " + result.HardwareId);
            }
            return result;
        }

        private String GetComPortUsingDeviceName(UsbDeviceInfo deviceInfo)
        {
            // Captures the text inside the last parenthesised group at the end of the caption,
            // ignoring trailing whitespace. For example, "Serial (x) (COM3) " gives COM3.
            var regex = new Regex(@"\(([^\)]+)\)\s*$");
            var parsed = regex.Match(deviceInfo.Name);
            if (parsed == null) return null;
            // If the caption has no such group, the group value is an empty string, which the
            // caller treats as no result.
            return parsed.Groups[1].Value;
        }

        /// <summary>
        /// Returns null when no PnP entity matches. Throws MoreThanOneDeviceIdentical when more
        /// than one matches, and WmiError when WMI itself fails.
        /// </summary>
        private UsbDeviceInfo GetDevice(int vendorId, int productId)
        {
            try
            {
                // The % makes this a WQL LIKE prefix match. For vendor 4660 and product 10 the
                // prefix is 'USB\VID_1234&PID_000A%', so any device ID that starts with it
                // matches.
                String deviceId = String.Format(@"'USB\VID_{0:X4}&PID_{1:X4}%'", vendorId, productId);
                deviceId = deviceId.Replace(@"\", @"\\"); // Need to escape backslash characters for WMI query.
                String query = "Select * From Win32_PnPEntity Where DeviceID like " + deviceId;

                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    if (collection.Count == 0)
                    {
                        return null;
                    }

                    // Every entity whose DeviceID begins with the same prefix counts, so more than
                    // one matching entry is rejected rather than picking one.
                    if (collection.Count > 1)
                    {
                        throw new HardwareTasksException(HardwareTasksErrorReason.MoreThanOneDeviceIdentical, "More than one device with identical VendorId and ProductId. VendorId: " + vendorId + " ; ProductId: " + productId);
                    }

                    ManagementObject currentObject = collection.Cast<ManagementObject>().First();
                    // The caption becomes Name, which is later parsed for the COM port. The IDs
                    // are the requested ones, not read back from WMI.
                    var result = new UsbDeviceInfo()
                    {
                        ErrorCode = (uint?)currentObject["ConfigManagerErrorCode"],
                        Name = (String)currentObject["Caption"],

                        ProductId = productId,
                        Service = (String)currentObject["Service"],
                        VendorId = vendorId,
                    };
                    return result;
                }
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is translated here; other exceptions reach the public
                // method's catch and become reason Unknown.
                throw new HardwareTasksException(HardwareTasksErrorReason.WmiError, "Wmi error", ex);
            }
        }

        /// <summary>
        /// Holds what one WMI query returned for a single known device, together with the IDs used
        /// to find it.
        /// </summary>
        class UsbDeviceInfo
        {
            public int VendorId { get; set; }
            public int ProductId { get; set; }

            public String Name { get; set; }
            public String Service { get; set; }
            public UInt32? ErrorCode { get; set; }
            /// <summary>
            /// Gives readable text for a few ConfigManagerErrorCode values, and falls back to the
            /// raw number for any other code, such as "ConfigManagerErrorCode: 10".
            /// </summary>
            public String ErrorTranslated
            {
                get
                {
                    if (ErrorCode == null) return "ErrorCode is null";
                    if (ErrorCode == 0) return "OK";
                    if (ErrorCode == 1) return "Not configured correctly";
                    if (ErrorCode == 22) return "Device is disabled";
                    if (ErrorCode == 28) return "Device drivers are not installed";
                    if (ErrorCode == 31) return "Device is not working properly";
                    return "ConfigManagerErrorCode: " + ErrorCode.ToString();
                }
            }

            /// <summary>
            /// Shows the IDs in decimal, not hex, so product 10 and vendor 4660 appear as "PID: 10;
            /// VID: 4660".
            /// </summary>
            public String HardwareId
            {
                get
                {
                    return "PID: " + ProductId + "; VID: " + VendorId;
                }
            }
        }

    }
}
