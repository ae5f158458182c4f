/*
 * Runs LauncherForm inside the test process. Each test deletes the settings file, builds a form
 * from default settings with update checks off, and calls StartAsync before checking the hotkey,
 * navigation and visibility. To force the fallback and refusal cases, a test registers a
 * combination first under id 7 with no window (IntPtr.Zero), so the form's own registration of it
 * fails. Every such registration is undone in a finally block, because the next test expects
 * "Alt+Space" to be free.
 */
using System.Reflection;

namespace Toieba.Tests;

public sealed class LauncherTests : IDisposable
{
    private readonly AppSettings cfg;
    private readonly LauncherForm form;

    public LauncherTests()
    {
        // With no file and no arguments, Load returns defaults, so the hotkey below is the default
        // "Alt+Space".
        File.Delete(AppSettings.ConfigPath);
        cfg = AppSettings.Load([]);
        cfg.CheckUpdates = false;
        form = new LauncherForm(cfg, false);
    }

    public void Dispose()
    {
        form.SuspendHotkey();
        form.Dispose();
    }

    [Fact]
    public void StartRegistersTheHotkeyOpensTheAppAndTogglesTheWindow()
    {
        // Wait blocks until StartAsync finishes, so the assertions see the registered hotkey and
        // the completed first navigation.
        form.StartAsync().Wait();

        Assert.Equal("Alt+Space", form.ActiveHotkey);
        Assert.Equal(cfg.Url, form.Web.CoreWebView2.Source);
        Assert.True(Directory.Exists(AppSettings.DataDir));
        // Starting leaves the window hidden, since ShowOnStart is off in the default settings.
        Assert.False(form.Visible);

        // ShowLauncher toggles: hidden to shown, then back to hidden.
        form.ShowLauncher();
        Assert.True(form.Visible);
        form.ShowLauncher();
        Assert.False(form.Visible);

        // Builds the message that a pressed hotkey delivers and feeds it to the protected WndProc
        // through reflection. The window is hidden at this point, so the press must show it.
        var hotkey = Message.Create(form.Handle, Native.WM_HOTKEY, IntPtr.Zero, IntPtr.Zero);
        typeof(LauncherForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(form, [hotkey]);
        Assert.True(form.Visible);
    }

    [Fact]
    public void ATakenHotkeyFallsBackToAnother()
    {
        // Turns the configured combination into the modifier bits and key code that RegisterHotKey
        // takes.
        Assert.True(AppSettings.TryParseHotkey(cfg.Hotkey, out var modifiers, out var key));
        Assert.True(Native.RegisterHotKey(IntPtr.Zero, 7, modifiers, key));
        try
        {
            form.StartAsync().Wait();
            Assert.NotNull(form.ActiveHotkey);
            Assert.NotEqual(cfg.Hotkey, form.ActiveHotkey);
        }
        finally
        {
            Native.UnregisterHotKey(IntPtr.Zero, 7);
        }
    }

    [Fact]
    public void SettingAHotkeySavesItAndATakenOneKeepsTheOld()
    {
        form.StartAsync().Wait();

        // TrySetHotkey both registers the new combination and writes it to the settings file,
        // which LoadFile reads back.
        Assert.True(form.TrySetHotkey("Ctrl+Shift+K"));
        Assert.Equal("Ctrl+Shift+K", form.ActiveHotkey);
        Assert.Equal("Ctrl+Shift+K", AppSettings.LoadFile().Hotkey);

        Assert.True(AppSettings.TryParseHotkey("Ctrl+J", out var modifiers, out var key));
        Assert.True(Native.RegisterHotKey(IntPtr.Zero, 7, modifiers, key));
        try
        {
            // Ctrl+J is already held under id 7, so the change is refused.
            Assert.False(form.TrySetHotkey("Ctrl+J"));
        }
        finally
        {
            Native.UnregisterHotKey(IntPtr.Zero, 7);
        }
        // After the refusal, both the active hotkey and the saved one keep the previous value.
        Assert.Equal("Ctrl+Shift+K", form.ActiveHotkey);
        Assert.Equal("Ctrl+Shift+K", AppSettings.LoadFile().Hotkey);
        // The old combination is still registered: nobody else can take it.
        Assert.True(AppSettings.TryParseHotkey("Ctrl+Shift+K", out modifiers, out key));
        Assert.False(Native.RegisterHotKey(IntPtr.Zero, 8, modifiers, key));
    }

    [Fact]
    public void ALinkToAnotherOriginDoesNotNavigateTheView()
    {
        form.StartAsync().Wait();
        var core = form.Web.CoreWebView2;

        // A relative path resolved against cfg.Url stays on the same origin, so the navigation
        // completes and Source changes.
        core.Navigate(new Uri(new Uri(cfg.Url), "todo").ToString());
        Assert.EndsWith("/todo", core.Source);

        core.Navigate("https://elsewhere.example/page");
        Assert.EndsWith("/todo", core.Source);
    }
}
