/*
 * Lists, per platform, the folders the in-game dialog may browse when opening files and the
 * destinations it may save copies into. Open places are existing user folders, and on macOS also a
 * screenshot folder and the mounted volumes. Save places are a dedicated subfolder under each
 * parent, not the parent itself. Every entry is added through AddUnique with an ignore-case
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GnollHackX
{
    /// <summary>
    /// The places the in-game file dialog offers on macOS.
    /// </summary>
    public sealed class GHMacFilePlaces : GHFilePlaces
    {
        /// <summary>
        /// Wires the real environment, home folder, directory check, directory listing and drive
        /// list into the injectable constructor below.
        /// </summary>
        public GHMacFilePlaces()
            : this(Environment.GetEnvironmentVariable,
                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                   Directory.Exists,
                   GHFilePlaces.ListDirectoriesOrEmpty,
                   ListVolumes)
        {
        }

        private const string VolumesFolder = "/Volumes";
        private const string SteamUserDataFolder =
            "/Library/Application Support/Steam/userdata";
        private readonly Func<string, string> _getEnvironment;
        private readonly string _home;
        private readonly Func<string, bool> _directoryExists;
        private readonly Func<string, IEnumerable<string>> _listDirectories;
        private readonly Func<IEnumerable<string>> _listVolumes;

        /// <summary>Allows unit tests to supply an in-memory filesystem and volume/env.</summary>
        public GHMacFilePlaces(Func<string, string> getEnvironment,
                               string home,
                               Func<string, bool> directoryExists,
                               Func<string, IEnumerable<string>> listDirectories,
                               Func<IEnumerable<string>> listVolumes)
        {
            _getEnvironment = getEnvironment;
            // Trailing slashes are trimmed so that appended segments such as "/Documents" never
            // double the separator. A null home becomes empty, which gives root-level paths such
            // as "/Documents".
            _home = (home ?? "").TrimEnd('/');
            _directoryExists = directoryExists;
            _listDirectories = listDirectories;
            _listVolumes = listVolumes;
        }

        /// <summary>
        /// The order here is the order shown: exports (imports only), Pictures, the screenshot
        /// folder when one is found, Desktop, Documents, Downloads, then volumes. Each is kept only
        /// if its directory exists.
        /// </summary>
        public override IList<GHFilePlace> GetOpenPlaces(bool isImport)
        {
            string documents = _home + "/Documents";
            List<GHFilePlace> places = new List<GHFilePlace>();
            if (isImport)
            {
                AddIfExists(places, new GHFilePlace(ExportsName,
                    documents + "/GnollHack"));
            }

            AddIfExists(places, new GHFilePlace(PicturesName, _home + "/Pictures"));
            // Searched under the user-data folder inside home; a null result skips the screenshot
            // place.
            string steamScreenshots = FindSteamScreenshotsFolder(
                _home + SteamUserDataFolder,
                _getEnvironment,
                _directoryExists,
                _listDirectories);
            if (steamScreenshots != null)
            {
                AddIfExists(places, new GHFilePlace(ScreenshotsName, steamScreenshots, false, true));
            }

            AddIfExists(places, new GHFilePlace(DesktopName, _home + "/Desktop"));
            AddIfExists(places, new GHFilePlace(DocumentsName, documents));
            AddIfExists(places, new GHFilePlace(DownloadsName, _home + "/Downloads"));

            foreach (string volume in _listVolumes())
            {
                AddIfExists(places, new GHFilePlace(GetLastSegment(volume), volume));
            }

            return places;
        }

        /// <summary>
        /// The Documents and Downloads destinations are added without checking that they exist.
        /// Volume destinations are added only when the volume itself exists.
        /// </summary>
        public override IList<GHFilePlace> GetSavePlaces()
        {
            List<GHFilePlace> places = new List<GHFilePlace>();
            AddSavePlace(places, DocumentsName, _home + "/Documents");
            AddSavePlace(places, DownloadsName, _home + "/Downloads");

            foreach (string volume in _listVolumes())
            {
                if (_directoryExists(volume))
                {
                    AddSavePlace(places, GetLastSegment(volume), volume);
                }
            }

            return places;
        }

        private static void AddSavePlace(List<GHFilePlace> places, string parentName, string parentPath)
        {
            AddUnique(places, new GHFilePlace(parentName + "/GnollHack",
                parentPath + "/GnollHack", true), StringComparison.OrdinalIgnoreCase);
        }

        private void AddIfExists(List<GHFilePlace> places, GHFilePlace place)
        {
            if (_directoryExists(place.Path))
            {
                AddUnique(places, place, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Keeps drive names that are direct, non-hidden children of /Volumes. For example,
        /// "/Volumes/USB/" becomes "/Volumes/USB" and is kept, while "/" and "/Volumes/.tm" are
        /// dropped. An error while listing drives yields an empty list.
        /// </summary>
        private static IEnumerable<string> ListVolumes()
        {
            List<string> result = new List<string>();
            DriveInfo[] drives;
            try
            {
                drives = DriveInfo.GetDrives();
            }
            catch (IOException)
            {
                return result;
            }
            catch (UnauthorizedAccessException)
            {
                return result;
            }

            foreach (DriveInfo drive in drives)
            {
                // Trailing slashes are trimmed first. The later slash search starts just past
                // "/Volumes/", so "/Volumes/USB/sub" is rejected for its deeper slash.
                string path = (drive.Name ?? "").TrimEnd('/');
                // Only top-level volumes under /Volumes; names starting with a dot are skipped.
                if (path.StartsWith(VolumesFolder + "/", StringComparison.OrdinalIgnoreCase) &&
                    path.IndexOf('/', VolumesFolder.Length + 1) < 0 &&
                    !GetLastSegment(path).StartsWith(".", StringComparison.Ordinal) &&
                    !result.Contains(path))
                {
                    result.Add(path);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// The places the in-game file dialog offers on Windows.
    /// </summary>
    public sealed class GHWindowsFilePlaces : GHFilePlaces
    {
        /// <summary>
        /// Exports are offered only for imports, and only when Documents resolves. GetFolderPath
        /// returns an empty string for an unavailable folder, and AddIfExists skips that as well.
        /// </summary>
        public override IList<GHFilePlace> GetOpenPlaces(bool isImport)
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            List<GHFilePlace> places = new List<GHFilePlace>();
            if (isImport && documents.Length > 0)
            {
                AddIfExists(places, new GHFilePlace(ExportsName,
                    Path.Combine(documents, SaveFolderName)));
            }

            AddIfExists(places, new GHFilePlace(PicturesName,
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)));
            AddIfExists(places, new GHFilePlace(DocumentsName, documents));
            AddIfExists(places, new GHFilePlace(DownloadsName, GetDownloadsFolder()));
            return places;
        }

        /// <summary>
        /// Destinations are not checked for existence; a parent that cannot be resolved is skipped
        /// by AddSavePlace.
        /// </summary>
        public override IList<GHFilePlace> GetSavePlaces()
        {
            List<GHFilePlace> places = new List<GHFilePlace>();
            AddSavePlace(places, DocumentsName,
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            AddSavePlace(places, DownloadsName, GetDownloadsFolder());
            return places;
        }

        private static void AddSavePlace(List<GHFilePlace> places, string parentName, string parentPath)
        {
            if (string.IsNullOrEmpty(parentPath))
            {
                return;
            }

            AddUnique(places, new GHFilePlace(parentName + "/GnollHack",
                Path.Combine(parentPath, SaveFolderName), true), StringComparison.OrdinalIgnoreCase);
        }

        private static void AddIfExists(List<GHFilePlace> places, GHFilePlace place)
        {
            if (!string.IsNullOrEmpty(place.Path) && Directory.Exists(place.Path))
            {
                AddUnique(places, place, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Falls back from USERPROFILE to the profile special folder. An empty result makes
        /// AddIfExists and AddSavePlace skip Downloads.
        /// </summary>
        private static string GetDownloadsFolder()
        {
            // There is no SpecialFolder constant for Downloads.
            string home = Environment.GetEnvironmentVariable("USERPROFILE");
            if (string.IsNullOrEmpty(home))
            {
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }

            return string.IsNullOrEmpty(home) ? "" : Path.Combine(home, DownloadsName);
        }
    }
}
