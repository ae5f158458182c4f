/*
 * Shows a fixed dialog that either installs this copy, or updates an older installed one, or
 * records it as portable, and reports the choice through Result. Result stays Cancelled when the
 * window is closed any other way. Update mode applies only when an installed version exists and is
 * older than the running one: then the button reads Update and the autostart box keeps its current
 * state. A failed install leaves the window open with the message shown in red.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Toieba;

internal enum SetupResult
{
    Cancelled,
    Installed,
    Portable,
}

/// <summary>The window a first direct launch (or `--setup`) shows: install,
/// update an older installed version, or use this copy without installing.</summary>
internal sealed class SetupForm : Form
{
    private readonly bool ja;

    private string T(string japanese, string english) => ja ? japanese : english;

    public SetupResult Result { get; private set; } = SetupResult.Cancelled;

    public SetupForm()
    {
        // A width limit of 400 with height 0 lets the text wrap at 400 pixels and grow to any
        // height.
        Label Note(string text) => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 2, 0, 0),
        };

        ja = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
        var installed = Installer.InstalledVersion();
        // Not installed, or installed at the same or a newer version, means a fresh install. With
        // 1.1.0 installed and 1.2.0 running, it is an update.
        var update = installed != null && installed < Installer.CurrentVersion;

        Text = T("トイエバのセットアップ", "Toieba Setup");
        Font = new Font("Yu Gothic UI", 9.75f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;

        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(20, 16, 20, 14),
        };

        table.Controls.Add(new Label
        {
            Text = T("トイエバ", "Toieba"),
            AutoSize = true,
            Font = new Font("Yu Gothic UI Semibold", 14f),
            Margin = new Padding(0, 4, 0, 6),
        });
        table.Controls.Add(Note(T("打てば返る万能ボックス。呼び出しキーでいつでも開けます。",
                                  "A box that answers what you type, opened at any time with a hotkey.")));
        if (update)
        {
            table.Controls.Add(Note(T($"インストール済みの v{installed!.ToString(3)} を v{Installer.VersionText} に更新します。",
                                      $"Updates the installed v{installed!.ToString(3)} to v{Installer.VersionText}.")));
        }

        // A fresh install starts with this box checked, while an update keeps whatever autostart
        // state is already set.
        var auto = new CheckBox
        {
            Text = T("Windows の起動時に開始する", "Start with Windows"),
            AutoSize = true,
            Checked = !update || Installer.IsAutoStart(),
            Margin = new Padding(0, 12, 0, 2),
        };
        table.Controls.Add(auto);
        var startMenu = new CheckBox
        {
            Text = T("スタートメニューに追加する", "Add to the Start menu"),
            AutoSize = true,
            Checked = true,
            Margin = new Padding(0, 0, 0, 2),
        };
        table.Controls.Add(startMenu);
        // This label starts empty and is filled only by a failed install.
        var error = Note("");
        error.ForeColor = Color.Firebrick;
        table.Controls.Add(error);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0) };
        var portable = new Button { Text = T("インストールせずに使う", "Use without installing"), AutoSize = true, MinimumSize = new Size(90, 30) };
        portable.Click += (_, _) =>
        {
            // Recording this exe's path in the settings file is what marks this copy as portable.
            var s = AppSettings.LoadFile();
            s.PortablePath = Installer.CurrentExe;
            s.Save();
            Result = SetupResult.Portable;
            Close();
        };
        var install = new Button
        {
            Text = update ? T("更新する", "Update") : T("インストール", "Install"),
            AutoSize = true,
            MinimumSize = new Size(90, 30),
            Margin = new Padding(8, 3, 0, 3),
        };
        install.Click += (_, _) =>
        {
            var failure = Installer.Install(auto.Checked, startMenu.Checked);
            if (failure != null)
            {
                error.Text = failure;
                return;
            }
            // The installed copy is started only after Install reports no failure, and only then
            // does this window close.
            Installer.Launch(Installer.InstalledExe, "--welcome");
            Result = SetupResult.Installed;
            Close();
        };
        buttons.Controls.Add(portable);
        buttons.Controls.Add(install);
        table.Controls.Add(buttons);
        // Pressing Enter triggers install.
        AcceptButton = install;

        Controls.Add(table);
        ActiveControl = install;
    }
}
