using System;
using System.IO;
using System.Text;
using Microsoft.Maui.Devices;

namespace GnollHackM
{
    /// <summary>
    /// Avalonia/Linux implementation of IDeviceInfo.
    /// </summary>
    public sealed class GHAvaloniaDeviceInfo : IDeviceInfo
    {
        private readonly string _model;
        private readonly string _manufacturer;
        private readonly string _name;
        private readonly string _versionString;
        private readonly Version _version;
        private readonly DevicePlatform _platform;

        /// <summary>
        /// Every value is read once here and cached; later reads of the properties never touch the
        /// file system.
        /// </summary>
        public GHAvaloniaDeviceInfo()
        {
            _name = GetMachineName();
            _platform = DevicePlatform.Create("Linux");

            // Model/Manufacturer come from the DMI tables that the kernel exposes
            // under sysfs.
            _model = ReadFirstLine("/sys/class/dmi/id/product_name") ?? _name;
            _manufacturer = ReadFirstLine("/sys/class/dmi/id/sys_vendor") ?? "Unknown";

            // Distro release rather than the bare kernel version, when available.
            _versionString = ReadOsReleaseVersionId() ?? Environment.OSVersion.Version.ToString();
            _version = ParseVersion(_versionString);
        }

        public string Model => _model;
        public string Manufacturer => _manufacturer;
        public string Name => _name;
        public string VersionString => _versionString;
        public Version Version => _version;
        public DevicePlatform Platform => _platform;

        /// <summary>
        /// Always reported as a desktop.
        /// </summary>
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;

        /// <summary>Always reported as physical hardware.</summary>
        public DeviceType DeviceType => DeviceType.Physical;

        private static string GetMachineName()
        {
            try
            {
                string name = Environment.MachineName;
                // A blank machine name is reported as "Unknown" so Name and Model are never empty.
                return String.IsNullOrWhiteSpace(name) ? "Unknown" : name;
            }
            catch (InvalidOperationException)
            {
                return "Unknown";
            }
        }

        /// <summary>Reads one trimmed line from a sysfs-style file, or null if it cannot.</summary>
        private static string ReadFirstLine(string path)
        {
            try
            {
                // Sysfs entries may be missing or unreadable without root; both give null instead
                // of throwing.
                if (!File.Exists(path))
                    return null;

                using var reader = new StreamReader(path);
                string line = reader.ReadLine();
                if (line == null)
                    return null;

                line = line.Trim();
                // An empty or whitespace-only first line counts as no value.
                return line.Length == 0 ? null : line;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// VERSION_ID from os-release (e.g. "41", "24.10", "11"): a distro release rather
        /// than the bare kernel. The first os-release file that exists decides.
        /// </summary>
        private static string ReadOsReleaseVersionId()
        {
            // /etc/os-release is the freedesktop standard; /usr/lib/os-release is its
            // fallback location.
            foreach (string candidate in new[] { "/etc/os-release", "/usr/lib/os-release" })
            {
                try
                {
                    if (!File.Exists(candidate))
                        continue;

                    foreach (string raw in File.ReadAllLines(candidate))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("VERSION_ID=", StringComparison.Ordinal))
                        {
                            // Values may be quoted: VERSION_ID="24.10" and VERSION_ID='24.10' both
                            // give 24.10.
                            string value = line.Substring("VERSION_ID=".Length).Trim().Trim('"', '\'').Trim();
                            return value.Length == 0 ? null : value;
                        }
                    }

                    // The file exists but has no VERSION_ID, so the second location is not tried.
                    return null;
                }
                catch (Exception) { continue; }
            }

            return null;
        }

        /// <summary>
        /// Parses version strings such as "41", "11", "24.10" or "11-2.1+deb12u1"
        /// into a Version. Unparseable strings fall back to 0.0.
        /// </summary>
        private static Version ParseVersion(string versionString)
        {
            if (String.IsNullOrWhiteSpace(versionString))
                return new Version(0, 0);

            // Keep only the leading numeric portion: "11-2.1+deb12u1"-style strings
            // would otherwise fail to parse.
            var sb = new StringBuilder();
            string trimmed = versionString.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c < '0' || c > '9')
                {
                    if (c == '.')
                        sb.Append(c);
                    else
                        break;   // first non-numeric, non-dot character ends the version
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Stray dots at either end are dropped: "24.10." gives "24.10"; "..." gives empty and
            // then 0.0.
            string numeric = sb.ToString().Trim('.');
            if (numeric.Length == 0)
                return new Version(0, 0);

            // Version.TryParse needs at least major.minor - a bare "41" is common in
            // VERSION_ID, so normalise it.
            if (numeric.IndexOf('.') < 0)
                numeric += ".0";

            // Parts beyond four or numbers too large for int fail TryParse and give 0.0.
            return Version.TryParse(numeric, out Version parsed) ? parsed : new Version(0, 0);
        }
    }
}
