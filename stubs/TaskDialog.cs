// Stand-in for the TaskDialog API of .NET's Windows Forms, which .NET
// Framework 4.8 lacks: a small modal Form with the page's heading, text,
// verification check box and buttons. Only what src/toieba calls; not part
// of the Windows build.
using System.Drawing;

namespace System.Windows.Forms;

internal enum TaskDialogIcon
{
    None,
    Information,
    Warning,
}

internal class TaskDialogButton(string text, bool allowCloseDialog = true)
{
    /// <summary>
    /// The button text is fixed English here, whereas the real TaskDialog's standard OK button
    /// takes its caption from Windows in the system's language.
    /// </summary>
    public static TaskDialogButton OK { get; } = new("OK");
    public static TaskDialogButton Cancel { get; } = new("Cancel");

    public string Text { get; } = text;
    public bool AllowCloseDialog { get; } = allowCloseDialog;
}

internal sealed class TaskDialogVerificationCheckBox(string text)
{
    public string Text { get; } = text;
    public bool Checked { get; set; }
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon Icon { get; set; }
    public TaskDialogVerificationCheckBox? Verification { get; set; }
    public List<TaskDialogButton> Buttons { get; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    public static TaskDialogButton ShowDialog(TaskDialogPage page) => ShowDialog(null, page);

    /// <summary>Shows the page until a button closes it; closing the
    /// dialog by its frame answers Cancel.</summary>
    public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page)
    {
        var result = TaskDialogButton.Cancel;
        using var form = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = owner == null,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            TopMost = true,
        };
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(20, 16, 20, 14),
        };
        // No icon image is drawn here, unlike the real TaskDialog, which shows the page's icon.
        // Warning only turns the heading dark goldenrod, and any other icon leaves it navy.
        table.Controls.Add(new Label
        {
            Text = page.Heading ?? "",
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Font = new Font(form.Font.FontFamily, 11f, FontStyle.Bold),
            ForeColor = page.Icon == TaskDialogIcon.Warning ? Color.DarkGoldenrod : Color.Navy,
        });
        table.Controls.Add(new Label { Text = page.Text ?? "", AutoSize = true, MaximumSize = new Size(420, 0) });
        CheckBox? verification = null;
        if (page.Verification != null)
        {
            verification = new CheckBox { Text = page.Verification.Text, AutoSize = true, Checked = page.Verification.Checked };
            table.Controls.Add(verification);
        }
        var row = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
        foreach (var b in page.Buttons)
        {
            var button = new Button { Text = b.Text, AutoSize = true, MinimumSize = new Size(90, 30) };
            button.Click += (_, _) =>
            {
                if (!b.AllowCloseDialog)
                    return;
                result = b;
                form.Close();
            };
            row.Controls.Add(button);
            if (b == page.DefaultButton)
                form.AcceptButton = button;
        }
        table.Controls.Add(row);
        form.Controls.Add(table);
        form.ShowDialog(owner);
        if (page.Verification != null)
            page.Verification.Checked = verification!.Checked;
        return result;
    }
}
