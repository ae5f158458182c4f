// Every test reads and writes the one settings.json under HOME (and one
// table of hotkeys): none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Toieba.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Each test starts with no settings file. Load writes a template when the file is missing.
    /// </summary>
    public SettingsTests() => File.Delete(AppSettings.ConfigPath);

    private static void WriteFile(string json)
    {
        // File.WriteAllText creates no folders, so the settings folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.ConfigPath)!);
        File.WriteAllText(AppSettings.ConfigPath, json);
    }

    [Fact]
    public void TheFileOverridesTheDefaultsAndTheCommandLineOverridesBoth()
    {
        WriteFile("""{"url": "https://file.example/", "hotkey": "Ctrl+Space", "checkUpdates": false}""");

        // Order of precedence, lowest first: defaults, the file, the command line. Url comes from
        // the --url argument, while Hotkey and CheckUpdates come from the file. Overridden is set
        // because an argument changed a value.
        var s = AppSettings.Load(["--url", "http://127.0.0.1:8000/"]);

        Assert.Equal("http://127.0.0.1:8000/", s.Url);
        Assert.Equal("Ctrl+Space", s.Hotkey);
        Assert.False(s.CheckUpdates);
        Assert.True(s.Overridden);
    }

    [Fact]
    public void LoadFallsBackToDefaults()
    {
        var first = AppSettings.Load([]);
        Assert.Equal("Alt+Space", first.Hotkey);
        // Load without a file leaves a template file on disk.
        Assert.True(File.Exists(AppSettings.ConfigPath));   // the template

        WriteFile("{ not json");
        // JSON that doesn't parse falls back to the default url instead of throwing.
        Assert.Equal(new AppSettings().Url, AppSettings.Load([]).Url);

        WriteFile("""{"url": "file:///etc/passwd"}""");
        // A url with a scheme the loader refuses keeps the default url. The same holds for one
        // given with --url.
        Assert.Equal(new AppSettings().Url, AppSettings.Load([]).Url);
        Assert.Equal(new AppSettings().Url, AppSettings.Load(["--url", "ftp://file.example/"]).Url);
    }

    [Fact]
    public void FlagsSetTheirSwitchesAndWelcomeImpliesShow()
    {
        // --stay and --devtools take no value, while --hotkey takes the argument after it.
        var plain = AppSettings.Load(["--stay", "--devtools", "--hotkey", "Ctrl+K"]);
        Assert.True(plain.Stay);
        Assert.True(plain.DevTools);
        Assert.False(plain.ShowOnStart);
        Assert.Equal("Ctrl+K", plain.Hotkey);

        var welcome = AppSettings.Load(["--welcome"]);
        Assert.True(welcome.Welcome);
        Assert.True(welcome.ShowOnStart);
        Assert.True(AppSettings.Load(["--show"]).ShowOnStart);
    }

    [Fact]
    public void SaveIsSkippedWhileACommandLineOverrideIsActive()
    {
        // While an override from the command line is active, Save writes nothing. The file still
        // holds the template's true and "Alt+Space".
        var s = AppSettings.Load(["--hotkey", "Ctrl+K"]);
        s.CheckUpdates = false;
        s.Save();
        Assert.True(AppSettings.LoadFile().CheckUpdates);
        Assert.Equal("Alt+Space", AppSettings.LoadFile().Hotkey);

        // Without overrides, the same change is saved.
        var plain = AppSettings.Load([]);
        plain.CheckUpdates = false;
        plain.Save();
        Assert.False(AppSettings.LoadFile().CheckUpdates);
    }

    [Fact]
    public void LoadFileIgnoresTheCommandLine()
    {
        WriteFile("""{"hotkey": "Ctrl+Space"}""");
        // Load with an override leaves the file as it was, and LoadFile reads only the file.
        AppSettings.Load(["--hotkey", "Ctrl+K"]);

        Assert.Equal("Ctrl+Space", AppSettings.LoadFile().Hotkey);
    }

    /// <summary>
    /// Case and spaces around "+" don't matter. Modifiers combine into MOD_* bits, and the key maps
    /// to its Keys value: "Ctrl + Shift + K" gives MOD_CONTROL|MOD_SHIFT and Keys.K.
    /// </summary>
    [Theory]
    [InlineData("Alt+Space", Native.MOD_ALT, (uint)Keys.Space)]
    [InlineData("Ctrl + Shift + K", Native.MOD_CONTROL | Native.MOD_SHIFT, (uint)Keys.K)]
    [InlineData("win+f12", Native.MOD_WIN, (uint)Keys.F12)]
    public void HotkeysParseToModifierBitsAndAKey(string hotkey, uint modifiers, uint key)
    {
        Assert.True(AppSettings.TryParseHotkey(hotkey, out var m, out var k));
        Assert.Equal(modifiers, m);
        Assert.Equal(key, k);
    }

    /// <summary>
    /// Refused cases: no modifier, two non-modifier keys, and a key name that isn't known.
    /// </summary>
    [Theory]
    [InlineData("Space")]
    [InlineData("Ctrl+J+K")]
    [InlineData("Ctrl+Nope")]
    public void HotkeysWithoutAModifierOrWithTwoOrUnknownKeysAreRefused(string hotkey)
    {
        Assert.False(AppSettings.TryParseHotkey(hotkey, out _, out _));
    }
}
