using System.Threading;

namespace Toieba;

/// <summary>
/// Toieba for Windows — a launcher window around the web app, brought up with
/// a global hotkey.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Render the launcher straight to a PNG.
        if (Array.IndexOf(args, "--snapshot") is int s and >= 0 && s + 1 < args.Length)
        {
            Snapshot.Save(args[s + 1]);
            return;
        }

        if (args.Contains("--uninstall"))
        {
            Installer.Uninstall(args.Contains("--quiet"));
            return;
        }

        // Install, and with --launch start the installed copy.
        if (args.Contains("--install"))
        {
            var failure = Installer.Install(args.Contains("--autostart"), true, false);
            // A non-null result is the error text; it goes to stderr with exit code 1.
            if (failure != null)
            {
                Console.Error.WriteLine(failure);
                Environment.ExitCode = 1;
                return;
            }
            if (args.Contains("--launch"))
                Installer.Launch(Installer.InstalledExe, "--welcome");
            return;
        }

        // `Installer.ShouldOfferSetup` carries the rule for when the setup
        // window is shown; `--setup` exists to get to the window deliberately.
        if (Installer.ShouldOfferSetup(args))
        {
            using var setup = new SetupForm();
            Application.Run(setup);
            // Only the portable choice goes on to start the launcher. Every other result ends the
            // process here.
            if (setup.Result != SetupResult.Portable)
                return;
            args = [.. args, "--welcome"];
        }

        // Single instance: a second launch should bring the running one forward,
        // not start a second launcher.
        using var mutex = new Mutex(true, Installer.MutexName, out var first);

        // Named events let OTHER invocations drive the running window.
        using var toggle = new EventWaitHandle(false, EventResetMode.AutoReset, Installer.ShowEventName);
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, Installer.QuitEventName);

        // The events are opened before this check so that a later instance can signal the running
        // one.
        if (!first)
        {
            // AutoReset: one Set wakes the single registered wait once.
            toggle.Set();   // the running instance interprets this as show/hide
            return;
        }

        using var form = new LauncherForm(AppSettings.Load(args), false);

        // The events fire on pool threads; BeginInvoke marshals to the UI thread.
        var toggleReg = ThreadPool.RegisterWaitForSingleObject(toggle,
            (_, _) =>
            {
                // BeginInvoke throws once the form's handle is gone, so a signal arriving during
                // shutdown is dropped.
                try { form.BeginInvoke(form.ShowLauncher); }
                catch (Exception) { }
            }, null, Timeout.Infinite, false);
        // Quit is registered to fire only once; toggle keeps re-arming.
        var quitReg = ThreadPool.RegisterWaitForSingleObject(quit,
            (_, _) =>
            {
                try { form.BeginInvoke(form.ExitApp); }
                catch (Exception) { }
            }, null, Timeout.Infinite, true);

        form.StartAsync();
        // No form is passed, so hiding or closing the launcher doesn't end this loop by itself.
        Application.Run();          // message loop; runs until the app exits

        // The waits are unregistered before the form and handles are disposed at the end of Main,
        // so no new callback reaches a disposed form.
        toggleReg.Unregister(null);
        quitReg.Unregister(null);
    }
}
