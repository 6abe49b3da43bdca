/*
 * Wraps one TorlaToApplication for display and launching: it exposes the name, a cached icon,
 * shortcut commands and a run command chosen by the application's target type. AsyncRunCommand
 * wraps RunCommand in an AsyncCommand, so the run command is built when AsyncRunCommand is read,
 * and for WINZOR items any missing details are fetched at that moment. Subclasses supply the RDP
 * run command, the access-info lookup and the per-user flag sync. Every command built here gets
 * the same application object, so details filled in by UpdateApplicationsDetails reach commands
 * created afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalreVan.Common;

namespace TalreVan.TortaZa
{
	public abstract class ApplicationItemBaseViewModel
	{
		private readonly TorlaToApplication application;
		private readonly string startMenuGroup;

		/// <summary>
		/// Static, so all view models share one bitmap per icon URL; an entry stays in the cache
		/// even if its download fails, and later reads return that same image.
		/// </summary>
		private static ConcurrentDictionary<string, BitmapImage> iconCache = new ConcurrentDictionary<string, BitmapImage>();

		protected abstract ICommand GetRdpApplicationRunCommand();
		protected abstract System.Threading.Tasks.Task<TorlaToAccessInfo> GetTorlaToAccessInfo();
		protected abstract System.Threading.Tasks.Task SyncRdsPerUserUpgradeFlag();


		protected ApplicationItemBaseViewModel(TorlaToApplication application, string startMenuGroup)
		{
			this.application = application;
			this.startMenuGroup = startMenuGroup;
		}

		public ICommand RunCommand
		{
			get
			{
				// Each read builds a new command; an unknown TargetType throws here, when the
				// command is requested, not when it runs.
				switch (application.TargetType)
				{
					case "RDPV1":
						return new RdsInstallationAwareCommand(GetRdpApplicationRunCommand(), SyncRdsPerUserUpgradeFlag);
					case "WEB":
						return new WebApplicationRunCommand(application);
					case "WINZOR":
						if (application.ApplicationName == null || application.WinzorClientLaunchUrl == null)
						{
							// Blocks the getter until the lookup finishes; Task.Run moves the
							// awaits onto the thread pool so they do not need the blocked calling
							// thread to resume.
							System.Threading.Tasks.Task.Run(UpdateApplicationsDetails).GetAwaiter().GetResult();
						}
						return new WinzorClientRunCommand(application);
					default:
						throw new InvalidOperationException("Unknown application target type " + application.TargetType);
				}
			}
		}

		private async System.Threading.Tasks.Task UpdateApplicationsDetails()
		{
			var torlaToAccessInfo = await GetTorlaToAccessInfo();
			// The stored ApplicationId may hold an id, a name or a launch URL; each is compared
			// ordinally and the first match wins. Null access info or no match leaves the
			// application unchanged.
			var result = torlaToAccessInfo?.Applications.FirstOrDefault(app =>
				app.ApplicationId.Equals(application.ApplicationId, StringComparison.Ordinal)
				|| app.ApplicationName.Equals(application.ApplicationId, StringComparison.Ordinal)
				|| (app.WinzorClientLaunchUrl?.Equals(application.ApplicationId, StringComparison.Ordinal) ?? false));
			if (result != null)
			{
				application.ApplicationName = result.ApplicationName;
				application.WinzorClientInfoUrl = result.WinzorClientInfoUrl;
				application.WinzorClientLaunchUrl = result.WinzorClientLaunchUrl;
				// ApplicationId is overwritten last, so a name or launch URL that was stored in it
				// is replaced by the real id.
				application.ApplicationId = result.ApplicationId;
			}
		}

		public ICommand AsyncRunCommand
		{
			get
			{
				return new AsyncCommand(RunCommand, RunCommandError, application);
			}
		}

		private string RunCommandError
		{
			get
			{
				return $"Failed to start {ApplicationName}";
			}
		}

		public CreateDesktopShortcutCommand CreateDesktopShortcutCommand
		{
			get
			{
				return new CreateDesktopShortcutCommand(application, startMenuGroup);
			}
		}

		public CreateStartMenuShortcutCommand CreateStartMenuShortcutCommand
		{
			get
			{
				return new CreateStartMenuShortcutCommand(application, startMenuGroup);
			}
		}

		public string ApplicationName
		{
			get
			{
				return application.ApplicationName;
			}
		}

		public BitmapImage IconBitmap
		{
			get
			{
				BitmapImage image;
				if (!iconCache.TryGetValue(application.IconUrl, out image))
				{
					image = new BitmapImage(new Uri(application.IconUrl));
					// The handler is attached only when the image is first created, so a failure
					// is logged through the view model that first asked for that URL.
					image.DownloadFailed += OnBitmapDownloadFailed;
					iconCache[application.IconUrl] = image;
				}
				return image;
			}
		}

		protected virtual void OnBitmapDownloadFailed(object sender, ExceptionEventArgs e)
		{
			ConnectionInfo.Instance.Log("Icon Load Error: " + application.IconUrl + " could not be loaded.\n" + e.ErrorException.GetUserFriendlyErrorMessage());
		}

		public TorlaToApplication Application
		{
			get { return application; }
		}
	}
}
