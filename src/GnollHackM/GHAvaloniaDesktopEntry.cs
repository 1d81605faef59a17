using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using GnollHackX;
using Microsoft.Maui.Storage;


namespace GnollHackM;

/// <summary>
/// Adds and removes a GnollHack entry in the application menus of the Linux desktop when running as an AppImage.
/// The entry names the AppImage in TryExec, so after the AppImage has been moved the entry is written again
/// when the entry is checked.
/// </summary>
internal static class GHAvaloniaDesktopEntry
{
    /// <summary>
    /// The preference holding the answer to the question about adding the menu entry
    /// </summary>
    public const string AskedPreferenceKey = "AppImageMenuEntryAsked";

    private const string EntryFileName = "gnollhack-appimage.desktop";
    private const string IconName = "gnollhack-appimage";
    /* The marker line identifies an entry written by this class */
    private const string MarkerLine = "X-GnollHack-AppImage=true";
    private const string TryExecPrefix = "TryExec=";

    /// <summary>
    /// The path of the AppImage executable, or null when not running as an AppImage
    /// </summary>
    private static string? AppImagePath
    {
        get { return Environment.GetEnvironmentVariable("APPIMAGE"); }
    }

    private static string DataHome
    {
        get
        {
            string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Following the XDG base directory rule, a relative XDG_DATA_HOME is ignored and
            // ~/.local/share is used instead.
            if (string.IsNullOrEmpty(dataHome) || !Path.IsPathRooted(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return dataHome;
        }
    }

    private static string ApplicationsDirectory
    {
        get { return Path.Combine(DataHome, "applications"); }
    }

    private static string EntryPath
    {
        get { return Path.Combine(ApplicationsDirectory, EntryFileName); }
    }

    private static string IconDirectory
    {
        get { return Path.Combine(DataHome, "icons", "hicolor"); }
    }

    private static string IconPath
    {
        get { return Path.Combine(IconDirectory, "512x512", "apps", "gnollhack-appimage.png"); }
    }

    /// <summary>
    /// Whether the application can add the menu entry at all, i.e. running as an AppImage
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try
            {
                string? appImage = AppImagePath;
                return !string.IsNullOrEmpty(appImage) && File.Exists(appImage);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static bool IsInstalled
    {
        get
        {
            try
            {
                // An entry file without the marker line is treated as not installed, so a file of
                // the same name written by something else is not reported as ours.
                return File.Exists(EntryPath) && File.ReadAllText(EntryPath).Contains(MarkerLine);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Whether another menu entry already refers to this AppImage
    /// </summary>
    public static bool IsManagedElsewhere
    {
        get
        {
            try
            {
                string? appImage = AppImagePath;
                if (string.IsNullOrEmpty(appImage) || !Directory.Exists(ApplicationsDirectory))
                    return false;

                foreach (string entry in Directory.GetFiles(ApplicationsDirectory, "*.desktop"))
                {
                    // Our own entry is skipped; otherwise after Install the AppImage would always
                    // look managed elsewhere.
                    if (string.Equals(Path.GetFileName(entry), EntryFileName, StringComparison.Ordinal))
                        continue;
                    // A plain substring match: an entry naming a longer path that begins with this
                    // path also counts.
                    if (File.ReadAllText(entry).Contains(appImage))
                        return true;
                }
            }
            catch (Exception e)
            {
                GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: cannot read the application entries: " + e.Message);
            }
            return false;
        }
    }

    public static bool ShouldOffer()
    {
        // The offer is shown only once; the preference records that the question was answered.
        return IsAvailable && !IsInstalled && !IsManagedElsewhere
            && !Microsoft.Maui.Storage.Preferences.Get(AskedPreferenceKey, false);
    }

    public static bool Install()
    {
        try
        {
            string? appImage = AppImagePath;
            // A line break in the path would end the key line and let the rest of the path become
            // new keys in the entry.
            if (string.IsNullOrEmpty(appImage) || appImage.IndexOf('\n') >= 0 || appImage.IndexOf('\r') >= 0)
            {
                GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: no usable AppImage path");
                return false;
            }

            string iconSource = Path.Combine(AppContext.BaseDirectory, "gnollhack.png");
            Directory.CreateDirectory(Path.GetDirectoryName(IconPath)!);
            // The icon is overwritten on every install, so a newer bundled icon replaces an old
            // copy.
            File.Copy(iconSource, IconPath, true);

            StringBuilder builder = new StringBuilder();
            builder.Append("[Desktop Entry]\n");
            builder.Append("Type=Application\n");
            builder.Append("Name=GnollHack\n");
            builder.Append("Comment=Roguelike adventure game\n");
            // Exec is quoted and escaped by its own rules, while TryExec is a plain string value
            // with only backslashes escaped.
            builder.Append("Exec=\"").Append(EscapeQuotedExecArgument(appImage)).Append("\"\n");
            builder.Append(TryExecPrefix).Append(EscapeString(appImage)).Append('\n');
            builder.Append("Icon=").Append(IconName).Append('\n');
            builder.Append("StartupWMClass=GnollHack\n");
            builder.Append("Terminal=false\n");
            builder.Append("Categories=Game;RolePlaying;\n");
            builder.Append(MarkerLine).Append('\n');

            Directory.CreateDirectory(ApplicationsDirectory);
            /* Unix file, with the UNIX line feeds and without the UTF-8 signature */
            File.WriteAllText(EntryPath, builder.ToString(), new UTF8Encoding(false));
            GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: menu entry written for " + appImage);
            RefreshMenus();
            return true;
        }
        catch (Exception e)
        {
            GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: cannot write the menu entry: " + e.Message);
            return false;
        }
    }

    public static bool Remove()
    {
        try
        {
            if (File.Exists(EntryPath))
                File.Delete(EntryPath);
            if (File.Exists(IconPath))
                File.Delete(IconPath);
            GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: menu entry removed");
            RefreshMenus();
            return true;
        }
        catch (Exception e)
        {
            GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: cannot remove the menu entry: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes the menu entry again unless its TryExec line names the current AppImage path
    /// </summary>
    public static void RefreshIfMoved()
    {
        try
        {
            if (!IsAvailable || !IsInstalled)
                return;
            // The expected line is built with the same escaping Install uses, so an unmoved
            // AppImage compares equal and nothing is written.
            string expected = TryExecPrefix + EscapeString(AppImagePath!);
            string[] lines = File.ReadAllLines(EntryPath);
            foreach (string line in lines)
            {
                if (line.StartsWith(TryExecPrefix, StringComparison.Ordinal))
                {
                    if (string.Equals(line, expected, StringComparison.Ordinal))
                        return;
                    // Only the first TryExec line is compared; a mismatch or a missing TryExec
                    // line both lead to a rewrite.
                    break;
                }
            }
            Install();
        }
        catch (Exception e)
        {
            GHApp.MaybeWriteGHLog("GHAvaloniaDesktopEntry: cannot check the menu entry: " + e.Message);
        }
    }

    private static string EscapeString(string value)
    {
        return value.Replace("\\", "\\\\");
    }

    /// <summary>
    /// A quoted argument of a desktop entry Exec key
    /// </summary>
    private static string EscapeQuotedExecArgument(string value)
    {
        StringBuilder builder = new StringBuilder();
        foreach (char c in value)
        {
            switch (c)
            {
                case '"':
                case '`':
                case '$':
                    // Inside a quoted Exec argument these characters take a backslash, and the
                    // backslash itself is doubled again by the string escaping of the value,
                    // giving two backslashes in the file, e.g. $ becomes \\$.
                    builder.Append("\\\\").Append(c);
                    break;
                case '\\':
                    // A backslash is escaped for the quoted argument and again for the string
                    // value: one becomes four in the file.
                    builder.Append("\\\\\\\\");
                    break;
                case '%':
                    // A single % would start a field code such as %f, so a literal percent is
                    // written as %%.
                    builder.Append("%%");
                    break;
                default:
                    builder.Append(c);
                    break;
            }
        }
        return builder.ToString();
    }

    private static void RefreshMenus()
    {
        try
        {
            /* update-desktop-database need not be installed */
            ProcessStartInfo info = new ProcessStartInfo("update-desktop-database");
            info.ArgumentList.Add(ApplicationsDirectory);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // The process is not waited for; disposing the handle does not stop it.
            using (Process.Start(info))
            {
            }
        }
        catch (Exception)
        {
        }
        try
        {
            /* Touching the icon directory makes the menus reload the icons */
            if (Directory.Exists(IconDirectory))
                Directory.SetLastWriteTimeUtc(IconDirectory, DateTime.UtcNow);
        }
        catch (Exception)
        {
        }
    }
}
