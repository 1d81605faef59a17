/*
 * Install writes a fontconfig XML file under GHAvaloniaPaths.DataDirectory. It then sets
 * FONTCONFIG_FILE to that file, both in the native process environment through libc setenv and in
 * the .NET environment. When APPIMAGE is set, CopyToDataDirectory first copies the bundled fonts
 * out, and the generated file names the copies. Errors go to standard error, and an exception
 * before setenv leaves FONTCONFIG_FILE as it was.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace GnollHackM;

/// <summary>
/// Points fontconfig at a generated configuration that includes the system configuration and adds the fonts
/// shipped in the application's "fonts" subdirectory.
/// </summary>
internal static class GHAvaloniaFontConfig
{
    /// <summary>
    /// Used when FONTCONFIG_FILE is unset, empty or names a file that does not exist.
    /// </summary>
    private const string SystemConfigFile = "/etc/fonts/fonts.conf";

    /// <summary>
    /// On Linux, Environment.SetEnvironmentVariable changes only the runtime's own copy of the
    /// environment, so setenv is needed for native code such as fontconfig to see the new value.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    public static void Install()
    {
        try
        {
            string fontDirectory = Path.Combine(AppContext.BaseDirectory, "fonts");
            // Without a bundled fonts directory nothing is generated and the environment is left
            // alone.
            if (!Directory.Exists(fontDirectory))
                return;

            // The previous configuration is read before FONTCONFIG_FILE is replaced, so the
            // generated file can include it and keep the fonts it already found.
            string systemConfig = Environment.GetEnvironmentVariable("FONTCONFIG_FILE") ?? "";
            if (string.IsNullOrEmpty(systemConfig) || !File.Exists(systemConfig))
                systemConfig = SystemConfigFile;

            // If the copying fails, CopyToDataDirectory returns the bundled directory, and the
            // generated file uses that instead.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
                fontDirectory = CopyToDataDirectory(fontDirectory);

            string directory = Path.Combine(GHAvaloniaPaths.DataDirectory, "fontconfig");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "fonts.conf");

            StringBuilder builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\"?>\n");
            builder.Append("<!DOCTYPE fontconfig SYSTEM \"fonts.dtd\">\n");
            builder.Append("<fontconfig>\n");
            // ignore_missing lets fontconfig carry on when the included file is absent;
            // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities, so any
            // path stays valid XML.
            builder.Append("  <include ignore_missing=\"yes\">").Append(SecurityElement.Escape(systemConfig)).Append("</include>\n");
            builder.Append("  <dir>").Append(SecurityElement.Escape(fontDirectory)).Append("</dir>\n");
            builder.Append("  <cachedir>").Append(SecurityElement.Escape(Path.Combine(directory, "cache"))).Append("</cachedir>\n");
            builder.Append("</fontconfig>\n");
            /* Unix file, with the UNIX line feeds and without the UTF-8 signature */
            File.WriteAllText(file, builder.ToString(), new UTF8Encoding(false));

            // Overwrite 1 replaces an existing value; the managed variable is updated only after
            // setenv succeeds, so both environments agree.
            if (setenv("FONTCONFIG_FILE", file, 1) != 0)
                Console.Error.WriteLine("GHAvaloniaFontConfig: setenv failed with error " + Marshal.GetLastPInvokeError());
            else
                Environment.SetEnvironmentVariable("FONTCONFIG_FILE", file);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("GHAvaloniaFontConfig: " + e.Message);
        }
    }

    /// <summary>
    /// Copies the bundled fonts to the application data directory, skipping files whose size and time are unchanged.
    /// Returns the original directory if the copying fails.
    /// </summary>
    private static string CopyToDataDirectory(string fontDirectory)
    {
        try
        {
            string directory = Path.Combine(GHAvaloniaPaths.DataDirectory, "fonts");
            Directory.CreateDirectory(directory);
            // Only files directly in the directory are copied, not subdirectories.
            foreach (string source in Directory.GetFiles(fontDirectory))
            {
                FileInfo sourceInfo = new FileInfo(source);
                FileInfo targetInfo = new FileInfo(Path.Combine(directory, sourceInfo.Name));
                // A copy gets the source's write time, so on the next launch a target with equal
                // length and equal UTC time is skipped, and only changed fonts are copied again.
                if (!targetInfo.Exists || targetInfo.Length != sourceInfo.Length || targetInfo.LastWriteTimeUtc != sourceInfo.LastWriteTimeUtc)
                {
                    File.Copy(sourceInfo.FullName, targetInfo.FullName, true);
                    File.SetLastWriteTimeUtc(targetInfo.FullName, sourceInfo.LastWriteTimeUtc);
                }
            }
            return directory;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("GHAvaloniaFontConfig: cannot copy the fonts: " + e.Message);
            // Files already copied before the failure stay in the data directory.
            return fontDirectory;
        }
    }
}
