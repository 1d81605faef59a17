using System;
using System.Collections.Generic;
using System.IO;

namespace GnollHackX
{
    /// <summary>
    /// A folder that the in-game file dialog offers as a starting point: its shown name and its path.
    /// </summary>
    public sealed class GHFilePlace
    {
        /// <param name="createdOnSave">Marks a save place whose folder the first copy makes; nothing reads it.</param>
        public GHFilePlace(string name, string path, bool createdOnSave = false, bool filesOnly = false)
        {
            Name = name;
            Path = path;
            FilesOnly = filesOnly;
        }

        public string Name { get; }
        public string Path { get; }
        /// <summary>The place lists its files only, not its subfolders (Steam keeps thumbnails in one).</summary>
        public bool FilesOnly { get; }
    }

    /// <summary>
    /// The places of the in-game file dialog for one platform, and the helpers that the platforms share.
    /// </summary>
    public abstract class GHFilePlaces
    {
        public const string ExportsName = "GnollHack Exports";
        public const string PicturesName = "Pictures";
        public const string ScreenshotsName = "Steam Screenshots";
        public const string DesktopName = "Desktop";
        public const string DocumentsName = "Documents";
        public const string DownloadsName = "Downloads";
        /// <summary>The game's folder under Documents or Downloads, where copies are saved.</summary>
        public const string SaveFolderName = "GnollHack";

        /// <summary>
        /// The places of this platform: macOS and Windows have them; elsewhere this is null and the
        /// system picker is used.
        /// </summary>
        public static GHFilePlaces Current { get; set; } = CreateForPlatform();

        private static GHFilePlaces CreateForPlatform()
        {
            if (OperatingSystem.IsMacOS())
            {
                return new GHMacFilePlaces();
            }

            return OperatingSystem.IsWindows() ? new GHWindowsFilePlaces() : null;
        }

        public abstract IList<GHFilePlace> GetOpenPlaces(bool isImport);
        public abstract IList<GHFilePlace> GetSavePlaces();

        /// <summary>The subfolders of a folder, or none when it cannot be read.</summary>
        public static IEnumerable<string> ListDirectoriesOrEmpty(string path)
        {
            try
            {
                return Directory.GetDirectories(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Steam keeps a game's screenshots under userdata/&lt;user&gt;/760/remote/&lt;app id&gt;/screenshots;
        /// the app id is the SteamAppId that Steam sets for the game. The first user that has the
        /// folder wins; null when Steam did not start the game or no user has one.
        /// </summary>
        protected static string FindSteamScreenshotsFolder(string userDataFolder,
            Func<string, string> getEnvironment, Func<string, bool> directoryExists,
            Func<string, IEnumerable<string>> listDirectories)
        {
            string appId = getEnvironment("SteamAppId")?.Trim();
            if (string.IsNullOrEmpty(appId) || !directoryExists(userDataFolder))
            {
                return null;
            }

            foreach (string user in listDirectories(userDataFolder))
            {
                string folder = user.TrimEnd('/') + "/760/remote/" + appId + "/screenshots";
                if (directoryExists(folder))
                {
                    return folder;
                }
            }

            return null;
        }

        protected static string GetLastSegment(string path)
        {
            string trimmed = (path ?? "").TrimEnd('/', '\\');
            int index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }

        /// <summary>Adds the place unless one with the same path is listed already.</summary>
        protected static void AddUnique(List<GHFilePlace> places, GHFilePlace place, StringComparison comparison)
        {
            foreach (GHFilePlace listed in places)
            {
                if (string.Equals(listed.Path, place.Path, comparison))
                {
                    return;
                }
            }

            places.Add(place);
        }
    }
}
