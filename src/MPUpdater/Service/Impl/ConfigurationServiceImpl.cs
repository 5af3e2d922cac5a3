using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using MPUpdater.Core.Service.API;
using MPUpdater.Properties;

namespace MPUpdater.Service.Impl
{
	internal class ConfigurationServiceImpl : IConfiguration
	{
		public ConfigurationServiceImpl()
		{
			string xCfg = Resources.AppConfig;
			this.xeConfiguration = XDocument.Parse(xCfg).Root;
			XElement xSettings = this.xeConfiguration.Element("settings");
			// ToDictionary throws on a repeated or missing key attribute. A missing settings
			// element leaves an empty dictionary instead.
			this.settings = ((xSettings == null) ? null : xSettings.Elements("item").ToDictionary((XElement x) => (string)x.Attribute("key"), (XElement x) => (string)x));
			bool flag = this.settings == null;
			if (flag)
			{
				this.settings = new Dictionary<string, string>();
			}
			// The Lazy caches the deferred query, not its results. Each enumeration of
			// GetKnownDevices reparses the devices and extracts the driver archive into a fresh
			// temp folder.
			this.knownDevices = new Lazy<IEnumerable<KnownDevice>>(() => this.ParseKnownDevices());
		}

		public XElement GetDeviceConfigurationData()
		{
			try
			{
				// Parsed anew on every call. Malformed XML surfaces as a ConfigurationException
				// with reason InvalidXml.
				XDocument xd = XDocument.Parse(Resources.DeviceConfig);
				return xd.Root;
			}
			catch (XmlException ex)
			{
				throw new ConfigurationException(ConfigurationErrorReason.InvalidXml, "Cannot parse device configuration xml.", ex);
			}
		}

		public ProcessLaunchMode GetLaunchMode()
		{
			// Anything other than a ProcessLaunchMode, including no entry at all, means Initial.
			object val = Application.Current.Properties["mode"];
			bool flag = val is ProcessLaunchMode;
			ProcessLaunchMode result;
			if (flag)
			{
				result = (ProcessLaunchMode)val;
			}
			else
			{
				result = ProcessLaunchMode.Initial;
			}
			return result;
		}

		public IList<ISupportedUILanguage> GetSupportedLanguages()
		{
			// Requires a languages element. Each entry wraps its node and reads its attributes on
			// access.
			IList<ISupportedUILanguage> ret = (from x in this.xeConfiguration.Element("languages").Elements("language")
			select new ConfigurationServiceImpl.SupportedUILanguage(x)).ToList<ISupportedUILanguage>();
			return ret;
		}

		public bool CanOsUpdate()
		{
			bool ret = Settings.Default.OsUpdateAllowedRequestCount > 0;
			return ret;
		}

		public void DecreaseOsUpdateRequestCount()
		{
			// Floors at zero, so the count never goes negative. From the default of 3, CanOsUpdate
			// turns false after three calls.
			bool flag = Settings.Default.OsUpdateAllowedRequestCount > 0;
			if (flag)
			{
				Settings @default = Settings.Default;
				int osUpdateAllowedRequestCount = @default.OsUpdateAllowedRequestCount;
				@default.OsUpdateAllowedRequestCount = osUpdateAllowedRequestCount - 1;
				Settings.Default.Save();
			}
		}

		public void SetOsUpdateAgreement()
		{
			// These setters save at once, so the value is already persisted if the process ends
			// before a normal exit.
			Settings.Default.OsUpdateAgreement = true;
			Settings.Default.Save();
		}

		public bool GetOsUpdateAgreement()
		{
			bool ret = Settings.Default.OsUpdateAgreement;
			return ret;
		}

		public void SetOsUpdateInNextRun(bool state)
		{
			Settings.Default.OsUpdatingInNextRun = state;
			Settings.Default.Save();
		}

		public void SetWaitForRestartInNextRun(bool state)
		{
			Settings.Default.WaitForRestartInNextRun = state;
			Settings.Default.Save();
		}

		public bool IsOsUpdating()
		{
			bool ret = Settings.Default.OsUpdatingInNextRun;
			return ret;
		}

		public bool IsWaitingForRestart()
		{
			bool ret = Settings.Default.WaitForRestartInNextRun;
			return ret;
		}

		public void ResetAppSettings()
		{
			// Mirrors the DefaultSettingValue attributes declared in Settings.
			Settings.Default.OsUpdateAllowedRequestCount = 3;
			Settings.Default.OsUpdateAgreement = false;
			Settings.Default.OsUpdatingInNextRun = false;
			Settings.Default.WaitForRestartInNextRun = false;
			Settings.Default.Save();
		}

