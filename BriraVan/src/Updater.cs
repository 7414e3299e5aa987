/*
 * Runs an optional background update check that reads a JSON description of the latest version,
 * asks the user whether to upgrade when it is newer, and downloads the setup into a temporary
 * folder. The worker thread and the saved setup path are static state shared with the exit path,
 * which later waits for or cancels the download and then starts the setup. LaunchSetupIfExists
 * does nothing unless BeginCheckForNewerVersion has already created the thread.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace BriraVan
{
	public static class Updater
	{
		/// <summary>
		/// Set only once the user agrees and the download is about to start, and reset to null on
		/// any exception, so a non-null value with a finished thread means DownloadFile returned.
		/// </summary>
		private static string newerAppSetupFile = null;
		/// <summary>
		/// Never reset to null, so the check runs at most once per process.
		/// </summary>
		private static Thread updatingThread = null;

		/// <summary>
		/// Launches the newer app setup if it has been downloaded.
		/// </summary>
		public static void LaunchSetupIfExists(PlatformApi pa, bool waitIfDownloading)
		{
			if(updatingThread == null) return;

			var nextWarningTime = DateTime.Now;
			// Asks about waiting only once a download has begun; while the version is being
			// checked or the user is being asked, the path is still null.
			if(waitIfDownloading && updatingThread.IsAlive && newerAppSetupFile != null)
			{
				var ans = Program.PlatformApi.ShowMessage(true, PlatformApi.MessageType.QUESTION, "A newer application setup is being downloaded.\r\nWait?", new string[] { "Wait until completed", "Exit right now" }, 0);
				// Index 0 is the first button, so any other answer abandons the download and skips
				// launching.
				if(ans != 0)
				{
					updatingThread.Abort();
					return;
				}
				while(updatingThread != null && updatingThread.IsAlive)
				{
					// Polls every second but logs at most once a minute; the first pass logs at
					// once because nextWarningTime starts at now.
					if(DateTime.Now >= nextWarningTime)
					{
						Log.Write(PlatformApi.MessageType.WARNING, "Delaying to exit because Updater is busy!");
						nextWarningTime = DateTime.Now.AddMinutes(1);
					}
					Thread.Sleep(1000);
				}
			}
			// A thread still alive here means waiting was not requested, so nothing is launched.
			if(!updatingThread.IsAlive && newerAppSetupFile != null)
			{
				pa.ShowOkMessage(true, PlatformApi.MessageType.INFORM, "The newer application setup will start now.");
				Log.Write(PlatformApi.MessageType.INFORM, "Launching a newer app setup...");
				Process.Start(newerAppSetupFile);
			}
		}

		internal static void BeginCheckForNewerVersion(PlatformApi pa)
		{
			if(!Settings.General.CheckForUpdates) return;
			if(updatingThread != null) return;
			updatingThread = new Thread(
				() =>
					{
						using (var wc = new WebClient())
						{
							try
							{
								Log.Write(PlatformApi.MessageType.INFORM, "Checking for a newer app version at: " + Settings.General.UpdateInfoUrl);
								var jo = JObject.Parse(wc.DownloadString(new Uri(Settings.General.UpdateInfoUrl)));

								// Versions compare by component, so 1.10 counts as newer than 1.9.
								var latestVersion = new Version((string)jo["version"]);
								var description = (string)jo["description"];
								Log.Write(PlatformApi.MessageType.INFORM, "Latest version=" + latestVersion + " <=> current version=" + Program.AppVersion);
								if(latestVersion > Program.AppVersion)
								{
									var ans = pa.ShowMessage(true, PlatformApi.MessageType.QUESTION, "There is a newer version of " + Program.AppName + "\r\n\r\nThe latest version: " + latestVersion + "\r\nThe current version: " + Program.AppVersion + (string.IsNullOrWhiteSpace(description) ? "" : "\r\n\r\nDescription:\r\n" + description) + "\r\n\r\nWould you like to update to the latest version?", new string[] { "Yes", "No" }, 0);
									if(ans != 0) return;
								}
								else return;
								var newerSetupUrl = (string)jo["setupUrl"];
								// The setup is taken only from the update server that UpdateInfoUrl names.
								if(Uri.Compare(new Uri(newerSetupUrl), new Uri(Settings.General.UpdateInfoUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
									throw new Exception("The setup url is not on the update server: " + newerSetupUrl);
								var saveToFolder = pa.TemporaryFileDirectory + Path.DirectorySeparatorChar + "setup";
								if(!Directory.Exists(saveToFolder)) Directory.CreateDirectory(saveToFolder);
								// Uses the URL's last segment, e.g. a URL ending in /files/app.exe
								// saves as setup/app.exe.
								newerAppSetupFile = saveToFolder + Path.DirectorySeparatorChar + Path.GetFileName(newerSetupUrl); 
								// Removes a leftover copy from an earlier run before downloading
								// again.
								if(File.Exists(newerAppSetupFile)) File.Delete(newerAppSetupFile);
								Log.Write(PlatformApi.MessageType.INFORM, "Downloading a newer app version to: " + newerAppSetupFile);
								wc.DownloadFile(new Uri(newerSetupUrl), newerAppSetupFile);
								pa.ShowOkMessage(true, PlatformApi.MessageType.INFORM, "The latest version of " + Program.AppName + " has been downloaded. It will be launched after you complete your work.");
								Log.Write(PlatformApi.MessageType.INFORM, "A newer app setup queued.");
							}
							catch (Exception ex)
							{
								// Clearing the path keeps LaunchSetupIfExists from starting a
								// partial or missing file.
								newerAppSetupFile = null;
								Log.Write(ex);
							}
						}
					});
			updatingThread.Start();
		}
	}
}
