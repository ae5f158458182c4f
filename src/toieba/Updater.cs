using System.Net.Http;
using System.Text.Json;

namespace Toieba;

/// <summary>
/// Update check and download. The feed is a small JSON file at
/// AppSettings.UpdateUrl: {"version": "1.2.0", "notes": "...", "url": "Toieba.exe"},
/// its url relative to the feed's own address or absolute.
/// </summary>
internal static class Updater
{
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

	public sealed class Info(Version version, string notes, Uri url)
	{
		public Version Version { get; } = version;
		public string Notes { get; } = notes;
		public Uri Url { get; } = url;
	}

	/// <summary>The feed's version when it is newer than this build; null when
	/// up to date, or when the feed can't be fetched or read.</summary>
	public static async Task<Info?> CheckAsync()
	{
		try
		{
			var feed = new Uri(AppSettings.LoadFile().UpdateUrl);
			using var doc = JsonDocument.Parse(await Http.GetStringAsync(feed));
			var root = doc.RootElement;
			var version = Version.Parse(root.GetProperty("version").GetString()!);
			if (version <= Installer.CurrentVersion)
			{
				return null;
			}
			var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
			return new Info(version, notes, new Uri(feed, root.GetProperty("url").GetString()));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Download the new exe into the temp folder and start it (it opens
	/// the setup window in update mode) → error message, or null on success.</summary>
	public static async Task<string?> DownloadAndRunAsync(Info info)
	{
		try
		{
			var path = Path.Combine(Path.GetTempPath(), $"Toieba-{info.Version.ToString(3)}.exe");
			using (var response = await Http.GetAsync(info.Url))
			{
				response.EnsureSuccessStatusCode();
				using var file = File.Create(path);
				await response.Content.CopyToAsync(file);
			}
			Installer.Launch(path);
			return null;
		}
		catch (Exception ex)
		{
			return ex.Message;
		}
	}
}
