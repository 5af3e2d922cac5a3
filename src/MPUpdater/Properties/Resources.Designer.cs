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
				bool flag = Resources.resourceMan == null;
				if (flag)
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
				object obj = Resources.ResourceManager.GetObject("APP_UPDATE_CASTLES_MP200", Resources.resourceCulture);
				return (byte[])obj;
			}
		}

		public static string AppConfig
		{
			get
			{
				string text = Resources.ResourceManager.GetString("AppConfig", Resources.resourceCulture);
				return text;
			}
		}

		public static string Bank_Name
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Bank_Name", Resources.resourceCulture);
				return text;
			}
		}

		public static string Btn_Cancel
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Btn_Cancel", Resources.resourceCulture);
				return text;
			}
		}

		public static string Btn_Continue
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Btn_Continue", Resources.resourceCulture);
				return text;
			}
		}

		public static string Btn_Done
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Btn_Done", Resources.resourceCulture);
				return text;
			}
		}

		public static string Btn_Retry
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Btn_Retry", Resources.resourceCulture);
				return text;
			}
		}

		public static string Btn_StartUpdate
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Btn_StartUpdate", Resources.resourceCulture);
				return text;
			}
		}

		public static string Chkbox_UpdateConsent
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Chkbox_UpdateConsent", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_Connected
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_Connected", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_ConnectingDevice
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_ConnectingDevice", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_DeviceDetected
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_DeviceDetected", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_InstallDriver
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_InstallDriver", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_PlugDevice
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_PlugDevice", Resources.resourceCulture);
				return text;
			}
		}

		public static string Connect_ScanningDevice
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Connect_ScanningDevice", Resources.resourceCulture);
				return text;
			}
		}

		public static string DeviceConfig
		{
			get
			{
				string text = Resources.ResourceManager.GetString("DeviceConfig", Resources.resourceCulture);
				return text;
			}
		}

		public static byte[] DriverSource
		{
			get
			{
				object obj = Resources.ResourceManager.GetObject("DriverSource", Resources.resourceCulture);
				return (byte[])obj;
			}
		}

		public static global::System.Drawing.Bitmap flag_cz
		{
			get
			{
				object @object = Resources.ResourceManager.GetObject("flag_cz", Resources.resourceCulture);
				return (global::System.Drawing.Bitmap)@object;
			}
		}

		public static global::System.Drawing.Bitmap flag_gb
		{
			get
			{
				object @object = Resources.ResourceManager.GetObject("flag_gb", Resources.resourceCulture);
				return (global::System.Drawing.Bitmap)@object;
			}
		}

		public static global::System.Drawing.Bitmap flag_nl
		{
			get
			{
				object @object = Resources.ResourceManager.GetObject("flag_nl", Resources.resourceCulture);
				return (global::System.Drawing.Bitmap)@object;
			}
		}

		public static string Lbl_DeviceName
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Lbl_DeviceName", Resources.resourceCulture);
				return text;
			}
		}

		public static string Lbl_Serial
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Lbl_Serial", Resources.resourceCulture);
				return text;
			}
		}

		public static string MainWindowTitle
		{
			get
			{
				string text = Resources.ResourceManager.GetString("MainWindowTitle", Resources.resourceCulture);
				return text;
			}
		}

		public static string Msg_Cancel
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Msg_Cancel", Resources.resourceCulture);
				return text;
			}
		}

		public static string Msg_ConfirmExit
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Msg_ConfirmExit", Resources.resourceCulture);
				return text;
			}
		}

		public static string Msg_Intro
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Msg_Intro", Resources.resourceCulture);
				return text;
			}
		}

		public static string Msg_No
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Msg_No", Resources.resourceCulture);
				return text;
			}
		}

		public static string Msg_Yes
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Msg_Yes", Resources.resourceCulture);
				return text;
			}
		}

		public static string msgDeviceName
		{
			get
			{
				string text = Resources.ResourceManager.GetString("msgDeviceName", Resources.resourceCulture);
				return text;
			}
		}

		public static byte[] OS_KEY_CASTLES_MP200
		{
			get
			{
				object obj = Resources.ResourceManager.GetObject("OS_KEY_CASTLES_MP200", Resources.resourceCulture);
				return (byte[])obj;
			}
		}

		public static byte[] OS_UPDATE_CASTLES_MP200
		{
			get
			{
				object obj = Resources.ResourceManager.GetObject("OS_UPDATE_CASTLES_MP200", Resources.resourceCulture);
				return (byte[])obj;
			}
		}

		public static string Result_Cancelled
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_Cancelled", Resources.resourceCulture);
				return text;
			}
		}

		public static string Result_Failed
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_Failed", Resources.resourceCulture);
				return text;
			}
		}

		public static string Result_Succeeded
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_Succeeded", Resources.resourceCulture);
				return text;
			}
		}

		public static string Result_TerminalRestartAsk
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_TerminalRestartAsk", Resources.resourceCulture);
				return text;
			}
		}

		public static string Result_TerminalRestartWait
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_TerminalRestartWait", Resources.resourceCulture);
				return text;
			}
		}

		public static string Result_Unsupported
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Result_Unsupported", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_Downloading
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_Downloading", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_NoUpdateNeeded
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_NoUpdateNeeded", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_OnlineUpdateLookup
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_OnlineUpdateLookup", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_OsUpdating
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_OsUpdating", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_Progress
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_Progress", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_ReadingStatus
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_ReadingStatus", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_Reconnect
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_Reconnect", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_Reconnect_Caption
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_Reconnect_Caption", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_Reinstall
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_Reinstall", Resources.resourceCulture);
				return text;
			}
		}

		public static string Update_UpdateAvailable
		{
			get
			{
				string text = Resources.ResourceManager.GetString("Update_UpdateAvailable", Resources.resourceCulture);
				return text;
			}
		}

		private static SingleAssemblyResourceManager resourceMan;

		private static CultureInfo resourceCulture;
	}
}
