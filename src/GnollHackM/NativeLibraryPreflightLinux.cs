/*
 * Handles a failure to load the native game library on Linux: it classifies the loader error,
 * reports it to Sentry with tags, prints an explanation to stderr, shows it in a desktop dialog if
 * one can start, and ends the process with code 1. Each reporting step swallows its own errors, so
 * a broken step does not stop the user from seeing the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Sentry;

namespace GnollHackM;

internal static class NativeLibraryPreflightLinux
{
    private const string ReasonGlibc = "glibc";
    private const string ReasonMissing = "missing";
    private const string ReasonOther = "other";

    /// <summary>
    /// Lazy reads the version once on first use and caches it, thread-safely by default.
    /// </summary>
    private static readonly Lazy<string> _glibcVersion = new(ReadGlibcVersion);

    [DllImport("libc.so.6", EntryPoint = "gnu_get_libc_version")]
    private static extern nint gnu_get_libc_version();

    public static string GlibcVersion => _glibcVersion.Value;

    /// <summary>
    /// Returns "unknown" when the call fails, for example when libc.so.6 cannot be loaded, or when
    /// the result is empty.
    /// </summary>
    private static string ReadGlibcVersion()
    {
        try
        {
            string version = Marshal.PtrToStringAnsi(gnu_get_libc_version());
            return string.IsNullOrEmpty(version) ? "unknown" : version;
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Never returns normally. A null exception gives an empty message, which skips the glibc check
    /// and leaves classification to the file test.
    /// </summary>
    public static void HandleNativeLoadFailure(Exception ex)
    {
        string message = ex?.Message ?? "";
        string reason = GetReason(message);

        CaptureLoadFailure(ex, reason);

        try
        {
            // Make sure the report is out before the process exits.
            SentrySdk.Flush(TimeSpan.FromSeconds(3));
        }
        catch (Exception)
        {
            // Reporting is optional; the user must still see what is going on.
        }

        string text = GetFailureMessage(reason, message);

        try { Console.Error.WriteLine(text); } catch (Exception) { }

        ShowDialog(text);

        Environment.Exit(1);
    }

    private static string GetReason(string message)
    {
        // The glibc check comes first, because the library file can exist yet still need a newer
        // glibc.
        if (message.Contains("version `GLIBC_", StringComparison.Ordinal))
            return ReasonGlibc;

        try
        {
            // "missing" is chosen only when the file is absent from the app directory. If the file
            // exists, or the check throws, the reason is "other".
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "libgnollhacklinux.so")))
            {
                return ReasonMissing;
            }
        }
        catch (Exception)
        {
        }

        return ReasonOther;
    }

    private static void CaptureLoadFailure(Exception ex, string reason)
    {
        string glibc;
        try
        {
            // Read before capturing so the tag holds the same value that the user message shows.
            glibc = GlibcVersion;
            SentrySdk.CaptureException(ex, scope =>
            {
                // Fingerprinting on the reason keeps the glibc, missing and other failures in
                // separate issue groups.
                scope.SetFingerprint("native-library-load-failure", "libgnollhacklinux.so", reason);
                scope.SetTag("native_load.reason", reason);
                scope.SetTag("native_load.file", "libgnollhacklinux.so");
                scope.SetTag("linux.glibc", glibc);
            });
        }
        catch (Exception)
        {
        }
    }

    private static string GetFailureMessage(string reason, string message)
    {
        string name = "libgnollhacklinux.so";
        const string download = "Please download GnollHack again. If you installed it through Steam, you can also verify the integrity of its game files.";

        if (reason == ReasonGlibc)
        {
            // Needs at least one dot: "GLIBC_2.42" gives "2.42", while a bare "GLIBC_2" does not
            // match and yields "unknown".
            var match = Regex.Match(message, @"GLIBC_(\d+(\.\d+)+)");
            string required = match.Success ? match.Groups[1].Value : "unknown";

            return $"GnollHack needs a newer GNU C Library (glibc) than this system has.\n" +
                   $"\n" +
                   $"Its game library ({name}) needs glibc {required} or newer, and this system has glibc {GlibcVersion}.\n" +
                   $"\n" +
                   $"Please update your Linux distribution to a newer release.";
        }

        if (reason == ReasonMissing)
        {
            return $"GnollHack could not find its game library ({name}). The installation appears to be incomplete.\n" +
                   $"\n" +
                   $"{download}";
        }

        string text = $"GnollHack could not load its game library ({name}).";
        string detail = GetFirstLoaderLine(message);
        if (!string.IsNullOrEmpty(detail))
            text += $"\n\n{detail}";
        text += $"\n\n{download}";
        return text;
    }

    private static string GetFirstLoaderLine(string message)
    {
        // Entries are trimmed and blank lines dropped, so lines[1] is the second line with text in
        // it.
        string[] lines = message.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The first line is a generic "Error loading shared library ..."
        // wrapper. The useful part is the rest, e.g. "libc.so.6: version
        // `GLIBC_2.42' not found ...".
        return lines.Length > 1 ? lines[1] : "";
    }

    /// <summary>
    /// Does nothing without DISPLAY or WAYLAND_DISPLAY. Otherwise the tools are tried in order, and
    /// the first one that starts blocks until the user closes it.
    /// </summary>
    internal static void ShowDialog(string text)
    {
        try
        {
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            string wayland = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");

            if (string.IsNullOrEmpty(display) && string.IsNullOrEmpty(wayland))
                return;

            string[][] candidates =
            [
                ["zenity",   "--error", "--no-markup", "--title=GnollHack", "--text=" + text],
                ["kdialog",  "--title", "GnollHack", "--error", text],
                ["xmessage", "-title",  "GnollHack", "-center", text],
            ];

            foreach (string[] candidate in candidates)
            {
                string path = FindOnPath(candidate[0]);
                if (path is null)
                    continue;

                try
                {
                    // ArgumentList passes each element as one argument, so message text with
                    // spaces or quotes arrives intact.
                    var psi = new ProcessStartInfo(path) { UseShellExecute = false };
                    for (int i = 1; i < candidate.Length; i++)
                        psi.ArgumentList.Add(candidate[i]);

                    using Process process = Process.Start(psi);
                    if (process is null)
                        continue;

                    process.WaitForExit();
                    return;
                }
                catch (Exception)
                {
                    // Try the next one.
                }
            }
        }
        catch (Exception)
        {
            // Nothing more to do.
        }
    }

    /// <summary>
    /// Returns the first PATH directory entry where the file exists, or null when PATH is unset or
    /// nothing matches.
    /// </summary>
    private static string FindOnPath(string fileName)
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;

        foreach (string dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            string full = Path.Combine(dir, fileName);
            if (File.Exists(full))
                return full;
        }

        return null;
    }
}
