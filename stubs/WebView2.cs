// Stand-in for the Microsoft.Web.WebView2 package (the Edge WebView2
// renderer), which has no build for Mono. It carries the real package's
// namespaces and names, with only the members LauncherForm and Snapshot use.
// It navigates by raising the events in the real order and honours Cancel,
// and paints the address it shows; it renders no HTML, so no page of it
// asks for a new window. Not part of the Windows build.
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class CoreWebView2Environment
    {
        /// <summary>Creates the user data folder, as the runtime does.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null)
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    internal sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    internal enum CoreWebView2CapturePreviewImageFormat
    {
        Png,
        Jpeg,
    }

    internal sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    internal sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    internal sealed class CoreWebView2(WinForms.WebView2 view)
    {
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return;
            Source = uri;
            view.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var image = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height));
            using (var g = Graphics.FromImage(image))
                view.Draw(g);
            image.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    internal class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics);

        /// <summary>The address it shows, where the page would be.</summary>
        internal void Draw(Graphics g)
        {
            g.Clear(Color.White);
            using var bar = new SolidBrush(Color.FromArgb(244, 244, 242));
            g.FillRectangle(bar, 0, 0, Width, 44);
            TextRenderer.DrawText(g, CoreWebView2?.Source ?? "", Font, new Rectangle(16, 0, Width - 32, 44),
                Color.DimGray, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
