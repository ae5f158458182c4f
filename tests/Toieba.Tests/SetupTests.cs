/*
 * Drives SetupForm the way a user would. Each test starts with no settings file, runs the form in
 * its own message loop, clicks a button by its text once the form is shown, and reads Result after
 * Application.Run returns. It then checks what Installer and AppSettings left in the settings file
 * and in the registry.
 */
using Microsoft.Win32;

namespace Toieba.Tests;

public sealed class SetupTests
{
    public SetupTests() => File.Delete(AppSettings.ConfigPath);

    /// <summary>Runs the window as Program does, pressing the named button.</summary>
    private static SetupResult Press(string button, Action<SetupForm>? before = null)
    {
        using var setup = new SetupForm();
        // The before callback runs before the loop starts, so it can set controls ahead of the
        // click.
        before?.Invoke(setup);
        setup.Shown += (_, _) => Find<Button>(setup, button)!.PerformClick();
        Application.Run(setup);
        return setup.Result;
    }

    /// <summary>
    /// Depth-first search on exact Text, returning the first match in control order, or null if
    /// nothing matches.
    /// </summary>
    private static T? Find<T>(Control parent, string text) where T : Control =>
        parent.Controls.Cast<Control>()
            .Select(c => c is T t && t.Text == text ? t : Find<T>(c, text))
            .FirstOrDefault(c => c != null);

    [Fact]
    public void UsingWithoutInstallingIsRememberedForThisCopy()
    {
        Assert.True(Installer.ShouldOfferSetup([]));

        Assert.Equal(SetupResult.Portable, Press("Use without installing"));

        // The path of this exe is stored as PortablePath. From then on setup is offered again only
        // when --setup is given.
        Assert.Equal(Installer.CurrentExe, AppSettings.LoadFile().PortablePath);
        Assert.False(Installer.ShouldOfferSetup([]));
        Assert.True(Installer.ShouldOfferSetup(["--setup"]));
        Assert.False(Installer.ShouldOfferSetup(["--show"]));
    }

    [Fact]
    public void InstallCopiesTheExeAndRegistersItUntilUninstalled()
    {
        // The Start menu box is cleared before Install is clicked.
        var result = Press("Install", setup => Find<CheckBox>(setup, "Add to the Start menu")!.Checked = false);

        Assert.Equal(SetupResult.Installed, result);
        Assert.True(File.Exists(Installer.InstalledExe));
        Assert.True(Installer.IsAutoStart());
        using (var entry = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Toieba"))
            Assert.Equal($"\"{Installer.InstalledExe}\" --uninstall", entry?.GetValue("UninstallString"));

        Installer.Uninstall(quiet: true);

        // Uninstall removes both autostart and the uninstall key.
        Assert.False(Installer.IsAutoStart());
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Toieba"));
    }
}
