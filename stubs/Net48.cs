// Stand-in: what .NET on Windows has and .NET Framework 4.8 lacks, for the
// net48 build that runs under Mono. Only what src/toieba calls; not part of
// the Windows build.
using System.Reflection;

namespace Toieba;

/// <summary>What the Windows Forms SDK generates for .NET 6 and later.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48
{
    extension(Environment)
    {
        /// <summary>The program's own exe. Under Mono the process is mono
        /// itself, so it is the entry assembly's file.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId
        {
            get
            {
                using var me = System.Diagnostics.Process.GetCurrentProcess();
                return me.Id;
            }
        }
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string s)
    {
        /// <summary>Mono's own Split throws on the trim flag, so trim here.</summary>
        public string[] Split(char separator, StringSplitOptions options)
        {
            var parts = s.Split(new[] { separator }, StringSplitOptions.None);
            if ((options & StringSplitOptions.TrimEntries) != 0)
                parts = Array.ConvertAll(parts, p => p.Trim());
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0
                ? Array.FindAll(parts, p => p.Length > 0)
                : parts;
        }

        public bool Contains(string value, StringComparison comparison) =>
            s.IndexOf(value, comparison) >= 0;
    }
}
