using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MPUpdater.Properties
{
	[CompilerGenerated]
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.3.0.0")]
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default
		{
			get
			{
				return Settings.defaultInstance;
			}
		}

		[DebuggerNonUserCode]
		[UserScopedSetting]
		[DefaultSettingValue("3")]
		public int OsUpdateAllowedRequestCount
		{
			get
			{
				return (int)this["OsUpdateAllowedRequestCount"];
			}
			set
			{
				this["OsUpdateAllowedRequestCount"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		[DebuggerNonUserCode]
		public bool OsUpdateAgreement
		{
			get
			{
				return (bool)this["OsUpdateAgreement"];
			}
			set
			{
				this["OsUpdateAgreement"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		[DebuggerNonUserCode]
		public bool OsUpdatingInNextRun
		{
			get
			{
				return (bool)this["OsUpdatingInNextRun"];
			}
			set
			{
				this["OsUpdatingInNextRun"] = value;
			}
		}

		[DebuggerNonUserCode]
		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool WaitForRestartInNextRun
		{
			get
			{
				return (bool)this["WaitForRestartInNextRun"];
			}
			set
			{
				this["WaitForRestartInNextRun"] = value;
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("en")]
		public string ActualAppLang
		{
			get
			{
				return (string)this["ActualAppLang"];
			}
			set
			{
				this["ActualAppLang"] = value;
			}
		}

		private static Settings defaultInstance = (Settings)ApplicationSettingsBase.Synchronized(new Settings());
	}
}
