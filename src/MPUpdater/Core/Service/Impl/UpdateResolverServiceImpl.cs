/*
 * Works out which update, if any, a device should get by matching its serial number, vendor id and
 * product id against patterns in an XML device configuration, then reading the OS and firmware
 * versions listed for the matched device name. GetUpdateInfo drives the lookup: GetDeviceName
 * resolves the name, GetOsUpdateInfo and GetFirmwareInfo read the Version attributes, and an OS
 * update, when allowed and different, takes precedence over an app update. UnzipFromBytes unpacks
 * an update archive into uniquely named temp files and moves os_insp.dat and then param.dat.update
 * to the end of the returned list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using MPUpdater.Core.Service.API;

namespace MPUpdater.Core.Service.Impl
{
  public class UpdateResolverServiceImpl:IUpdateResolverService
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Supplies the device XML and controls whether OS updates are allowed and how many requests
    /// remain.
    /// </summary>
    private IConfiguration config;
    private IWnspDevice wnspDevice;

    public UpdateResolverServiceImpl(IConfiguration config, IWnspDevice wnspDevice)
    {
      this.config = config;
      this.wnspDevice = wnspDevice;
    }

    /// <summary>
    /// Returns UnknownDevice with a null name when no Product matches; configuration failures are
    /// translated into UpdateResolverException with a matching reason, and any other
    /// ConfigurationException reason is rethrown unchanged.
    /// </summary>
    public UpdateInfo GetUpdateInfo(DeviceInfo device)
    {
      try
      {
        var xDevicesConfig = config.GetDeviceConfigurationData();
        var name = this.GetDeviceName(device, xDevicesConfig);
        string version = null;
        var info = UpdateInfoType.UnknownDevice;

        if (!string.IsNullOrEmpty(name))
        {
          log.Debug("Device name: " + name);
          // The OS entry is looked up before CanOsUpdate is checked, so a device missing from
          // DeviceOsMap throws even when OS updates are disabled.
          this.GetOsUpdateInfo(name, xDevicesConfig, out version);
          if (config.CanOsUpdate() && !string.IsNullOrEmpty(version))
          {
            log.Debug("Old device OS version: " + device.OsVersion.ToString() + "; New device OS version: " + version);
            // Any string difference counts as an update, not only a newer version.
            if (version != device.OsVersion)
            {
              config.DecreaseOsUpdateRequestCount();
              info = UpdateInfoType.UpdateOsAvailable;
            }
          }
          // Still UnknownDevice here means no OS update was chosen, either because it is disabled
          // or because the versions are equal. The firmware version then replaces the OS version,
          // so the returned Version always belongs to the reported kind of update.
          if (info == UpdateInfoType.UnknownDevice)
          {
            version = null;
            this.GetFirmwareInfo(name, xDevicesConfig, out version);
            if (!string.IsNullOrEmpty(version))
            {
              log.Debug("Old app version: " + device.Version.ToString() + "; New app version: " + version);
              if (version == device.Version)
              {
                info = UpdateInfoType.AppUpToDate;
              }
              else
              {
                info = UpdateInfoType.UpdateAppAvailable;
              }
            }
          }
        }
        else
        {
          log.Debug("Device not found in xml config:");
        }

        var updateInfo = new UpdateInfo
        {
          DeviceName = name,
          Version = version,
          Info = info
        };
        // Swaps the internal name for the DisplayName from DeviceDetail. With no matching Device
        // the internal name is kept; a matching Device without DisplayName yields null.
        var xdevice = xDevicesConfig.Element("DeviceDetail").Elements("Device").FirstOrDefault(x => (string)x.Attribute("Name") == name);
        if (xdevice != null)
        {
          updateInfo.DeviceName = (string)xdevice.Attribute("DisplayName");
        }
        return updateInfo;
      }
      catch (ConfigurationException confEx)
      {
        if (confEx.Reason == ConfigurationErrorReason.HttpError)
        {
          throw new UpdateResolverException(UpdateResolverErrorReason.HttpError, "", confEx);
        }
        if (confEx.Reason == ConfigurationErrorReason.InvalidXml)
        {
          throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "", confEx);
        }
        if (confEx.Reason == ConfigurationErrorReason.NetworkError)
        {
          throw new UpdateResolverException(UpdateResolverErrorReason.NetworkError, "", confEx);
        }
        throw;
      }
    }

    /// <summary>
    /// Reads a counter from the file and writes back one more, returning the value read: a file
    /// holding 3 is rewritten to 4 and 3 is returned. An unreadable number writes and returns 99,
    /// and a missing file writes and returns 1.
    /// </summary>
    private int GetUpdateOsRequestCount(string fileName)
    {
      var count = 0;
      if (File.Exists(fileName))
      {
        var data = File.ReadAllText(fileName).Trim();
        if (int.TryParse(data, out count))
        {
          writeNumberToFile(count + 1);
        }
        else
        {
          writeNumberToFile(99);
          return 99;
        }
      }
      else
      {
        writeNumberToFile(1);
        return 1;
      }
      return count;
      
      void writeNumberToFile(int number)
      {
        using (var sw = new StreamWriter(fileName)) { sw.WriteLine(number); };
      }
    }

    /// <summary>
    /// Needs a FirmwaresMap element, otherwise First throws; the first Firmware whose Name equals
    /// the device name wins, and a missing entry, or a missing or empty Version, becomes a
    /// DataError.
    /// </summary>
    private void GetFirmwareInfo(string name, XElement devicesConfig, out string version)
    {
      var xFirmwaresMap = devicesConfig.Elements().First(x => x.Name == "FirmwaresMap");
      var xFirmware = xFirmwaresMap.Elements().Where(x => x.Name == "Firmware").FirstOrDefault(x => IsNameMatch(name, x));
      if (xFirmware == null)
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Missing firmware info for device with name: " + name);
      }

      var attrVersion = xFirmware.Attribute("Version");
      if (attrVersion == null)
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Missing attribute Version on element Firmware.");
      }
      if (string.IsNullOrEmpty(attrVersion.Value))
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Attribute Version on element Firmware is empty.");
      }
      version = attrVersion.Value;
    }

    /// <summary>
    /// Same lookup as GetFirmwareInfo, but in DeviceOsMap over OS elements.
    /// </summary>
    private void GetOsUpdateInfo(string name, XElement devicesConfig, out string osVersion)
    {
      var xOsMap = devicesConfig.Elements().First(x => x.Name == "DeviceOsMap");
      var xOs = xOsMap.Elements().Where(x => x.Name == "OS").FirstOrDefault(x => IsNameMatch(name, x));
      if (xOs == null)
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Missing os info for device with name: " + name);
      }
      var attrVersion = xOs.Attribute("Version");
      if (attrVersion == null)
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Missing attribute Version on element OS.");
      }
      if (string.IsNullOrEmpty(attrVersion.Value))
      {
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Invalid DeviceInfo.xml. Attribute Version on element OS is empty.");
      }
      osVersion = attrVersion.Value;
    }

    /// <summary>
    /// Case-sensitive exact comparison. Because FirstOrDefault stops at the first match, a nameless
    /// element only throws if the search reaches it.
    /// </summary>
    private bool IsNameMatch(string name, XElement element)
    {
      var xName = element.Attribute("Name");
      if (xName == null)
      {
        throw new Exception("Empty Name");
      }
      if (xName.Value == string.Empty)
      {
        throw new Exception("Empty Name");
      }
      return name == xName.Value;
    }

    /// <summary>
    /// Products are tried in document order and the first match wins, so more specific patterns
    /// must come before broader ones.
    /// </summary>
    private string GetDeviceName(DeviceInfo device, XElement devicesConfig)
    {
      var productsMap = devicesConfig.Elements("ProductsMap").First();
      var xDevice = productsMap.Elements().Where(x => x.Name == "Product").FirstOrDefault(x => IsMatch(device, x));
      return xDevice != null ? xDevice.Attribute("Name").Value : null;
    }

    /// <summary>
    /// An absent or empty attribute acts as a wildcard, so a Product with only a Name matches every
    /// device. A Product without Name throws and aborts the search.
    /// </summary>
    private bool IsMatch(DeviceInfo device, XElement element)
    {
      var serialNumber = element.Attribute("SerialNumber");
      var productId = element.Attribute("ProductId");
      var vendorId = element.Attribute("VendorId");
      var name = element.Attribute("Name");
      if ((name == null) || (name.Value == string.Empty))
      {
        throw new Exception("Empty Name attribute.");
      }

      var serialPattern = (serialNumber != null) ? serialNumber.Value : "";
      var vendorPattern = (vendorId != null) ? vendorId.Value : "";
      var productPattern = (productId != null) ? productId.Value : "";

      var anySerial = serialPattern == String.Empty;
      var anyVendor = vendorPattern == String.Empty;
      var anyProduct = productPattern == String.Empty;

      var serialRx = (serialPattern == String.Empty) ? null : new Regex(serialPattern);
      var vendorRx = (vendorPattern == String.Empty) ? null : new Regex(vendorPattern);
      var productRx = (productPattern == String.Empty) ? null : new Regex(productPattern);
      

      // Patterns are unanchored, so they match anywhere in the text. Ids are formatted as four
      // uppercase hex digits: VendorId 1027 becomes "0403", which both "^0403$" and "04" match.
      return ((anySerial || serialRx.IsMatch(device.SerialNumber))
             && (anyVendor || vendorRx.IsMatch(device.VendorId.ToString("X4")))
             && (anyProduct || productRx.IsMatch(device.ProductId.ToString("X4"))));
    }

    /// <summary>
    /// Entry names are kept as listed in the archive, with each entry's data written to its own
    /// temp file.
    /// </summary>
    public IUpdateFileItems UnzipFromBytes(byte[] fileSource)
    {
      var unzippedFiles = new List<UpdateFileItem>();
      try
      {
        using (Stream mem = new MemoryStream(fileSource))
        {
          using (var zipInputStream = new ZipInputStream(mem))
          {
            ZipEntry theEntry;

            while ((theEntry = zipInputStream.GetNextEntry()) != null)
            {
              // Directory parts are dropped and a GUID is appended, so equal names from different
              // folders or repeated calls get distinct temp files.
              var fileName = Path.GetFileName(theEntry.Name) + "_" + Guid.NewGuid();

              log.Debug("Unzip file: " + theEntry.Name);

              var buffer = new byte[4096];
              var fileNamePath = Path.Combine(Path.GetTempPath(), fileName);
              unzippedFiles.Add(new UpdateFileItem(theEntry.Name, fileNamePath));

              using (var streamWriter = File.Create(Path.Combine(Path.GetTempPath(), fileName)))
              {
                // Copies the current entry's data only, through the shared 4096-byte buffer.
                StreamUtils.Copy(zipInputStream, streamWriter, buffer);
              }
            }

            // TakeWhile's count is the index of os_insp.dat, or the list length when it is absent,
            // so nothing moves when it is missing or already last. Example: [a, os_insp.dat, b]
            // gives 1 < 2, resulting in [a, b, os_insp.dat].
            int processed = unzippedFiles.TakeWhile(x => x.Name != "os_insp.dat").Count();
            if (processed < (unzippedFiles.Count - 1))
            {
              UpdateFileItem osFile = unzippedFiles[processed];
              unzippedFiles.RemoveAt(processed);
              unzippedFiles.Add(osFile);  
            }

            // Runs after the OS move, so when both files exist param.dat.update ends up last:
            // [param.dat.update, os_insp.dat, x] becomes [param.dat.update, x, os_insp.dat], then
            // [x, os_insp.dat, param.dat.update].
            processed = unzippedFiles.TakeWhile(x => x.Name != "param.dat.update").Count();
            if (processed < (unzippedFiles.Count - 1))
            {
              UpdateFileItem paramFile = unzippedFiles[processed];
              unzippedFiles.RemoveAt(processed);
              unzippedFiles.Add(paramFile);
            }

            return new UpdateFileItems(unzippedFiles);
          }
        }
      }
      catch (WebException webEx)
      {
        // An HTTP protocol error maps to HttpError; every other web failure maps to NetworkError.
        if (webEx.Status == WebExceptionStatus.ProtocolError)
        {
          throw new UpdateResolverException(UpdateResolverErrorReason.HttpError, "Cannot download firmware", webEx);
        }
        else
        {
          throw new UpdateResolverException(UpdateResolverErrorReason.NetworkError, "Cannot download firmware", webEx);
        }
      }
      catch (SharpZipBaseException zipEx)
      {
        // A corrupt or unreadable archive is reported as a data problem.
        throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Cannot open ZIP file", zipEx);
      }
      catch (IOException ioEx)
      {
        // Failures writing the temp files surface as FilesystemError.
        throw new UpdateResolverException(UpdateResolverErrorReason.FilesystemError, "Cannot create temp file", ioEx);
      }
    }
  }
}
