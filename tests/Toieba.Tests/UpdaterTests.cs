/*
 * Tests Updater against a feed on loopback. The constructor picks a free port and starts an
 * HttpListener. It serves the JSON in feed at /latest.json, fixed bytes at /Toieba.exe, and 404
 * for any other path. It also saves settings whose UpdateUrl points at the feed, because
 * CheckAsync reads that URL from the settings file. Each test sets feed before calling CheckAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Toieba.Tests;

/// <summary>A feed served on 127.0.0.1 by an HttpListener.</summary>
public sealed class UpdaterTests : IDisposable
{
    private static readonly byte[] NewExe = Encoding.ASCII.GetBytes("MZ not really a program");
    private readonly HttpListener server = new();
    private readonly string root;
    private string feed = "";

    public UpdaterTests()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so the HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        root = $"http://127.0.0.1:{port}/";
        server.Prefixes.Add(root);
        server.Start();
        // Serve runs in the background until the listener closes. Then GetContextAsync throws and
        // the loop returns.
        _ = Serve();
        new AppSettings { UpdateUrl = root + "latest.json" }.Save();
    }

    public void Dispose() => server.Close();

    private async Task Serve()
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try { context = await server.GetContextAsync(); }
            catch (Exception) { return; }
            var body = context.Request.Url!.AbsolutePath switch
            {
                "/latest.json" => Encoding.UTF8.GetBytes(feed),
                "/Toieba.exe" => NewExe,
                _ => null,
            };
            // The status code is set before any body bytes are written.
            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        }
    }

    [Fact]
    public async Task ANewerVersionIsFoundAndDownloaded()
    {
        // 9.1.0 is newer than this build. The relative "Toieba.exe" resolves against the feed's
        // address.
        feed = """{"version": "9.1.0", "notes": "Faster.", "url": "Toieba.exe"}""";

        var found = await Updater.CheckAsync();

        Assert.NotNull(found);
        Assert.Equal(new Version(9, 1, 0), found!.Version);
        Assert.Equal("Faster.", found.Notes);
        Assert.Null(await Updater.DownloadAndRunAsync(found));
        // The file name uses Version.ToString(3): 9.1.0 gives "Toieba-9.1.0.exe".
        Assert.Equal(NewExe, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "Toieba-9.1.0.exe")));
    }

    [Fact]
    public async Task TheSameVersionOrAnUnreachableFeedFindsNothing()
    {
        // The same version as this build counts as up to date, since CheckAsync returns null when
        // version <= current.
        feed = $$"""{"version": "{{Installer.VersionText}}", "notes": "", "url": "Toieba.exe"}""";
        Assert.Null(await Updater.CheckAsync());

        // With the listener closed the request fails, and CheckAsync catches that and returns
        // null.
        server.Close();
        Assert.Null(await Updater.CheckAsync());
    }

    [Fact]
    public async Task AMissingDownloadGivesItsError()
    {
        feed = """{"version": "9.2.0", "notes": "", "url": "gone/Toieba.exe"}""";

        var found = await Updater.CheckAsync();

        Assert.Equal(new Uri(root + "gone/Toieba.exe"), found!.Url);
        // The 404 makes EnsureSuccessStatusCode throw, and its message is what DownloadAndRunAsync
        // returns.
        Assert.Contains("404", await Updater.DownloadAndRunAsync(found));
    }
}
