/*
 * Works out where libVLC and its plugins come from and reports the outcome as a VlcRuntimeInfo
 * holding readiness, a plugin folder, a library folder and a message. Where VlcLocator says the
 * system libVLC is used, it checks the installed VLC and asks the user to install it, exiting if
 * they decline. Otherwise it works in a per-platform folder under the app directory. There it
 * copies DVD libraries from a located VLC, accepts plugins already present, or falls back to a
 * selection dialog.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DVDTamer.Core.Services;

namespace DVDTamer.UI.Services;

public static class VlcStartupService
{
	public static async Task<VlcRuntimeInfo> InitializeAsync(Avalonia.Controls.Window? splash = null)
	{
		// Linux: use the system's libVLC. If it is missing, ask the user to install it;
		// the app exits if they decline.
		if (VlcLocator.UsesSystemLibVlc)
		{
			string? pluginPath = VlcLocator.CheckSystemVlc(SettingsService.Current.VlcPath, out string? failureDetail);
			if (pluginPath is null)
			{
				if (!await Dialogs.LinuxInstallDialog.RequireVlcAsync(splash))
				{
					Environment.Exit(0);
				}

				// The check is repeated so that a VLC installed through the dialog is picked up.
				pluginPath = VlcLocator.CheckSystemVlc(SettingsService.Current.VlcPath, out failureDetail);
			}

			return new VlcRuntimeInfo(true, pluginPath, null, "System VLC.");
		}

		// Only x64 identifiers are chosen: Windows, then macOS, and every other platform is
		// treated as Linux.
		string rid = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win-x64" :
			RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx-x64" : "linux-x64";
		string baseDir = AppContext.BaseDirectory;
		string libvlcRoot = Path.Combine(baseDir, "libvlc", rid);
		string pluginRootPath = Path.Combine(libvlcRoot, "plugins");
		// CreateDirectory also creates missing parents and does nothing if the folder exists, so
		// the copy and the plugin check below always have a target.
		Directory.CreateDirectory(pluginRootPath);

		VlcLocator.VlcDiscoveryResult detection = VlcLocator.LocateVlc(SettingsService.Current.VlcPath);
		if (detection.Found && !string.IsNullOrWhiteSpace(detection.PluginPath))
		{
			// Task.Run keeps the file copying off the UI thread while startup awaits it.
			await Task.Run(() => VlcLocator.CopyDvdLibraries(detection.PluginPath, pluginRootPath));
			return new VlcRuntimeInfo(true, pluginRootPath, libvlcRoot, detection.Message);
		}

		if (DvdNavChecker.PluginsPresent(pluginRootPath))
		{
			return new VlcRuntimeInfo(true, pluginRootPath, libvlcRoot, "Local LibVLC runtime already present.");
		}

		return await PromptAsync(pluginRootPath);
	}

	private static async Task<VlcRuntimeInfo> PromptAsync(string pluginRootPath)
	{
		Dialogs.VlcNotFoundDialog dialog = new();
		Avalonia.Controls.Window? owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

		bool selected;
		if (owner is not null)
		{
			// The main window is shown first so the dialog has a visible window to be modal over.
			owner.Show();
			selected = await dialog.ShowDialog<bool>(owner);
		}
		else
		{
			// With no owner, the dialog is shown modelessly and the task completes when it closes;
			// a null Result counts as a cancel.
			var tcs = new TaskCompletionSource<bool>();
			dialog.Closed += (_, _) => tcs.TrySetResult(dialog.Result ?? false);
			dialog.Show();
			selected = await tcs.Task;
		}

		if (!selected)
		{
			return new VlcRuntimeInfo(false, null, null, "User cancelled VLC selection.");
		}

		// The library path is the plugin folder's parent, that is libvlc/<rid>.
		return new VlcRuntimeInfo(true, pluginRootPath ?? dialog.PluginPath, pluginRootPath is null ? null : Path.GetDirectoryName(pluginRootPath), "VLC configured via user dialog.");
	}

	public record VlcRuntimeInfo(bool Ready, string? PluginPath, string? LibPath, string? Message);
}
