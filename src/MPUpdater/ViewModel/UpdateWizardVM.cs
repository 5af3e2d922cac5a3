/*
 * Keeps the wizard's status icon in step with the current stage and passes stage outcomes to
 * navigation callbacks. The icon is rebuilt when DisplayedImage changes, or when RealImageBytes
 * changes while the real image is shown. It comes either from the supplied bytes or from an icon
 * packed in the assembly. Run must be called before any Do method, because it stores the event
 * sink they all use to navigate to the connect, update or results page.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MPUpdater.Core.Service.API;
using MPUpdater.Service;

namespace MPUpdater.ViewModel
{
	public class UpdateWizardVM : ViewModelBase
	{
		public UpdateWizardVM(IConfiguration config)
		{
			this.config = config;
			// Builds the icon for the initial ConnectDevice stage, so the view has an image before
			// any stage change.
			this.UpdateIconSource();
		}

		public void ResetAppSettings()
		{
			this.config.ResetAppSettings();
		}

		public DisplayedImageEnum DisplayedImage
		{
			get
			{
				return this.displayedImage;
			}
			set
			{
				// The icon is rebuilt only when SetValue reports a change.
				if (base.SetValue(value, ref this.displayedImage, () => this.DisplayedImage))
				{
					this.UpdateIconSource();
				}
			}
		}

		public byte[] RealImageBytes
		{
			get
			{
				return this.realImageBytes;
			}
			set
			{
				bool changed = base.SetValue(value, ref this.realImageBytes, () => this.RealImageBytes);
				// New bytes only take effect immediately while the real image is displayed.
				// Otherwise they are stored until DisplayedImage switches to RealImage.
				if (changed && this.DisplayedImage == DisplayedImageEnum.RealImage)
				{
					this.UpdateIconSource();
				}
			}
		}

		private void UpdateIconSource()
		{
			DisplayedImageEnum displayedImage = this.DisplayedImage;
			if (displayedImage == DisplayedImageEnum.RealImage)
			{
				BitmapImage bi = new BitmapImage();
				// Null bytes make the MemoryStream constructor throw, so RealImageBytes must be
				// set before DisplayedImage is switched to RealImage.
				MemoryStream ms = new MemoryStream(this.RealImageBytes, false);
				bi.BeginInit();
				bi.StreamSource = ms;
				bi.EndInit();
				this.IconImageSource = bi;
			}
			else
			{
				// A stage with no case leaves iconUrl null, which formats as an empty file name in
				// the URI.
				string iconUrl = null;
				switch (displayedImage)
				{
				case DisplayedImageEnum.ConnectDevice:
					iconUrl = "connect_device.png";
					break;
				case DisplayedImageEnum.DetectingDevice:
					iconUrl = "connected_searching.png";
					break;
				case DisplayedImageEnum.InstallingDriver:
					iconUrl = "install_drivers.png";
					break;
				case DisplayedImageEnum.LookingForUpdate:
					iconUrl = "searching_update.png";
					break;
				case DisplayedImageEnum.ReadingData:
					iconUrl = "reading_data.png";
					break;
				case DisplayedImageEnum.Updating:
					iconUrl = "update_process.png";
					break;
				case DisplayedImageEnum.UpdateSucceeded:
					iconUrl = "update_ok.png";
					break;
				case DisplayedImageEnum.UpdateFailed:
					iconUrl = "update_failure.png";
					break;
				case DisplayedImageEnum.UpdateUnsupported:
					iconUrl = "update_not_supported.png";
					break;
				}
				string assemblyName = typeof(App).Assembly.GetName().Name;
				// Relative component URI into the application assembly: with an assembly named
				// MPUpdater, UpdateSucceeded gives
				// /MPUpdater;component/Content/Icons/update_ok.png.
				this.IconImageSource = new BitmapImage(new Uri(string.Format("/{0};component/Content/Icons/{1}", assemblyName, iconUrl), UriKind.Relative));
			}
		}

		public ImageSource IconImageSource
		{
			get
			{
				return this.iconImageSource;
			}
			set
			{
				base.SetValue(value, ref this.iconImageSource, () => this.IconImageSource);
			}
		}

		internal void Run(IUpateWizardEvents updateWizardEvents)
		{
			this.events = updateWizardEvents;
			this.events.NavigateConnect();
		}

		/// <summary>
		/// Installation failures and online-function failures both end on the same Failed result.
		/// </summary>
		internal void DoInstallationFailed()
		{
			this.events.NavigateResults(WizardResult.Failed);
		}

		internal void DoDeviceConnected()
		{
			this.events.NavigateUpdate();
		}

		internal void DoDeviceNotSupported()
		{
			this.events.NavigateResults(WizardResult.Unsupported);
		}

		internal void DoConnectDevice()
		{
			this.events.NavigateConnect();
		}

		internal void DoOnlineFunctionFailed()
		{
			this.events.NavigateResults(WizardResult.Failed);
		}

		internal void DoInstallationSucceeded()
		{
			this.events.NavigateResults(WizardResult.Updated);
		}

		internal void DoDeviceUpToDate()
		{
			this.events.NavigateResults(WizardResult.DeviceUpToDate);
		}

		/// <summary>
		/// Only the two restart outcomes pass a cancellation token source on to the results page.
		/// </summary>
		internal void DoAskForRestart(CancellationTokenSource cts)
		{
			this.events.NavigateResults(WizardResult.AskForRestart, cts);
		}

		internal void DoWaitForRestart(CancellationTokenSource cts)
		{
			this.events.NavigateResults(WizardResult.WaitForRestart, cts);
		}

		private readonly IConfiguration config;

		private IUpateWizardEvents events;

		private DisplayedImageEnum displayedImage = DisplayedImageEnum.ConnectDevice;

		private byte[] realImageBytes;

		private ImageSource iconImageSource;
	}
}
