/*
 * Runs Snapshot.Save into a fixed temp file, then checks for the PNG signature and a non-empty
 * image.
 */
namespace Toieba.Tests;

public sealed class SnapshotTests
{
    [Fact]
    public void SaveWritesAPngOfTheLauncher()
    {
        var path = Path.Combine(Path.GetTempPath(), "toieba-snapshot.png");
        // Deleted first, so a leftover file can't pass.
        File.Delete(path);

        Snapshot.Save(path);

        var png = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        using var image = System.Drawing.Image.FromFile(path);
        Assert.True(image.Width > 0 && image.Height > 0);
    }
}
