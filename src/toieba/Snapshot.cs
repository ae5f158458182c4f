using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Toieba;

/// <summary>`--snapshot PATH`: the launcher rendered straight to a PNG.</summary>
internal static class Snapshot
{
    /// <summary>Lays the launcher out where the user doesn't see it, waits for
    /// its first navigation, and captures the web view. Runs its own message
    /// loop, since it comes before any.</summary>
    public static void Save(string path)
    {
        using var form = new LauncherForm(AppSettings.Load(Environment.GetCommandLineArgs()), true)
        {
            Location = new Point(-32000, -32000),
        };
        var navigated = new TaskCompletionSource<bool>();
        form.Web.NavigationCompleted += (_, _) => navigated.TrySetResult(true);
        form.Shown += async (_, _) =>
        {
            try
            {
                await form.StartAsync();
                await navigated.Task;
                using var file = File.Create(path);
                await form.Web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            }
            finally
            {
                form.Close();
            }
        };
        Application.Run(form);
    }
}