		private IEnumerable<KnownDevice> ParseKnownDevices()
		{
			IEnumerable<KnownDevice> ret = from x in this.xeConfiguration.Element("devices").Elements("device")
			select new KnownDevice
			{
				// Hex without a 0x prefix, e.g. "1A2B" gives 6699. Enum.Parse below is
				// case-sensitive and throws on an unknown name.
				VendorId = int.Parse((string)x.Attribute("vid"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				ProductId = int.Parse((string)x.Attribute("pid"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				SupportedOS = (SupportedOS)Enum.Parse(typeof(SupportedOS), (string)x.Attribute("supportedOs")),
				Driver = new DriverInfo
				{
					DriverType = (DriverType)Enum.Parse(typeof(DriverType), (string)x.Attribute("driverType")),
					Path = this.GetDriverFilePath((string)x.Attribute("driverPath"), Resources.DriverSource)
				}
			};
			return ret;
		}

		public IEnumerable<KnownDevice> GetKnownDevices()
		{
			IEnumerable<KnownDevice> ret = this.knownDevices.Value;
			return ret;
		}

		public string GetFullPath(string path)
		{
			// Path.Combine returns an absolute path unchanged; a relative one resolves against the
			// application folder, not the working directory.
			string basePath = AppDomain.CurrentDomain.BaseDirectory;
			string ret = Path.Combine(basePath, path);
			return ret;
		}

		private string GetDriverFilePath(string fileName, byte[] fileSource)
		{
			// No driverPath means no driver file, and null is returned without touching the
			// archive.
			bool flag = string.IsNullOrEmpty(fileName);
			string result;
			if (flag)
			{
				result = null;
			}
			else
			{
				string ret = null;
				try
				{
					// A GUID-named folder per call keeps repeated extractions from sharing files.
					string tempDir = Path.Combine(Path.GetTempPath(), "Driver_" + Guid.NewGuid().ToString());
					using (Stream mem = new MemoryStream(fileSource))
					{
						ZipInputStream zipStream = new ZipInputStream(mem);
						ZipEntry file;
						while ((file = zipStream.GetNextEntry()) != null)
						{
							// The folder is created only once the archive yields an entry, so an
							// empty archive leaves no folder and returns null.
							bool flag2 = !Directory.Exists(tempDir);
							if (flag2)
							{
								Directory.CreateDirectory(tempDir);
							}
							// Folders inside the archive are flattened, so entries with the same
							// file name overwrite each other. The match below still uses the full
							// entry name.
							string fileNameOnly = Path.GetFileName(file.Name);
							ConfigurationServiceImpl.log.Debug("Unzip file: " + file.Name);
							byte[] buffer = new byte[4096];
							string dst = Path.Combine(tempDir, fileNameOnly);
							using (FileStream outfile = File.Create(dst))
							{
								StreamUtils.Copy(zipStream, outfile, buffer);
							}
							// If no entry name equals fileName exactly, the result stays null.
							bool flag3 = file.Name == fileName;
							if (flag3)
							{
								ret = dst;
							}
						}
					}
					result = ret;
				}
				catch (SharpZipBaseException ex)
				{
					// Corrupt archive data and filesystem failures both surface as
					// UpdateResolverException, told apart by reason.
					throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Cannot open ZIP file", ex);
				}
				catch (IOException ex2)
				{
					throw new UpdateResolverException(UpdateResolverErrorReason.FilesystemError, "Cannot create temp file", ex2);
				}
			}
			return result;
		}

		private readonly IDictionary<string, string> settings;

		private Lazy<IEnumerable<KnownDevice>> knownDevices;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private XElement xeConfiguration;

		private class SupportedUILanguage : ISupportedUILanguage
		{
			public SupportedUILanguage(XElement langNode)
			{
				this.langNode = langNode;
			}

			public string CultureCode
			{
				get
				{
					// A missing attribute yields null rather than an exception.
					string ret = (string)this.langNode.Attribute("locale");
					return ret;
				}
			}

			public string IconResource
			{
				get
				{
					string ret = (string)this.langNode.Attribute("img");
					return ret;
				}
			}

			public string IntroText
			{
				get
				{
					string ret = (string)this.langNode.Attribute("caption");
					return ret;
				}
			}

			private XElement langNode;
		}
	}
}
