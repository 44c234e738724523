/*
 * Acts as a startup window that either uninstalls the app or checks the servers for a newer build
 * before opening the main window. Versions are DateTime tick counts kept in PlatformService:
 * CheckUpdate sets UpdateVersion and the active server, then CheckInstalled sets CurrentVersion
 * and HasInstalled, and OnLoaded compares the two. Installing downloads a platform-specific zip,
 * extracts it into an Updates folder under the install directory, writes an updater script from
 * the app assets, starts the script and closes this window. Failed downloads and install errors
 * fall back to Continue_Click, which opens MainWindow.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanrafenAvalonia.Desktop;
using LanrafenAvalonia.Desktop.Services;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Application = Avalonia.Application;

namespace LanrafenAvalonia.Views;

public partial class SplashWindow : Window
{
	/// <summary>
	/// Base server address for downloads. When it is null or whitespace, as with the parameterless
	/// constructor, OnLoaded leaves the window as it is.
	/// </summary>
	readonly string _main;
	const string UpdateFolder = "Updates";

	public SplashWindow()
	{
		InitializeComponent();
	}

	public SplashWindow(string mainWeb)
	{
		_main = mainWeb;
		InitializeComponent();
	}

	protected override async void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		if (string.IsNullOrWhiteSpace(_main))
		{
			return;
		}

		if (PlatformService.Uninstall)
		{
			Uninstall();
			return;
		}
		// CheckUpdate must finish before the comparison below so that UpdateVersion and the chosen
		// server are set.
		Output.Text = "Checking for update...";
		ProgressNote.IsVisible = true;
		await CheckUpdate();

		CheckInstalled();
		var isWin = Environment.OSVersion.Platform == PlatformID.Win32NT;
		// If no server answered, UpdateVersion keeps whatever value PlatformService already held.
		var current = new DateTime(PlatformService.CurrentVersion);
		var update = new DateTime(PlatformService.UpdateVersion);
		// On Windows without an installed copy, the install prompt is shown whatever the versions
		// are.
		if (!PlatformService.HasInstalled && isWin)
		{
			Output.IsVisible = ProgressNote.IsVisible = false;
			FirstInstallStack.IsVisible = true;
		}
		else if ((update - current).TotalMinutes > 2)
		{
			// Example: a build time of 10:00 and a server version of 10:03 differ by 3 minutes,
			// which is over the limit, so the button reads Update. A gap of 2 minutes or less, or
			// a negative one, falls through to the else branch.
			Output.IsVisible = ProgressNote.IsVisible = false;
			FirstInstallStack.IsVisible = true;
			InstallButton.Content = "Update";
		}
		else
		{
			// The build is treated as current by adopting the server version, then the main window
			// opens.
			PlatformService.CurrentVersion = PlatformService.UpdateVersion;
			Continue_Click(null, null);
		}
	}

	/// <summary>
	/// Streams the body in 8192-byte chunks into zipFile and updates the progress text at most
	/// every 500 ms. Returns false on a non-success status. Without a Content-Length header it
	/// returns true; otherwise it returns true only if the bytes read equal that length.
	/// </summary>
	private async Task<bool> DownloadFile(string downPath, string zipFile)
	{
		using HttpClient client = new() { BaseAddress = new Uri(_main) };
		// ResponseHeadersRead lets reading begin before the whole body is buffered, so progress
		// can be shown.
		using var response = await client.GetAsync(downPath, HttpCompletionOption.ResponseHeadersRead);

		if (!response.IsSuccessStatusCode)
		{
			return false;
		}

		var totalBytes = response.Content.Headers.ContentLength;
		await using FileStream fs = new(zipFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
		await using var stream = await response.Content.ReadAsStreamAsync();
		var buffer = new byte[8192];
		long totalRead = 0;
		var lastUpdate = DateTime.Now;
		int read;
		while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
		{
			await fs.WriteAsync(buffer, 0, read);
			totalRead += read;

			if ((DateTime.Now - lastUpdate).TotalMilliseconds > 500)
			{
				lastUpdate = DateTime.Now;
				if (totalBytes.HasValue)
				{
					Output.Text = $"Downloading {totalRead * 1.0 / (1024 * 1024):N2} MB / {((double?)totalBytes / (1024 * 1024)):N2} MB";
					ProgressNote.IsIndeterminate = false;
					// Example: 3 MB read of 12 MB gives a value of 25.
					ProgressNote.Value = (totalRead * 100.0) / totalBytes.Value;
				}
				else
				{
					Output.Text = $"Downloading {totalRead / (1024 * 1024):N2} KB...";
				}
			}
		}

		return !totalBytes.HasValue || totalRead == totalBytes.Value;
	}

	private async Task UpdateApp()
	{
		Output.Text = "Updating App ...";
		Output.IsVisible = ProgressNote.IsVisible = true;
		FirstInstallStack.IsVisible = false;
		var tempDir = Path.Combine(Path.GetTempPath(), AppConstants.AppName);
		Directory.CreateDirectory(tempDir);
		string uri;
		string updaterResource;
		string updaterScript;
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			uri = "/api/user/DownloadWin";
			updaterResource = "updater_win.txt";
			updaterScript = "updater_current.bat";
		}
		else
		{
			// Every non-Windows platform gets a macOS package, chosen by CPU architecture.
			uri = RuntimeInformation.OSArchitecture == Architecture.Arm64
				? "/api/user/DownloadMacArm"
				: "/api/user/DownloadMac";
			updaterResource = "updater_osx.txt";
			updaterScript = "updater_current.sh";
		}

		string zipFile = Path.Combine(tempDir, $"{AppConstants.AppName}.zip");
		if (File.Exists(zipFile))
			File.Delete(zipFile);
		// If the download fails, the install is skipped and the main window opens.
		if (!await DownloadFile(uri, zipFile))
		{
			Continue_Click(null, null);
			return;
		}

		Output.Text = "Installing...";
		ProgressNote.IsIndeterminate = true;
		var installedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuataNiaDesktop");
		var updatePath = Path.Combine(installedPath, UpdateFolder);
		if (!Directory.Exists(updatePath))
		{
			Directory.CreateDirectory(updatePath);
		}

		// Overwriting lets a new package replace files left by an earlier update.
		ZipFile.ExtractToDirectory(zipFile, updatePath, true);
		await using var updater = Avalonia.Platform.AssetLoader.Open(new Uri($"avares://LanrafenAvalonia.Desktop/Assets/{updaterResource}"));
		var updateFile = Path.Combine(installedPath, updaterScript);
		if (File.Exists(updateFile))
			File.Delete(updateFile);
		using (FileStream outputFile = new(updateFile, FileMode.OpenOrCreate))
		{
			await updater.CopyToAsync(outputFile);
		}

		Directory.Delete(tempDir, true);
		// HasInstalled comes from CheckInstalled, so the desktop shortcut is made only on a first
		// Windows install.
		if (!PlatformService.HasInstalled && Environment.OSVersion.Platform == PlatformID.Win32NT)
		{
			AppShortcutToDesktop(installedPath);
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			var script = File.ReadAllText(updateFile);
			var outputPath = AppDomain.CurrentDomain.BaseDirectory;
			// Removing the bundle part of the path leaves the folder that holds the app bundle,
			// and that folder fills the script's {outputPath} placeholder.
			outputPath = outputPath.Replace("/QuataNia.app/Contents/MacOS", "");
			script = script.Replace("{outputPath}", outputPath);
			File.Delete(updateFile);
			File.WriteAllText(updateFile, script);
			ProcessStartInfo chmodInfo = new ProcessStartInfo
			{
				FileName = "chmod",
				CreateNoWindow = true,
				UseShellExecute = false
			};
			// The script must be executable before Process.Start runs it, which is why this waits
			// for chmod to exit.
			chmodInfo.Arguments = $" +x \"{updateFile}\"";
			Process chmod = new Process
			{
				StartInfo = chmodInfo
			};
			chmod.Start();
			await chmod.WaitForExitAsync();
		}

		// The script runs with the install folder as its working directory. This window closes
		// without waiting for it.
		Process.Start(new ProcessStartInfo
		{
			FileName = updateFile,
			CreateNoWindow = true,
			WorkingDirectory = installedPath
		});
		Close();
	}

	/// <summary>
	/// Queries every address in turn and times each call. Servers that return a version of zero or
	/// less are dropped. The version comes from MainWeb if it answered, otherwise from the first
	/// responder. MainWeb is then switched to the fastest server unless UseLocal is set. Example:
	/// if MainWeb A answers in 120 ms and B in 80 ms, the version is taken from A and MainWeb
	/// becomes B.
	/// </summary>
	private async Task CheckUpdate()
	{
		var dataPoints = new List<DataPoint>();
		if (App.WebAddress == null)
		{
			App.WebAddress = new[] { App.MainWeb };
		}

		Stopwatch stopwatch = new Stopwatch();
		foreach (var server in App.WebAddress)
		{
			stopwatch.Restart();
			var version = await GetVersion(server);
			stopwatch.Stop();
			if (version > 0)
			{
				dataPoints.Add(new DataPoint()
				{
					Data = stopwatch.ElapsedMilliseconds,
					SecondaryData = version,
					Name = server
				});
			}
		}

		if (dataPoints.Count > 0)
		{
			var main = dataPoints.FirstOrDefault(x => x.Name == App.MainWeb) ?? dataPoints.First();
			var fastest = dataPoints.MinBy(x => x.Data);
			PlatformService.UpdateVersion = (long)main.SecondaryData;
			if (!App.UseLocal)
				App.MainWeb = fastest!.Name;
		}
	}

	/// <summary>
	/// Posts "win" or "mac" as JSON. Returns -1 on any exception, a non-success status or an
	/// unsuccessful result.
	/// </summary>
	private static async Task<long> GetVersion(string address)
	{
		using HttpClient client = new() { BaseAddress = new Uri(address) };
		try
		{
			var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win" : "mac";
			var response = await client.PostAsJsonAsync("/api/user/checkversion", os);
			if (response.IsSuccessStatusCode)
			{
				var result = await response.Content.ReadFromJsonAsync<ActionResponse<long>>();
				if (result.Success)
				{
					return result.Data;
				}
			}
		}
		catch
		{
		}

		return -1;
	}

	private static void CheckInstalled()
	{
		var updatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuataNiaDesktop");
		if (File.Exists(Path.Combine(updatePath, "LanrafenAvalonia.Desktop.dll")) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			PlatformService.HasInstalled = true;
		}
		try
		{
			var assemblyPath = System.Reflection.Assembly.GetEntryAssembly()!.Location;
			var buildDate = FileVersionInfo.GetVersionInfo(assemblyPath).LegalCopyright!.Split('(')
				.Last().Replace(")", string.Empty).Trim();

			PlatformService.CurrentVersion = DateTime.Parse(buildDate).Ticks;
		}
		catch
		{
		}
	}

	private async void Install_Click(object? sender, RoutedEventArgs e)
	{
		// On Linux a web page opens in the default browser instead of installing.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			var url = "https://quatania.net";
			Process.Start("xdg-open", url);
		}
		else
		{
			try
			{
				await UpdateApp();
			}
			catch
			{
				// Any exception during the update still lets the user reach the main window.
				Continue_Click(null, null);
			}
		}
	}

	/// <summary>
	/// Also called directly with null arguments. It acts only under a classic desktop lifetime,
	/// where the new window becomes the main window and is shown before this one closes.
	/// </summary>
	private void Continue_Click(object? sender, RoutedEventArgs e)
	{
		if (Application.Current!.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
		{
			var main = new MainWindow();
			lifetime.MainWindow = main;
			main.Show();
			Close();
		}
	}

	/// <summary>
	/// Writes an internet-shortcut file to the desktop. It points at the exe in the install folder
	/// that shares the running assembly's name, and that exe also supplies the icon.
	/// </summary>
	private static void AppShortcutToDesktop(string installedPath)
	{
		var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
		var target = Path.Combine(installedPath, $"{Path.GetFileNameWithoutExtension(path)}.exe");
		using StreamWriter writer = new(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + $"\\{AppConstants.AppName}.url");
		writer.WriteLine("[InternetShortcut]");
		writer.WriteLine("URL=file:///" + target);
		writer.WriteLine("IconIndex=0");
		var icon = target.Replace('\\', '/');
		writer.WriteLine("IconFile=" + icon);
	}

	/// <summary>
	/// Removes the desktop shortcut, then the per-user uninstall registry key on Windows, then the
	/// install folder. The first error skips the remaining steps and is swallowed, and the window
	/// closes either way.
	/// </summary>
	private void Uninstall()
	{
		Output.Text = "Uninstalling...";
		var installedPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QuataNiaDesktop");
		try
		{
			var shortcutPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
				$"{AppConstants.AppName}.url");
			if (File.Exists(shortcutPath))
				File.Delete(shortcutPath);
			var subKey = @$"Software\Microsoft\Windows\CurrentVersion\Uninstall\{AppConstants.AppName}";
			if (OperatingSystem.IsWindows())
			{
				// Passing false means a missing key does not throw.
				Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
			}

			if (Directory.Exists(installedPath))
				Directory.Delete(installedPath, true);
		}
		catch (Exception) { }
		Close();
	}
}
