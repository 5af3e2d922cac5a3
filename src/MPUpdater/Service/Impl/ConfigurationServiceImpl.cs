/*
 * Serves configuration from two sources. XML embedded as resources supplies settings, UI
 * languages, known USB devices and device data. Per-user persisted settings hold the OS-update
 * agreement, the remaining number of OS-update requests, and flags carried into the next run. The
 * known-device query is created only when GetKnownDevices is first called. Evaluating it unpacks
 * the embedded driver ZIP into a new temp folder for each device that names a driver path. Every
 * method that changes a user setting saves at once, so the value survives a process restart.
 */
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
			this.xeConfiguration = XDocument.Parse(Resources.AppConfig).Root;
			XElement xSettings = this.xeConfiguration.Element("settings");
			// Builds a key-to-text map from settings/item nodes. A duplicate or missing key
			// attribute makes ToDictionary throw, and a missing settings element leaves the map
			// empty.
			this.settings = ((xSettings == null) ? null : xSettings.Elements("item").ToDictionary(x => (string)x.Attribute("key"), x => (string)x));
			if (this.settings == null)
			{
				this.settings = new Dictionary<string, string>();
			}
			// Deferred so that the device XML and the driver ZIP are not touched until known
			// devices are first requested.
			this.knownDevices = new Lazy<IEnumerable<KnownDevice>>(() => this.ParseKnownDevices());
		}

		public XElement GetDeviceConfigurationData()
		{
			try
			{
				// The XML is parsed again on every call. Malformed XML is reported as a
				// ConfigurationException with reason InvalidXml.
				return XDocument.Parse(Resources.DeviceConfig).Root;
			}
			catch (XmlException ex)
			{
				throw new ConfigurationException(ConfigurationErrorReason.InvalidXml, "Cannot parse device configuration xml.", ex);
			}
		}

		public ProcessLaunchMode GetLaunchMode()
		{
			// The mode comes from application-wide properties. If it is absent or of another type,
			// the result falls back to Initial.
			object val = Application.Current.Properties["mode"];
			if (val is ProcessLaunchMode)
			{
				return (ProcessLaunchMode)val;
			}
			return ProcessLaunchMode.Initial;
		}

		public IList<ISupportedUILanguage> GetSupportedLanguages()
		{
			// Each language node is wrapped rather than copied, so its attributes are read on
			// access. If the languages element is missing, a NullReferenceException is thrown.
			return (from x in this.xeConfiguration.Element("languages").Elements("language")
			select new SupportedUILanguage(x)).ToList<ISupportedUILanguage>();
		}

		public bool CanOsUpdate()
		{
			// The count defaults to 3. After three decrements this returns false until
			// ResetAppSettings restores the count.
			return Settings.Default.OsUpdateAllowedRequestCount > 0;
		}

		public void DecreaseOsUpdateRequestCount()
		{
			// Keeps the count from dropping below zero and skips the save when nothing changed.
			if (Settings.Default.OsUpdateAllowedRequestCount > 0)
			{
				Settings.Default.OsUpdateAllowedRequestCount--;
				Settings.Default.Save();
			}
		}

		public void SetOsUpdateAgreement()
		{
			Settings.Default.OsUpdateAgreement = true;
			Settings.Default.Save();
		}

		public bool GetOsUpdateAgreement()
		{
			return Settings.Default.OsUpdateAgreement;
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
			return Settings.Default.OsUpdatingInNextRun;
		}

		public bool IsWaitingForRestart()
		{
			return Settings.Default.WaitForRestartInNextRun;
		}

		public void ResetAppSettings()
		{
			// Restores the declared defaults. ActualAppLang is not reset, so the chosen UI
			// language survives.
			Settings.Default.OsUpdateAllowedRequestCount = 3;
			Settings.Default.OsUpdateAgreement = false;
			Settings.Default.OsUpdatingInNextRun = false;
			Settings.Default.WaitForRestartInNextRun = false;
			Settings.Default.Save();
		}

		private IEnumerable<KnownDevice> ParseKnownDevices()
		{
			return from x in this.xeConfiguration.Element("devices").Elements("device")
			select new KnownDevice
			{
				// vid and pid are hexadecimal text, so "0A1F" parses to 2591. The supportedOs and
				// driverType values must match enum member names exactly, or Enum.Parse throws.
				VendorId = int.Parse((string)x.Attribute("vid"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				ProductId = int.Parse((string)x.Attribute("pid"), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				SupportedOS = (SupportedOS)Enum.Parse(typeof(SupportedOS), (string)x.Attribute("supportedOs")),
				Driver = new DriverInfo
				{
					DriverType = (DriverType)Enum.Parse(typeof(DriverType), (string)x.Attribute("driverType")),
					Path = this.GetDriverFilePath((string)x.Attribute("driverPath"), Resources.DriverSource)
				}
			};
		}

		public IEnumerable<KnownDevice> GetKnownDevices()
		{
			return this.knownDevices.Value;
		}

		public string GetFullPath(string path)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
		}

		/// <summary>
		/// Unpacks every entry of the ZIP into one new temp folder. It returns the unpacked path of
		/// the entry whose full name equals fileName, or null if fileName is empty or no entry
		/// matches.
		/// </summary>
		private string GetDriverFilePath(string fileName, byte[] fileSource)
		{
			string result;
			if (string.IsNullOrEmpty(fileName))
			{
				result = null;
			}
			else
			{
				result = null;
				try
				{
					string tempDir = Path.Combine(Path.GetTempPath(), "Driver_" + Guid.NewGuid());
					using (Stream mem = new MemoryStream(fileSource))
					{
						ZipInputStream zipStream = new ZipInputStream(mem);
						ZipEntry file;
						while ((file = zipStream.GetNextEntry()) != null)
						{
							// The folder is created only when a first entry exists, so an empty
							// archive creates no folder.
							if (!Directory.Exists(tempDir))
							{
								Directory.CreateDirectory(tempDir);
							}
							// Only the file-name part is kept, so the unpacked files sit flat in
							// one folder. The match below still compares the full entry name.
							string fileNameOnly = Path.GetFileName(file.Name);
							log.Debug("Unzip file: " + file.Name);
							byte[] buffer = new byte[4096];
							string dst = Path.Combine(tempDir, fileNameOnly);
							using (FileStream outfile = File.Create(dst))
							{
								StreamUtils.Copy(zipStream, outfile, buffer);
							}
							// fileName must include any folder part of the archive path, because
							// the comparison uses file.Name.
							if (file.Name == fileName)
							{
								result = dst;
							}
						}
					}
				}
				catch (SharpZipBaseException ex)
				{
					// ZIP format errors and file-system errors are rethrown as
					// UpdateResolverException with DataError or FilesystemError respectively.
					throw new UpdateResolverException(UpdateResolverErrorReason.DataError, "Cannot open ZIP file", ex);
				}
				catch (IOException ex)
				{
					throw new UpdateResolverException(UpdateResolverErrorReason.FilesystemError, "Cannot create temp file", ex);
				}
			}
			return result;
		}

		private readonly IDictionary<string, string> settings;

		private Lazy<IEnumerable<KnownDevice>> knownDevices;

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private XElement xeConfiguration;

		/// <summary>
		/// Read-only view of one language node through its locale, img and caption attributes. An
		/// absent attribute reads as null.
		/// </summary>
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
					return (string)this.langNode.Attribute("locale");
				}
			}

			public string IconResource
			{
				get
				{
					return (string)this.langNode.Attribute("img");
				}
			}

			public string IntroText
			{
				get
				{
					return (string)this.langNode.Attribute("caption");
				}
			}

			private XElement langNode;
		}
	}
}
