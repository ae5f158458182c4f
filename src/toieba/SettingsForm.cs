/*
 * Builds a fixed-size, one-column settings dialog for the launcher's hotkey, Windows autostart and
 * update checks, with every text chosen in Japanese or English from the UI culture. Hotkey capture
 * runs through a read-only box: focusing it suspends the launcher's hotkey, each keystroke is
 * turned into a "Ctrl+Alt+Shift+Key" string and handed to the launcher, and leaving resumes the
 * hotkey and redraws the status line. Updates take two clicks that share the `found` field: the
 * first click checks, and once a version is known the next click downloads and runs it. The
 * autostart and notify boxes apply on every change, so there is no OK button.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Toieba;

/// <summary>The hotkey, startup, and whether to tell anyone about updates —
/// in one window, not pages.</summary>
internal sealed class SettingsForm : Form
{
    private readonly LauncherForm launcher;
    private readonly AppSettings cfg;
    private readonly bool ja;
    private readonly TextBox keyBox;
    private readonly Label keyStatus, updateStatus;
    private readonly Button updateBtn;
    /// <summary>
    /// The update already found, from a check or from SetFound; while it is non-null the update
    /// button downloads instead of checking.
    /// </summary>
    private Updater.Info? found;

    private string T(string japanese, string english) => ja ? japanese : english;

    public SettingsForm(LauncherForm launcher, AppSettings cfg)
    {
        Label Heading(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Yu Gothic UI Semibold", 10.5f),
            Margin = new Padding(0, 10, 0, 6),
        };

        Label Note(string text) => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 2, 0, 0),
        };

        LinkLabel Link(string text, Action go)
        {
            var l = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 0, 14, 0) };
            l.LinkClicked += (_, _) => go();
            return l;
        }

        // Must be set before the first call to T below, since T reads it; only a two-letter UI
        // language of "ja" picks Japanese.
        ja = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
        this.launcher = launcher;
        this.cfg = cfg;

        Text = T("トイエバの設定", "Toieba Settings");
        Font = new Font("Yu Gothic UI", 9.75f);
        // With AutoSize and GrowAndShrink the dialog takes the table's size, and Dpi scaling grows
        // it with the screen's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Icon = launcher.Icon;
        KeyPreview = true;

        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(20, 16, 20, 14),
        };

        // Hotkey
        table.Controls.Add(Heading(T("呼び出しキー", "Hotkey")));
        var keyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Read-only, so keystrokes never edit the text; ShortcutsEnabled off keeps combinations
        // like Ctrl+C from acting as clipboard shortcuts, so they reach OnKeyCapture instead.
        keyBox = new TextBox
        {
            ReadOnly = true,
            Width = 220,
            TextAlign = HorizontalAlignment.Center,
            BackColor = Color.FromArgb(244, 244, 242),
            Text = launcher.ActiveHotkey ?? cfg.Hotkey,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0),
            ShortcutsEnabled = false,
        };
        keyBox.Enter += (_, _) =>
        {
            // Enter and Leave pair SuspendHotkey with ResumeHotkey, so the suspension lasts only
            // while the box has focus.
            launcher.SuspendHotkey();
            keyStatus.Text = T("新しい組み合わせを押してください (Esc でやめる)",
                               "Press the new key combination (Esc to cancel)");
            keyStatus.ForeColor = Color.DimGray;
        };
        keyBox.Leave += (_, _) =>
        {
            launcher.ResumeHotkey();
            ShowKeyState();
        };
        keyBox.KeyDown += OnKeyCapture;
        // Marking every key as an input key sends Tab, arrows and Esc to OnKeyCapture instead of
        // moving focus or triggering the Close button.
        keyBox.PreviewKeyDown += (_, e) => e.IsInputKey = true;
        var reset = new Button { Text = T("既定に戻す", "Reset"), AutoSize = true, Margin = Padding.Empty };
        // Reset goes through SetKey like a captured key, so a taken Alt+Space is reported the same
        // way.
        reset.Click += (_, _) => SetKey("Alt+Space");
        keyRow.Controls.Add(keyBox);
        keyRow.Controls.Add(reset);
        table.Controls.Add(keyRow);
        // Assigned after the Enter handler that uses it, which is fine because that handler runs
        // only once the form is shown.
        keyStatus = Note("");
        table.Controls.Add(keyStatus);

        // Startup
        table.Controls.Add(Heading(T("起動", "Startup")));
        var auto = new CheckBox
        {
            Text = T("Windows の起動時に開始する", "Start with Windows"),
            AutoSize = true,
            Checked = Installer.IsAutoStart(),
            Margin = new Padding(0, 0, 0, 2),
        };
        // Applies to Windows at once on every toggle.
        auto.CheckedChanged += (_, _) => Installer.SetAutoStart(auto.Checked, null);
        table.Controls.Add(auto);

        // Version
        table.Controls.Add(Heading(T("バージョン", "Version")));
        var versionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        versionRow.Controls.Add(new Label
        {
            Text = "v" + Installer.VersionText,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 0),
        });
        updateBtn = new Button { Text = T("更新を確認", "Check for updates"), AutoSize = true, Margin = Padding.Empty };
        updateBtn.Click += async (_, _) => await OnUpdateClick();
        versionRow.Controls.Add(updateBtn);
        table.Controls.Add(versionRow);
        updateStatus = Note("");
        table.Controls.Add(updateStatus);
        var check = new CheckBox
        {
            Text = T("新しいバージョンが出たら知らせる", "Notify me about new versions"),
            AutoSize = true,
            Checked = cfg.CheckUpdates,
            Margin = new Padding(0, 6, 0, 0),
        };
        // Saved on every change, with no separate confirm step.
        check.CheckedChanged += (_, _) =>
        {
            cfg.CheckUpdates = check.Checked;
            cfg.Save();
        };
        table.Controls.Add(check);

        // More
        table.Controls.Add(Heading(T("そのほか", "More")));
        table.Controls.Add(Note(T("テーマ・言語・テーマカラーは、トイエバの入力欄の歯車 (または「設定」と入力) から変えられます。",
                                  "Theme, language and accent color are in Toieba's own settings (the gear, or type \"settings\").")));
        var links = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        links.Controls.Add(Link(T("ダウンロードページ", "Download page"),
            () => Open("https://downloads.example/toieba-windows/")));
        links.Controls.Add(Link(T("ブラウザ版", "Web version"), () => Open(cfg.Url)));
        links.Controls.Add(Link(T("設定ファイル", "Settings file"), () =>
        {
            // Saved first so Notepad opens the file with the current values.
            cfg.Save();
            try
            {
                // Quoted so a path with spaces stays one argument.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + AppSettings.ConfigPath + "\"") { UseShellExecute = true });
            }
            catch (Exception) { }
        }));
        table.Controls.Add(links);

        // Cancel result plus CancelButton make Esc close the dialog, except inside the key box,
        // where Esc is taken as input.
        var close = new Button
        {
            Text = T("閉じる", "Close"),
            AutoSize = true,
            MinimumSize = new Size(90, 30),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 16, 0, 0),
            DialogResult = DialogResult.Cancel,
        };
        close.Click += (_, _) => Close();
        table.Controls.Add(close);
        CancelButton = close;

        Controls.Add(table);
        ShowKeyState();
        // Focus starts on Close so the key box isn't focused on opening, which would suspend the
        // hotkey and start capturing.
        ActiveControl = close;
    }

    /// <summary>
    /// Any failure to open is ignored and nothing is shown.
    /// </summary>
    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    /// <summary>
    /// Three states: no registered key (null) is shown in red; a registered key that differs from
    /// the configured one, say Ctrl+Space when Alt+Space was asked for, is shown in gold; a match,
    /// ignoring case, shows the plain hint.
    /// </summary>
    private void ShowKeyState()
    {
        keyBox.Text = launcher.ActiveHotkey ?? cfg.Hotkey;
        if (launcher.ActiveHotkey == null)
        {
            keyStatus.Text = T("このキーはほかのアプリが使っています。別の組み合わせにしてください。",
                               "This key is used by another app. Choose another combination.");
            keyStatus.ForeColor = Color.Firebrick;
        }
        else if (!string.Equals(launcher.ActiveHotkey, cfg.Hotkey, StringComparison.OrdinalIgnoreCase))
        {
            keyStatus.Text = T($"{cfg.Hotkey} はほかのアプリが使っているため、代わりに {launcher.ActiveHotkey} を使っています。",
                               $"{cfg.Hotkey} is taken, so {launcher.ActiveHotkey} is used instead.");
            keyStatus.ForeColor = Color.DarkGoldenrod;
        }
        else
        {
            keyStatus.Text = T("ボックスをクリックして、新しい組み合わせを押すと変えられます。",
                               "Click the box and press a new combination to change it.");
            keyStatus.ForeColor = Color.DimGray;
        }
    }

    private void OnKeyCapture(object? sender, KeyEventArgs e)
    {
        e.SuppressKeyPress = true;
        e.Handled = true;
        var k = e.KeyCode;

        // Esc alone drops focus, which runs Leave, resuming the hotkey and restoring the status;
        // Esc with a modifier, such as Ctrl+Esc, falls through and can become the hotkey.
        if (k == Keys.Escape && e.Modifiers == 0)
        {
            ActiveControl = null;
            return;
        }
        // A lone modifier isn't a key; wait for the real one.
        if (k is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin)
            return;

        // A global hotkey needs a modifier or it fires while you're typing.
        if (e.Modifiers == 0 || e.Modifiers == Keys.Shift)
        {
            // The box keeps focus so another combination can be tried; the Windows key isn't part
            // of Modifiers, so Win combinations also end up here.
            keyStatus.Text = T("Ctrl か Alt を組み合わせてください (例: Ctrl+Space)",
                               "Include Ctrl or Alt (e.g. Ctrl+Space)");
            keyStatus.ForeColor = Color.Firebrick;
            return;
        }

        // Names are built in a fixed order, Ctrl, Alt, Shift, then the Keys name, so Shift+Ctrl+1
        // becomes "Ctrl+Shift+D1".
        var parts = new List<string>();
        if (e.Control) parts.Add("Ctrl");
        if (e.Alt) parts.Add("Alt");
        if (e.Shift) parts.Add("Shift");
        parts.Add(k.ToString());

        SetKey(string.Join("+", parts));
        ActiveControl = null;   // clears the highlight and stops it taking keystrokes
    }

    private void SetKey(string hotkey)
    {
        // On failure ShowKeyState first puts back the key that is really active, then its status
        // text is overwritten with the error; reversing the order would lose the error.
        if (!launcher.TrySetHotkey(hotkey))
        {
            ShowKeyState();
            keyStatus.Text = T($"{hotkey} はほかのアプリが使っていて登録できませんでした。",
                               $"Could not use {hotkey} (another app is using it).");
            keyStatus.ForeColor = Color.Firebrick;
            return;
        }
        // Same order on success: refresh from the launcher, then replace the status with the
        // confirmation.
        ShowKeyState();
        keyStatus.Text = T($"{hotkey} で呼び出せるようにしました。", $"Toieba now opens with {hotkey}.");
        keyStatus.ForeColor = Color.SeaGreen;
    }

    private async System.Threading.Tasks.Task OnUpdateClick()
    {
        // Disabled until the work ends so a second click can't start a parallel check or download;
        // both paths enable it again.
        updateBtn.Enabled = false;
        if (found != null)
        {
            updateStatus.Text = T("ダウンロードしています…", "Downloading…");
            // A null result means the download succeeded; otherwise it is the error text shown
            // after the label.
            var error = await Updater.DownloadAndRunAsync(found);
            updateStatus.Text = error == null
                ? T("セットアップ画面の「更新する」を押してください。", "Press \"Update\" in the setup window.")
                : T("ダウンロードできませんでした: ", "Download failed: ") + error;
            updateBtn.Enabled = true;
            return;
        }
        updateStatus.Text = T("確認しています…", "Checking…");
        // Stored so the next click downloads this version instead of checking again.
        found = await Updater.CheckAsync();
        if (found == null)
        {
            updateStatus.Text = T("最新のバージョンです。", "You're up to date.");
        }
        else
        {
            // ToString(3) shows major.minor.build, e.g. "1.4.2"; non-empty release notes go on the
            // next line.
            updateStatus.Text = T($"新しいバージョン v{found.Version.ToString(3)} があります。",
                                  $"Version {found.Version.ToString(3)} is available.")
                              + (found.Notes.Length > 0 ? "\n" + found.Notes : "");
            updateBtn.Text = T("今すぐ更新", "Update now");
        }
        updateBtn.Enabled = true;
    }

    /// <summary>
    /// Lets a caller hand over an update found elsewhere; the dialog then shows the same text as
    /// after a successful check, and the next click downloads it.
    /// </summary>
    public void SetFound(Updater.Info info)
    {
        found = info;
        updateStatus.Text = T($"新しいバージョン v{info.Version.ToString(3)} があります。",
                              $"Version {info.Version.ToString(3)} is available.")
                          + (info.Notes.Length > 0 ? "\n" + info.Notes : "");
        updateBtn.Text = T("今すぐ更新", "Update now");
    }
}
