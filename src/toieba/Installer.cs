using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Toieba;

/// <summary>
/// Install / uninstall / single-instance mechanics. Per-user ⇒ no admin UAC.
/// Installed location: %LOCALAPPDATA%\Programs\Toieba\Toieba.exe
/// </summary>
internal static class Installer
{
	/// <summary>
	/// Kernel object names shared by every copy. A running instance is found and signalled only
	/// through these exact strings.
	/// </summary>
	public const string MutexName = "Toieba.SingleInstance";
	public const string ShowEventName = "Toieba.Show";
	public const string QuitEventName = "Toieba.Quit";

	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string RunName = "Toieba";
	private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Toieba";
	public const string Publisher = "Sample Author";
	public const string DownloadPage = "https://maker-site.example/monooki/toieba-windows/";

	public static string InstallDir =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", RunName);

	public static string InstalledExe => Path.Combine(InstallDir, "Toieba.exe");

	private static string ShortcutPath =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "トイエバ.lnk");

	public static string CurrentExe => Environment.ProcessPath ?? Application.ExecutablePath;

	public static bool IsRunningInstalled => SamePath(CurrentExe, InstalledExe);

	public static bool IsInstalled => File.Exists(InstalledExe);

	/// <summary>This build's version (from the assembly, set by the csproj).</summary>
	public static Version CurrentVersion => typeof(Installer).Assembly.GetName().Version ?? new Version(1, 0);

	public static string VersionText => CurrentVersion.ToString(3);

	/// <summary>
	/// GetFullPath resolves relative parts and trailing backslashes are trimmed, then the compare
	/// ignores case.
	/// </summary>
	private static bool SamePath(string a, string b) =>
		string.Equals(Path.GetFullPath(a).TrimEnd('\\'),
			Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	/// <summary>Should a direct (not-installed) launch push the install
	/// dialog? No after an explicit "portable" choice, when the running
	/// copy IS the installed one, or for scripted launches with args.</summary>
	public static bool ShouldOfferSetup(string[] args)
	{
		// Checked first, so --setup wins over the rule that any other -- argument suppresses the
		// dialog.
		if (args.Contains("--setup")) return true;
		if (IsRunningInstalled || args.Any(a => a.StartsWith("--")))
		{
			return false;
		}
		var p = AppSettings.LoadFile().PortablePath;
		// Only a PortablePath naming this exact exe suppresses the offer; a copy moved elsewhere
		// is offered setup again.
		return p == null || !SamePath(p, CurrentExe);
	}

	/// <summary>Version recorded at install time (file version of the
	/// installed exe), or null when not installed.</summary>
	public static Version? InstalledVersion()
	{
		try
		{
			return IsInstalled && Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion, out var v)
				? v
				: null;
		}
		catch
		{
			return null;
		}
	}

	public static bool IsAutoStart()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(RunKey);
			return key?.GetValue(RunName) is string;
		}
		catch
		{
			return false;
		}
	}

	public static void SetAutoStart(bool on, string? exe = null)
	{
		try
		{
			using var key = Registry.CurrentUser.CreateSubKey(RunKey);
			if (on)
			{
				// Quoted so a path with spaces runs as one command.
				key.SetValue(RunName, $"\"{exe ?? CurrentExe}\"");
			}
			else
			{
				key.DeleteValue(RunName, throwOnMissingValue: false);
			}
		}
		catch
		{
			// Non-fatal: the toggle just won't take effect.
		}
	}

	/// <summary>Is another copy holding the single-instance mutex right now?</summary>
	private static bool IsRunning()
	{
		// Opening only probes for the mutex; disposing this handle leaves the owner's hold intact.
		if (!Mutex.TryOpenExisting(MutexName, out var m))
		{
			return false;
		}
		m.Dispose();
		return true;
	}

	/// <summary>Ask the running copy (if any) to quit, and wait for it.
	/// The quit event makes it exit quickly and quietly (no notification).
	/// If <paramref name="force"/> and it doesn't leave, kill any stragglers
	/// so the install can replace its exe.</summary>
	public static void StopRunning(bool force = true)
	{
		try
		{
			if (!IsRunning())
			{
				return;
			}
			// Without the quit event there is nothing to wait for, so a forced stop goes straight
			// to killing.
			if (EventWaitHandle.TryOpenExisting(QuitEventName, out var ev))
			{
				using (ev)
				{
					ev.Set();
				}
				for (var i = 0; i < 40 && IsRunning(); i++) // up to 4s
					Thread.Sleep(100);
			}
			if (!force || !IsRunning())
			{
				return;
			}
			var me = Environment.ProcessId;
			// Matches every process named Toieba wherever it runs from, except this one, which may
			// carry the same name.
			foreach (var p in System.Diagnostics.Process.GetProcessesByName(RunName))
			{
				using (p)
				{
					if (p.Id == me)
					{
						continue;
					}
					try
					{
						p.Kill();
						p.WaitForExit(3000);
					}
					catch
					{
					}
				}
			}
		}
		catch
		{
			// Non-fatal: the install step's own retry loop will cope.
		}
	}

	/// <summary>Install this copy → returns error message, or null on success.</summary>
	public static string? Install(bool autoStart, bool startMenu, bool force = true)
	{
		try
		{
			StopRunning(force);
			Directory.CreateDirectory(InstallDir);
			Exception? last = null;
			// Up to 10 tries 300 ms apart, for a lock left by an exiting copy. Only IOException is
			// retried; other errors become the returned message.
			for (var i = 0; i < 10; i++)
			{
				try
				{
					File.Copy(CurrentExe, InstalledExe, overwrite: true);
					last = null;
					break;
				}
				catch (IOException e)
				{
					last = e;
					Thread.Sleep(300); // another copy may still be exiting
				}
			}
			if (last != null)
			{
				throw last;
			}
			if (startMenu)
			{
				CreateShortcut(ShortcutPath, InstalledExe);
			}
			else if (File.Exists(ShortcutPath))
			{
				File.Delete(ShortcutPath);
			}
			// Also called with false, which removes an existing Run entry.
			SetAutoStart(autoStart, InstalledExe);
			WriteUninstallEntry();
			// The installed copy is no longer a portable one.
			var s = AppSettings.LoadFile();
			if (s.PortablePath != null)
			{
				s.PortablePath = null;
				s.Save();
			}
			return null;
		}
		catch (Exception ex)
		{
			return ex.Message;
		}
	}

	/// <summary>Add this copy to Installed Apps (visible in Windows Settings /
	/// Control Panel, sortable by size and version). Per-user: HKCU, same as
	/// the rest of the installer, so no UAC prompt appears.</summary>
	private static void WriteUninstallEntry()
	{
		using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
		key.SetValue("DisplayName", "トイエバ");
		key.SetValue("DisplayVersion", VersionText);
		key.SetValue("Publisher", Publisher);
		key.SetValue("DisplayIcon", $"{InstalledExe},0");
		key.SetValue("InstallLocation", InstallDir);
		key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
		key.SetValue("URLInfoAbout", DownloadPage);
		key.SetValue("HelpLink", DownloadPage);
		key.SetValue("NoModify", 1, RegistryValueKind.DWord);
		key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
		// EstimatedSize is in kilobytes.
		key.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
		key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
	}

	/// <summary>Create a .lnk via the WScript.Shell COM object (no external deps).</summary>
	private static void CreateShortcut(string lnk, string target)
	{
		var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell");
		dynamic shell = Activator.CreateInstance(type)!;
		try
		{
			dynamic sc = shell.CreateShortcut(lnk);
			sc.TargetPath = target;
			sc.WorkingDirectory = Path.GetDirectoryName(target);
			sc.IconLocation = target + ",0";
			sc.Description = "打てば返る万能ボックス";
			sc.Save();
		}
		finally
		{
			Marshal.FinalReleaseComObject(shell);
		}
	}

	public static void Launch(string exe, string args = "")
	{
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args)
			{
				UseShellExecute = true,
				WorkingDirectory = Path.GetDirectoryName(exe),
			});
		}
		catch
		{
			// The copy will be there next launch regardless.
		}
	}

	/// <summary>
	/// Running from installed path with --uninstall. Removes program files;
	/// optionally user data; then spawns a detached cmd that deletes the
	/// remaining folder once this process has exited (can't delete own exe,
	/// webview2 cache and the folder itself).
	/// </summary>
	public static void Uninstall(bool quiet = false)
	{
		// Japanese text only when the UI language is Japanese; every other language gets English.
		var ja = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
		string T(string j, string f) => ja ? j : f;

		if (quiet)
		{
			RemoveEverything(removeData: false, quiet: true);
			return;
		}

		var removeData = new TaskDialogVerificationCheckBox(
			T("設定と ToDo・ブックマークなどのデータも削除する", "Also delete settings and data (ToDo, bookmarks, ...)"));
		var uninstall = new TaskDialogButton(T("アンインストール", "Uninstall"), allowCloseDialog: true);
		var page = new TaskDialogPage
		{
			Caption = "トイエバ",
			Heading = T("トイエバをアンインストールしますか?", "Uninstall Toieba?"),
			Text = T("このパソコンからトイエバを削除します。", "Toieba will be removed from this PC."),
			Icon = TaskDialogIcon.Warning,
			Verification = removeData,
		};
		page.Buttons.Add(uninstall);
		page.Buttons.Add(TaskDialogButton.Cancel);
		// Cancel is the default so pressing Enter does not uninstall.
		page.DefaultButton = TaskDialogButton.Cancel;

		if (TaskDialog.ShowDialog(page) != uninstall)
		{
			return;
		}

		RemoveEverything(removeData.Checked, quiet: false);
	}

	private static void RemoveEverything(bool removeData, bool quiet)
	{
		var ja = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
		string T(string j, string f) => ja ? j : f;

		// Make sure the exe we're about to delete isn't running.
		StopRunning(force: true);

		try
		{
			if (File.Exists(ShortcutPath))
			{
				File.Delete(ShortcutPath);
			}
		}
		catch
		{
		}
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
			var run = key?.GetValue(RunName) as string;
			// Only a Run entry pointing into the install folder is removed, so an autostart set by
			// a portable copy stays.
			if (run != null && run.Contains(InstallDir, StringComparison.OrdinalIgnoreCase))
			{
				key!.DeleteValue(RunName, false);
			}
		}
		catch
		{
		}
		try
		{
			Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
		}
		catch
		{
		}

		var dirs = new List<string> { InstallDir };
		if (removeData)
		{
			// Settings live under roaming AppData and data under local AppData, so both folders
			// are listed.
			dirs.AddRange(new[] { AppSettings.DataDir, Path.GetDirectoryName(AppSettings.ConfigPath)! });
		}

		if (!quiet)
		{
			var done = new TaskDialogPage
			{
				Caption = "トイエバ",
				Heading = T("アンインストールしました", "Toieba was uninstalled"),
				Text = T("使ってくれてありがとうございました。", "Thanks for using Toieba."),
				Icon = TaskDialogIcon.Information,
			};
			done.Buttons.Add(TaskDialogButton.OK);
			// The dialog blocks, so the deleter below starts only after it is closed.
			TaskDialog.ShowDialog(done);
		}

		// Detached deleter: waits for us (and our webview2 handles) to release
		// files, then removes folders. cmd outlives this process.
		var cmds = string.Join(" & ", dirs.Distinct().Select(d => $"rmdir /s /q \"{d}\""));
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
				$"/c ping 127.0.0.1 -n 3 > nul & {cmds}")
			{
				CreateNoWindow = true,
				UseShellExecute = false,
				WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
				WorkingDirectory = Path.GetTempPath(),
			});
		}
		catch
		{
		}
	}
}
