using System.Globalization;
using System.Reflection;
using MelleTro.Core.Global.Utils;

namespace MPUpdater.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	public class Resources
	{
		internal Resources()
		{
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static SingleAssemblyResourceManager ResourceManager
		{
			get
			{
				if (Resources.resourceMan == null)
				{
					Resources.resourceMan = new SingleAssemblyResourceManager("MPUpdater.Properties.Resources", typeof(Resources).Assembly);
				}
				return Resources.resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		public static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return Resources.resourceCulture;
			}
			set
			{
				Resources.resourceCulture = value;
			}
		}

		public static byte[] APP_UPDATE_CASTLES_MP200
		{
			get
			{
				return (byte[])Resources.ResourceManager.GetObject("APP_UPDATE_CASTLES_MP200", Resources.resourceCulture);
			}
		}

		public static string AppConfig
		{
			get
			{
				return Resources.ResourceManager.GetString("AppConfig", Resources.resourceCulture);
			}
		}

		public static string Bank_Name
		{
			get
			{
				return Resources.ResourceManager.GetString("Bank_Name", Resources.resourceCulture);
			}
		}

		public static string Btn_Cancel
		{
			get
			{
				return Resources.ResourceManager.GetString("Btn_Cancel", Resources.resourceCulture);
			}
		}

		public static string Btn_Continue
		{
			get
			{
				return Resources.ResourceManager.GetString("Btn_Continue", Resources.resourceCulture);
			}
		}

		public static string Btn_Done
		{
			get
			{
				return Resources.ResourceManager.GetString("Btn_Done", Resources.resourceCulture);
			}
		}

		public static string Btn_Retry
		{
			get
			{
				return Resources.ResourceManager.GetString("Btn_Retry", Resources.resourceCulture);
			}
		}

		public static string Btn_StartUpdate
		{
			get
			{
				return Resources.ResourceManager.GetString("Btn_StartUpdate", Resources.resourceCulture);
			}
		}

		public static string Chkbox_UpdateConsent
		{
			get
			{
				return Resources.ResourceManager.GetString("Chkbox_UpdateConsent", Resources.resourceCulture);
			}
		}

		public static string Connect_Connected
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_Connected", Resources.resourceCulture);
			}
		}

		public static string Connect_ConnectingDevice
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_ConnectingDevice", Resources.resourceCulture);
			}
		}

		public static string Connect_DeviceDetected
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_DeviceDetected", Resources.resourceCulture);
			}
		}

		public static string Connect_InstallDriver
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_InstallDriver", Resources.resourceCulture);
			}
		}

		public static string Connect_PlugDevice
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_PlugDevice", Resources.resourceCulture);
			}
		}

		public static string Connect_ScanningDevice
		{
			get
			{
				return Resources.ResourceManager.GetString("Connect_ScanningDevice", Resources.resourceCulture);
			}
		}

		public static string DeviceConfig
		{
			get
			{
				return Resources.ResourceManager.GetString("DeviceConfig", Resources.resourceCulture);
			}
		}

		public static byte[] DriverSource
		{
			get
			{
				return (byte[])Resources.ResourceManager.GetObject("DriverSource", Resources.resourceCulture);
			}
		}

		public static global::System.Drawing.Bitmap flag_cz
		{
			get
			{
				return (global::System.Drawing.Bitmap)Resources.ResourceManager.GetObject("flag_cz", Resources.resourceCulture);
			}
		}

		public static global::System.Drawing.Bitmap flag_gb
		{
			get
			{
				return (global::System.Drawing.Bitmap)Resources.ResourceManager.GetObject("flag_gb", Resources.resourceCulture);
			}
		}

		public static global::System.Drawing.Bitmap flag_nl
		{
			get
			{
				return (global::System.Drawing.Bitmap)Resources.ResourceManager.GetObject("flag_nl", Resources.resourceCulture);
			}
		}

		public static string Lbl_DeviceName
		{
			get
			{
				return Resources.ResourceManager.GetString("Lbl_DeviceName", Resources.resourceCulture);
			}
		}

		public static string Lbl_Serial
		{
			get
			{
				return Resources.ResourceManager.GetString("Lbl_Serial", Resources.resourceCulture);
			}
		}

		public static string MainWindowTitle
		{
			get
			{
				return Resources.ResourceManager.GetString("MainWindowTitle", Resources.resourceCulture);
			}
		}

		public static string Msg_Cancel
		{
			get
			{
				return Resources.ResourceManager.GetString("Msg_Cancel", Resources.resourceCulture);
			}
		}

		public static string Msg_ConfirmExit
		{
			get
			{
				return Resources.ResourceManager.GetString("Msg_ConfirmExit", Resources.resourceCulture);
			}
		}

		public static string Msg_Intro
		{
			get
			{
				return Resources.ResourceManager.GetString("Msg_Intro", Resources.resourceCulture);
			}
		}

		public static string Msg_No
		{
			get
			{
				return Resources.ResourceManager.GetString("Msg_No", Resources.resourceCulture);
			}
		}

		public static string Msg_Yes
		{
			get
			{
				return Resources.ResourceManager.GetString("Msg_Yes", Resources.resourceCulture);
			}
		}

		public static string msgDeviceName
		{
			get
			{
				return Resources.ResourceManager.GetString("msgDeviceName", Resources.resourceCulture);
			}
		}

		public static byte[] OS_KEY_CASTLES_MP200
		{
			get
			{
				return (byte[])Resources.ResourceManager.GetObject("OS_KEY_CASTLES_MP200", Resources.resourceCulture);
			}
		}

		public static byte[] OS_UPDATE_CASTLES_MP200
		{
			get
			{
				return (byte[])Resources.ResourceManager.GetObject("OS_UPDATE_CASTLES_MP200", Resources.resourceCulture);
			}
		}

		public static string Result_Cancelled
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_Cancelled", Resources.resourceCulture);
			}
		}

		public static string Result_Failed
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_Failed", Resources.resourceCulture);
			}
		}

		public static string Result_Succeeded
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_Succeeded", Resources.resourceCulture);
			}
		}

		public static string Result_TerminalRestartAsk
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_TerminalRestartAsk", Resources.resourceCulture);
			}
		}

		public static string Result_TerminalRestartWait
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_TerminalRestartWait", Resources.resourceCulture);
			}
		}

		public static string Result_Unsupported
		{
			get
			{
				return Resources.ResourceManager.GetString("Result_Unsupported", Resources.resourceCulture);
			}
		}

		public static string Update_Downloading
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_Downloading", Resources.resourceCulture);
			}
		}

		public static string Update_NoUpdateNeeded
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_NoUpdateNeeded", Resources.resourceCulture);
			}
		}

		public static string Update_OnlineUpdateLookup
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_OnlineUpdateLookup", Resources.resourceCulture);
			}
		}

		public static string Update_OsUpdating
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_OsUpdating", Resources.resourceCulture);
			}
		}

		public static string Update_Progress
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_Progress", Resources.resourceCulture);
			}
		}

		public static string Update_ReadingStatus
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_ReadingStatus", Resources.resourceCulture);
			}
		}

		public static string Update_Reconnect
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_Reconnect", Resources.resourceCulture);
			}
		}

		public static string Update_Reconnect_Caption
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_Reconnect_Caption", Resources.resourceCulture);
			}
		}

		public static string Update_Reinstall
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_Reinstall", Resources.resourceCulture);
			}
		}

		public static string Update_UpdateAvailable
		{
			get
			{
				return Resources.ResourceManager.GetString("Update_UpdateAvailable", Resources.resourceCulture);
			}
		}

		private static SingleAssemblyResourceManager resourceMan;

		private static CultureInfo resourceCulture;
	}
}
