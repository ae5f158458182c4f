/*
 * Runs the launcher: a borderless, always-on-top tool window that hosts a WebView2, toggled by a
 * global hotkey, with a tray icon and its menu for everything else. The constructor builds the
 * window, and StartAsync has to run after it to create the handle, register a hotkey, start the
 * web view and keep it on the configured origin. Every hotkey uses one id on this window's handle,
 * so WndProc, SuspendHotkey, ResumeHotkey and TrySetHotkey all act on the same registration. In
 * snapshot mode the tray icon, hotkey, update check and hiding are all skipped.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Toieba;

/// <summary>The launcher: a borderless window around the web app, shown and
/// hidden with the global hotkey, with a tray icon for the rest.</summary>
internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Only one id is ever used, so a new combination can be registered only after the old one is
    /// unregistered, which is why TrySetHotkey suspends first.
    /// </summary>
    private const int HotkeyId = 1;
    /// <summary>
    /// This is the size at scale 1; ShowLauncher multiplies it by the screen's scale, so 1.5 gives
    /// 1080×690.
    /// </summary>
    private static readonly Size BaseSize = new(720, 460);

    // Tried in turn when another app holds cfg.Hotkey.
    private static readonly string[] FallbackHotkeys = { "Ctrl+Space", "Alt+Shift+Space", "Ctrl+Alt+Space" };

    private readonly AppSettings cfg;
    private readonly bool snapshot;
    private readonly bool ja;
    private readonly NotifyIcon? tray;
    private SettingsForm? settings;
    private Updater.Info? found;
    /// <summary>
    /// This is true while the modal welcome dialog is open, because the dialog takes focus and
    /// would otherwise make Deactivate hide the launcher behind it.
    /// </summary>
    private bool welcoming;

    private string T(string japanese, string english) => ja ? japanese : english;

    /// <summary>The web app's view (Snapshot captures it).</summary>
    internal WebView2 Web { get; }

    /// <summary>The combination registered now; null when none could be.</summary>
    public string? ActiveHotkey { get; private set; }

    /// <param name="snapshot">Only render: no hotkey, no tray icon, no update
    /// check, no hiding.</param>
    public LauncherForm(AppSettings cfg, bool snapshot)
    {
        ja = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
        this.cfg = cfg;
        this.snapshot = snapshot;

        Text = "トイエバ";
        Font = new Font("Yu Gothic UI", 9.75f);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.White;
        ClientSize = BaseSize;

        Web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(Web);
        // Returning here leaves tray null, so every later tray?. call does nothing in snapshot
        // mode.
        if (snapshot)
            return;

        var menu = new ContextMenuStrip();
        menu.Items.Add(T("開く", "Open"), null, (_, _) => ShowLauncher());
        menu.Items.Add(T("設定", "Settings"), null, (_, _) => OpenSettings());
        menu.Items.Add(T("終了", "Quit"), null, (_, _) => ExitApp());
        tray = new NotifyIcon { Text = "トイエバ", Icon = Icon, ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                ShowLauncher();
        };
        // A click does something only once NotifyUpdateAsync has stored a newer version in found.
        tray.BalloonTipClicked += (_, _) =>
        {
            if (found != null)
                OpenSettings().SetFound(found);
        };
        Deactivate += (_, _) =>
        {
            if (!cfg.Stay && !welcoming)
                Hide();
        };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ExStyle |= Native.WS_EX_TOOLWINDOW;
            p.ClassStyle |= Native.CS_DROPSHADOW;
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.RoundCorners(Handle);
        Native.SetFrame(Handle, Color.FromArgb(220, 220, 216), false);
    }

    protected override void WndProc(ref Message m)
    {
        // The message still reaches base.WndProc after the toggle, and all other messages pass
        // straight through.
        if (m.Msg == Native.WM_HOTKEY)
            ShowLauncher();
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            tray?.Dispose();
        base.Dispose(disposing);
    }

    public async Task StartAsync()
    {
        // RegisterHotKey below also needs the handle, which would otherwise exist only once the
        // form is first shown.
        _ = Handle;     // Program's events BeginInvoke on it
        if (!snapshot)
        {
            // The configured key is tried first, then each fallback, and the first that registers
            // wins. If cfg.Hotkey is Alt+Space and another app holds it, Ctrl+Space is tried next.
            // If none register, ActiveHotkey stays null, which the welcome text reports.
            foreach (var hotkey in FallbackHotkeys.Prepend(cfg.Hotkey))
            {
                if (Register(hotkey))
                {
                    ActiveHotkey = hotkey;
                    break;
                }
            }
        }

        var env = await CoreWebView2Environment.CreateAsync(null, AppSettings.DataDir);
        await Web.EnsureCoreWebView2Async(env);
        var core = Web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = cfg.DevTools;
        // The web app stays in its origin; anything else opens in the browser.
        core.NavigationStarting += (_, e) =>
        {
            // Only scheme, host and port are compared, so any path on the app's own server stays
            // in the view, and a string that isn't an absolute URI counts as foreign.
            if (!IsAppOrigin(e.Uri))
            {
                e.Cancel = true;
                OpenInBrowser(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            if (!IsAppOrigin(e.Uri))
            {
                e.Handled = true;
                OpenInBrowser(e.Uri);
            }
        };
        // The handlers are attached before this first Navigate, so the start URL itself passes the
        // origin check.
        core.Navigate(cfg.Url);
        if (snapshot)
            return;

        // The check isn't awaited, so startup doesn't wait for the network.
        if (cfg.CheckUpdates)
            _ = NotifyUpdateAsync();
        if (cfg.ShowOnStart)
            ShowLauncher();
        if (cfg.Welcome)
            ShowWelcome();
    }

    /// <summary>Show it on the screen under the cursor, or hide it when it is
    /// shown and focused.</summary>
    public void ShowLauncher()
    {
        // A window that is visible but not focused is brought forward rather than hidden.
        if (Visible && ContainsFocus)
        {
            Hide();
            return;
        }
        var screen = Screen.FromPoint(Cursor.Position);
        var scale = Native.ScaleOf(screen);
        Size = new Size((int)(BaseSize.Width * scale), (int)(BaseSize.Height * scale));
        var area = screen.WorkingArea;
        // The window is centred across the working area and placed a third of the way down. With a
        // 1920×1040 area at 0,0 and a 720×460 window, the location is (600, 193), with integer
        // division dropping the fraction.
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 3);
        Show();
        Activate();
        Native.BringToFront(Handle);
        Web.Focus();
    }

    public void ExitApp()
    {
        SuspendHotkey();
        tray?.Dispose();
        Application.Exit();
    }

    public void SuspendHotkey() => Native.UnregisterHotKey(Handle, HotkeyId);

    public void ResumeHotkey()
    {
        if (ActiveHotkey != null)
            Register(ActiveHotkey);
    }

    /// <summary>Register a new combination and save it; when another app
    /// holds it, the old one stays.</summary>
    public bool TrySetHotkey(string hotkey)
    {
        // The old registration has to be released first because both use HotkeyId. On failure,
        // ActiveHotkey still holds the old combination, so ResumeHotkey restores it.
        SuspendHotkey();
        if (!Register(hotkey))
        {
            ResumeHotkey();
            return false;
        }
        ActiveHotkey = hotkey;
        cfg.Hotkey = hotkey;
        cfg.Save();
        return true;
    }

    /// <summary>
    /// A string that doesn't parse fails before RegisterHotKey is called. MOD_NOREPEAT keeps a
    /// held-down combination from repeating WM_HOTKEY.
    /// </summary>
    private bool Register(string hotkey) =>
        AppSettings.TryParseHotkey(hotkey, out var modifiers, out var key)
        && Native.RegisterHotKey(Handle, HotkeyId, modifiers | Native.MOD_NOREPEAT, key);

    private bool IsAppOrigin(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var u)
        && Uri.Compare(u, new Uri(cfg.Url), UriComponents.SchemeAndServer, UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase) == 0;

    private static void OpenInBrowser(string uri)
    {
        // If the URL can't be opened, it is dropped with no message.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private SettingsForm OpenSettings()
    {
        // One settings window is reused; a new one is made only when none has been opened yet or
        // the last one was closed and disposed.
        if (settings == null || settings.IsDisposed)
        {
            settings = new SettingsForm(this, cfg);
            settings.Show();
        }
        settings.Activate();
        return settings;
    }

    private async Task NotifyUpdateAsync()
    {
        found = await Updater.CheckAsync();
        if (found != null)
        {
            // The timeout is in milliseconds, and the version is shown in three parts, such as
            // 1.2.0.
            tray?.ShowBalloonTip(10000, T("トイエバの新しいバージョン", "A new version of Toieba"),
                T($"v{found.Version.ToString(3)} があります。クリックして更新できます。",
                  $"Version {found.Version.ToString(3)} is available. Click to update."), ToolTipIcon.Info);
        }
    }

    private void ShowWelcome()
    {
        var page = new TaskDialogPage
        {
            Caption = "トイエバ",
            Heading = T("トイエバへようこそ", "Welcome to Toieba"),
            Text = ActiveHotkey == null
                ? T("呼び出しキーはほかのアプリが使っています。タスクトレイのアイコンの「設定」で変えてください。",
                    "The hotkey is used by another app. Change it in Settings from the tray icon.")
                : T($"{ActiveHotkey} でいつでも呼び出せます。もう一度押すと隠れます。",
                    $"Press {ActiveHotkey} to bring it up at any time, and again to hide it."),
            Icon = TaskDialogIcon.Information,
        };
        page.Buttons.Add(TaskDialogButton.OK);
        welcoming = true;
        TaskDialog.ShowDialog(this, page);
        welcoming = false;
    }
}
