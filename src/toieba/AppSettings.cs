using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Toieba;

/// <summary>
/// Settings. Built-in defaults → %APPDATA%\Toieba\settings.json → command-line.
/// </summary>
internal sealed class AppSettings
{
	/// <summary>
	/// UnsafeRelaxedJsonEscaping leaves non-ASCII text unescaped, so the file must be read back as
	/// UTF-8.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		// Keep Japanese text readable in the file instead of \uXXXX escapes.
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
	};

	public string Url { get; set; } = "https://maker-site.example/monooki/toieba/";
	public string Hotkey { get; set; } = "Alt+Space";
	public string? PortablePath { get; set; }
	public bool CheckUpdates { get; set; } = true;
	public string UpdateUrl { get; set; } = Installer.DownloadPage + "latest.json";

	/// <summary>
	/// Command-line-only switches, ignored by JSON, so they are never read from or written to the
	/// file.
	/// </summary>
	[JsonIgnore]
	public bool ShowOnStart { get; private set; }

	[JsonIgnore]
	public bool DevTools { get; private set; }

	[JsonIgnore]
	public bool Stay { get; private set; }

	[JsonIgnore]
	public bool Welcome { get; private set; }

	/// <summary>
	/// Set only by --url or --hotkey; while it is true, Save writes nothing.
	/// </summary>
	[JsonIgnore]
	public bool Overridden { get; private set; }

	private static string ConfigDir =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Toieba");

	public static string ConfigPath => Path.Combine(ConfigDir, "settings.json");

	public static string DataDir =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toieba");

	public static AppSettings Load(string[] args)
	{
		var s = new AppSettings();

		try
		{
			if (File.Exists(ConfigPath))
			{
				// Keys missing from the file keep their initializer defaults. A file holding just
				// null keeps the all-default instance.
				s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigPath), Json) ?? s;
			}
			else
			{
				// First launch: write a template so users can discover it.
				Directory.CreateDirectory(ConfigDir);
				// Any failure here, such as an unwritable folder, lands in the catch below and the
				// defaults stay.
				File.WriteAllText(ConfigPath, JsonSerializer.Serialize(s, Json));
			}
		}
		catch
		{
			// Unreadable config falls back to defaults.
		}

		for (var i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				// A trailing --url or --hotkey with no value falls through and is ignored. ++i
				// consumes the value so it is never read as a flag.
				case "--url" when i + 1 < args.Length:
					s.Url = args[++i];
					s.Overridden = true;
					break;
				case "--hotkey" when i + 1 < args.Length:
					s.Hotkey = args[++i];
					s.Overridden = true;
					break;
				case "--show":
					s.ShowOnStart = true;
					break;
				case "--stay":
					s.Stay = true;
					break;
				case "--devtools":
					s.DevTools = true;
					break;
				case "--welcome":
					// Show the welcome dialog now — implies --show.
					s.Welcome = true;
					s.ShowOnStart = true;
					break;
			}
		}

		// Guard against a mistyped URL kicking the app out of its origin check.
		if (!Uri.TryCreate(s.Url, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
		{
			s.Url = new AppSettings().Url;
		}

		return s;
	}

	/// <summary>Persist GUI-changed preferences — skipped when a
	/// command-line override is active, so a launcher's flags can't write
	/// themselves into the user's file.</summary>
	public void Save()
	{
		if (Overridden)
		{
			return;
		}

		try
		{
			Directory.CreateDirectory(ConfigDir);
			File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Json));
		}
		catch
		{
			// Non-fatal — settings can wait for the next change.
		}
	}

	/// <summary>The settings file as-is, without command-line overrides —
	/// so the app's own writers never persist a launcher's flags.</summary>
	public static AppSettings LoadFile()
	{
		try
		{
			if (File.Exists(ConfigPath))
			{
				return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigPath), Json) ?? new AppSettings();
			}
		}
		catch
		{
			// Unreadable → defaults.
		}

		return new AppSettings();
	}

	/// <summary>Parse things like "Alt+Space" or "Ctrl+Shift+K" into Win32 modifier
	/// flags and a virtual-key code. Returns false if unparseable.</summary>
	public static bool TryParseHotkey(string hotkey, out uint modifiers, out uint key)
	{
		modifiers = 0;
		key = 0;
		// An empty or all-separator string yields no parts and returns false.
		foreach (var part in hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			switch (part.ToLowerInvariant())
			{
				case "alt":
					modifiers |= Native.MOD_ALT;
					break;
				case "ctrl" or "control":
					modifiers |= Native.MOD_CONTROL;
					break;
				case "shift":
					modifiers |= Native.MOD_SHIFT;
					break;
				case "win" or "windows":
					modifiers |= Native.MOD_WIN;
					break;
				default:
					// A second non-modifier part, or a name Keys does not know, makes the whole
					// hotkey invalid.
					if (key != 0 || !Enum.TryParse(part, true, out Keys k))
					{
						return false;
					}

					// Masking to the low 16 bits drops any Keys modifier flags and keeps only the
					// virtual-key code; Space gives 0x20.
					key = (uint)k & 0xFFFF;
					break;
			}
		}

		return key != 0 && modifiers != 0; // require at least one modifier (Alt+Space: key=VK_SPACE)
	}
}
